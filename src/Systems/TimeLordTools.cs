/*
 * Shared helpers for time-lord techniques: reading tables and paragraphs out of a Book by heading,
 * lot and sect calculations, the prenatal syzygy, age and date arithmetic with Russian wording,
 * and WPF primitives that draw directly onto a Canvas. Text lookups go through Book.Blocks or
 * Book.Section. The drawing helpers each create one element and add it to the given canvas;
 * everything but Glow disables hit testing, so the drawings never take mouse input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Astrograph.Core;

namespace Astrograph.Systems
{
    internal static class TimeLordTools
    {
        public static readonly string[] SignGen =
        { "Овна", "Тельца", "Близнецов", "Рака", "Льва", "Девы", "Весов", "Скорпиона", "Стрельца", "Козерога", "Водолея", "Рыб" };
        static readonly string[] MonthNames =
        { "январь", "февраль", "март", "апрель", "май", "июнь", "июль", "август", "сентябрь", "октябрь", "ноябрь", "декабрь" };

        /// <summary>
        /// The double modulo wraps any integer, including negatives, into 0..11, so -1 gives index
        /// 11 and 13 gives 1.
        /// </summary>
        public static string G(int sign) => Zodiac.Glyphs[((sign % 12) + 12) % 12];
        public static string SignKey(int sign) => G(sign) + " " + Zodiac.Names[((sign % 12) + 12) % 12];
        public static string PlanetKey(Body b) => Planets.Glyph(b) + " " + Planets.Name(b);

        /// <summary>
        /// Collects the rows of every table under the first H3 whose text starts with h3, ignoring
        /// case. Any later H2 or H3 heading ends the scan, so only that one section is read. If
        /// nothing matches, the list comes back empty.
        /// </summary>
        public static List<List<TableCell>> Rows(Book b, string h3)
        {
            var rows = new List<List<TableCell>>();
            bool inside = false;
            foreach (var block in b.Blocks)
            {
                if (block.Kind == BlockKind.H2 || block.Kind == BlockKind.H3)
                {
                    if (inside) break;
                    inside = block.Kind == BlockKind.H3 && block.Text.StartsWith(h3, StringComparison.OrdinalIgnoreCase);
                }
                else if (inside && block.Kind == BlockKind.Table && block.Rows != null)
                    rows.AddRange(block.Rows);
            }
            return rows;
        }

        /// <summary>
        /// Splits the section into paragraphs on blank lines and returns the first one that begins
        /// with start, compared ordinally. Returns null when the section or the paragraph is
        /// missing.
        /// </summary>
        public static string Para(Book b, string h3, string start)
        {
            var text = b.Section(h3);
            if (text == null) return null;
            var parts = text.Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries);
            return parts.FirstOrDefault(p => p.StartsWith(start, StringComparison.Ordinal));
        }

        public static string[] Paras(Book b, string h3)
        {
            var text = b.Section(h3);
            return text == null ? new string[0] : text.Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>Разбирает текст на вводный абзац и части, начинающиеся с маркера; при
        /// невыдержанном формате возвращает текст целиком во вводной части.</summary>
        public static string SplitParts(string text, string markerRegex,
            out List<KeyValuePair<string, string>> parts)
        {
            parts = new List<KeyValuePair<string, string>>();
            if (string.IsNullOrEmpty(text)) return text;
            // Each match opens a part that runs to the next match or to the end of the text. Group
            // 1 of the marker pattern becomes the part's key.
            var ms = Regex.Matches(text, markerRegex);
            if (ms.Count == 0) return text;
            string intro = text.Substring(0, ms[0].Index).Trim();
            for (int n = 0; n < ms.Count; n++)
            {
                int start = ms[n].Index;
                int end = n + 1 < ms.Count ? ms[n + 1].Index : text.Length;
                parts.Add(new KeyValuePair<string, string>(ms[n].Groups[1].Value,
                                                           text.Substring(start, end - start).Trim()));
            }
            return intro;
        }

        /// <summary>
        /// Day and night swap the Sun–Moon difference, so spirit always mirrors fortune. For
        /// example, with a day chart, Asc 10, Sun 100 and Moon 40, fortune is 10+40-100 = -50 and
        /// spirit is 10+100-40 = 70, each passed through Ephemeris.Norm.
        /// </summary>
        public static void Lots(Chart c, out double fortune, out double spirit)
        {
            double sun = c[Body.Sun], moon = c[Body.Moon];
            if (c.Day)
            {
                fortune = Ephemeris.Norm(c.Asc + moon - sun);
                spirit = Ephemeris.Norm(c.Asc + sun - moon);
            }
            else
            {
                fortune = Ephemeris.Norm(c.Asc + sun - moon);
                spirit = Ephemeris.Norm(c.Asc + moon - sun);
            }
        }

        /// <summary>
        /// Sun, Jupiter and Saturn always count as diurnal. Mercury counts only when its longitude
        /// difference from the Sun is negative, and every other body counts as nocturnal.
        /// </summary>
        public static bool Diurnal(Chart c, Body b)
        {
            switch (b)
            {
                case Body.Sun: case Body.Jupiter: case Body.Saturn: return true;
                case Body.Mercury: return Ephemeris.Diff(c[Body.Mercury], c[Body.Sun]) < 0;
                default: return false;
            }
        }

        /// <summary>Утреннее светило восходит раньше Солнца (разность долгот меньше нуля).</summary>
        public static bool Morning(Chart c, Body b) => Ephemeris.Diff(c[b], c[Body.Sun]) < 0;

        /// <summary>Долгота предшествующего новолуния (по Луне) либо полнолуния (по Солнцу при дневном
        /// рождении, по Луне при ночном).</summary>
        public static double Syzygy(Moment m, bool day, out bool newMoon, out double jd)
        {
            // The full-moon search starts half a synodic month (about 14.77 days) after the new
            // moon. If that full moon falls after the moment, the search is repeated half a month
            // before it instead. Whichever candidate is later then counts as the preceding syzygy.
            double nm = Ephemeris.NewMoonBefore(m.JdUT);
            double pm = Ephemeris.Phase(180, nm + 14.77);
            if (pm > m.JdUT) pm = Ephemeris.Phase(180, nm - 14.77);
            newMoon = nm > pm;
            jd = newMoon ? nm : pm;
            return newMoon ? Ephemeris.MoonLon(jd) : (day ? Ephemeris.Sun(jd) : Ephemeris.MoonLon(jd));
        }


        /// <summary>Полные годы: сколько лет прошло к моменту <paramref name="at"/>.</summary>
        public static int FullYears(DateTime birth, DateTime at)
        {
            // The year difference is reduced by one when this year's anniversary is still ahead.
            // For example, one day before the 24th birthday, n is 24, but birth.AddYears(24) is
            // later than at, so the result is 23.
            int n = at.Year - birth.Year;
            if (birth.AddYears(n) > at) n--;
            return n;
        }

        /// <summary>Возраст в долях года.</summary>
        public static double Age(DateTime birth, DateTime at)
        {
            // The fraction is measured against the actual length of the current birthday year, 365
            // or 366 days. Halfway through a 365-day year after the 23rd birthday, the result is
            // 23.5.
            int n = FullYears(birth, at);
            var a = birth.AddYears(n);
            var b = birth.AddYears(n + 1);
            return n + (at - a).TotalDays / (b - a).TotalDays;
        }

        public static DateTime AtAge(DateTime birth, double years)
        {
            // The 1e-9 nudge keeps a value such as 24.9999999999, produced by rounding error, from
            // flooring to the wrong year. For 30.25, n is 30, and a quarter of that year's length
            // is added to the 30th birthday.
            int n = (int)Math.Floor(years + 1e-9);
            var a = birth.AddYears(n);
            var b = birth.AddYears(n + 1);
            return a.AddDays((b - a).TotalDays * (years - n));
        }

        public static string D(DateTime d) => d.ToString("dd.MM.yyyy");
        public static string MonthYear(DateTime d) => MonthNames[d.Month - 1] + " " + d.Year;
        public static string F(double v, string fmt = "0.00") => v.ToString(fmt, Zodiac.Ru);

        public static string Years(int n)
        {
            // Chooses the Russian plural form. Endings 11 to 14 take "лет", a last digit of 1
            // takes "год", and 2 to 4 take "года". For example, 21 gives "год", 112 gives "лет"
            // and 3 gives "года".
            int m = Math.Abs(n) % 100, r = m % 10;
            string w = m >= 11 && m <= 14 ? "лет" : r == 1 ? "год" : (r >= 2 && r <= 4) ? "года" : "лет";
            return n + " " + w;
        }
        public static string Ord(int n) => n + "-й";

        // ------------------------------------------------------------ чертёж

        public static Point P(double cx, double cy, double r, double deg)
        {
            // Polar to canvas coordinates. The y term is subtracted because canvas y grows
            // downward, so 0° points right and angles run counterclockwise on screen. For example,
            // P(100,100,50,90) is (100,50).
            double a = deg * Math.PI / 180.0;
            return new Point(cx + r * Math.Cos(a), cy - r * Math.Sin(a));
        }

        public static Path Sector(Canvas cv, double cx, double cy, double r1, double r2,
            double a0, double a1, Brush fill, Brush stroke = null, double thick = 0.8)
        {
            // The large-arc flag is needed when the span exceeds 180°, because otherwise WPF would
            // draw the shorter arc between the same endpoints.
            bool big = Math.Abs(a1 - a0) > 180;
            var fig = new PathFigure { StartPoint = P(cx, cy, r1, a0), IsClosed = true };
            fig.Segments.Add(new LineSegment(P(cx, cy, r2, a0), true));
            // The outer arc runs counterclockwise from a0 to a1, and the inner arc returns
            // clockwise. This closes a ring segment between radii r1 and r2.
            fig.Segments.Add(new ArcSegment(P(cx, cy, r2, a1), new Size(r2, r2), 0,
                big, SweepDirection.Counterclockwise, true));
            fig.Segments.Add(new LineSegment(P(cx, cy, r1, a1), true));
            fig.Segments.Add(new ArcSegment(P(cx, cy, r1, a0), new Size(r1, r1), 0,
                big, SweepDirection.Clockwise, true));
            var path = new Path { Data = new PathGeometry { Figures = { fig } },
                Fill = fill, Stroke = stroke, StrokeThickness = stroke == null ? 0 : thick,
                IsHitTestVisible = false };
            cv.Children.Add(path);
            return path;
        }

        /// <summary>
        /// Keeps the RGB of c and replaces its alpha with a.
        /// </summary>
        public static SolidColorBrush A(byte a, Color c) => new SolidColorBrush(Color.FromArgb(a, c.R, c.G, c.B));
        public static SolidColorBrush Brush(byte a, Color c) => A(a, c);

        public static void Halo(Canvas cv, double cx, double cy, double r, Color tone)
        {
            // The radial gradient fades from alpha 38 at the centre to fully transparent at the
            // rim.
            var halo = new Ellipse
            {
                Width = r * 2, Height = r * 2, IsHitTestVisible = false,
                Fill = new RadialGradientBrush
                {
                    GradientStops =
                    {
                        new GradientStop(Color.FromArgb(38, tone.R, tone.G, tone.B), 0),
                        new GradientStop(Color.FromArgb(0, tone.R, tone.G, tone.B), 1),
                    }
                },
            };
            // Canvas positions refer to the top-left corner, so the ellipse is shifted by its
            // radius to centre it on (cx,cy).
            Canvas.SetLeft(halo, cx - r);
            Canvas.SetTop(halo, cy - r);
            cv.Children.Add(halo);
        }

        public static TextBlock C(Canvas cv, Point p, string s, double size, Color col, bool bold = false,
            string font = null)
        {
            var t = new TextBlock
            {
                Text = s, FontSize = size, Foreground = new SolidColorBrush(col),
                FontFamily = new FontFamily(font ?? (bold ? "Segoe UI Semibold, Segoe UI Symbol"
                                                         : "Segoe UI, Segoe UI Symbol")),
                TextAlignment = TextAlignment.Center, IsHitTestVisible = false,
            };
            // Measuring with unlimited space yields the text's natural size before layout, which
            // is needed to centre the block on p.
            t.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(t, p.X - t.DesiredSize.Width / 2);
            Canvas.SetTop(t, p.Y - t.DesiredSize.Height / 2);
            cv.Children.Add(t);
            return t;
        }

        public static TextBlock Text(Canvas cv, Point p, string s, double size, Color col, bool bold = false,
            string font = null) => C(cv, p, s, size, col, bold, font);

        public static void Glow(UIElement e, Color c, double blur = 16)
        {
            // A drop shadow with zero depth spreads evenly on all sides, giving a glow instead of
            // an offset shadow.
            e.Effect = new DropShadowEffect { BlurRadius = blur, ShadowDepth = 0, Color = c, Opacity = 0.75 };
        }
    }
}
