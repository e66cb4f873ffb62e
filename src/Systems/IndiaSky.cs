/*
 * Shared helpers for sidereal Vedic calculations, book lookups and wheel drawing. Longitudes from
 * Ephemeris are turned into nakshatra, pada and dasha lord indices through the parallel tables
 * DashaOrder and DashaYears. Solve and Bounds find the Julian days at which a steadily advancing
 * angle, such as elongation or the yoga sum, crosses given values. The lookup methods scan
 * Book.Blocks in order, using H3 and Border blocks as section edges. The drawing methods only add
 * children to a caller-supplied Canvas, with angles measured clockwise on screen because the y
 * axis points down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Astrograph.Core;

namespace Astrograph.Systems
{
    // Общие расчёты и примитивы для индийской (ведической) астрологии:
    // сидерическое колесо, накшатры, даши, тити, йоги, восход,
    // выборки из таблиц и статей книги.
    internal static class IndiaSky
    {
        // 13°20′ на накшатру; 27 накшатр = 360°.
        public const double NakshatraPath = 360.0 / 27.0;
        /// <summary>
        /// A pada spans 3°20′, so each nakshatra has four and the circle has 108.
        /// </summary>
        public const double PadaPath = NakshatraPath / 4;

        /// <summary>
        /// The index is the nakshatra number from 0 to 26 returned by Nakshatra, so the order must
        /// match the 13°20′ segments starting at 0° sidereal.
        /// </summary>
        public static readonly string[] Nakshatras =
        {
            "Ашвини","Бхарани","Криттика","Рохини","Мригашира","Ардра","Пунарвасу",
            "Пушья","Ашлеша","Магха","Пурва-Пхалгуни","Уттара-Пхалгуни","Хаста",
            "Читра","Свати","Вишакха","Анурадха","Джьештха","Мула","Пурва-Ашадха",
            "Уттара-Ашадха","Шравана","Дхаништха","Шатабхиша","Пурва-Бхадрапада",
            "Уттара-Бхадрапада","Ревати"
        };

        /// <summary>
        /// Parallel to Nakshatras, same order and count, with the Purva/Uttara prefixes
        /// abbreviated, so the same index works in both arrays.
        /// </summary>
        public static readonly string[] NakshatrasShort =
        {
            "Ашвини","Бхарани","Криттика","Рохини","Мригашира","Ардра","Пунарвасу",
            "Пушья","Ашлеша","Магха","П.-Пхалгуни","У.-Пхалгуни","Хаста","Читра",
            "Свати","Вишакха","Анурадха","Джьештха","Мула","П.-Ашадха","У.-Ашадха",
            "Шравана","Дхаништха","Шатабхиша","П.-Бхадрапада","У.-Бхадрапада","Ревати"
        };

        // Порядок владык даш; владыка накшатры N — DashaOrder[N % 9].
        public static readonly Body[] DashaOrder =
        {
            Body.Ketu, Body.Venus, Body.Sun, Body.Moon, Body.Mars,
            Body.Rahu, Body.Jupiter, Body.Saturn, Body.Mercury
        };

        // Годы махадаши в порядке DashaOrder.
        public static readonly int[] DashaYears = { 7, 20, 6, 10, 7, 18, 16, 19, 17 };

        // Родительный падеж имени планеты: "день Луны".
        public static string Gen(Body b)
        {
            // Any body other than the eight named cases falls to the default and yields the Ketu
            // form.
            switch (b)
            {
                case Body.Sun: return "Солнца";
                case Body.Moon: return "Луны";
                case Body.Mercury: return "Меркурия";
                case Body.Venus: return "Венеры";
                case Body.Mars: return "Марса";
                case Body.Jupiter: return "Юпитера";
                case Body.Saturn: return "Сатурна";
                case Body.Rahu: return "Раху";
                default: return "Кету";
            }
        }

        /// <summary>
        /// Returns −1 for a body not among the nine in DashaOrder, and Years then throws on the
        /// negative index.
        /// </summary>
        public static int OrderIndex(Body b) => Array.IndexOf(DashaOrder, b);
        /// <summary>
        /// The nine DashaYears values add up to 120.
        /// </summary>
        public static int Years(Body b) => DashaYears[OrderIndex(b)];

        public static string GlyphName(Body b) => Planets.Glyph(b) + " " + Planets.Name(b);

        /// <summary>
        /// Math.Min guards the top edge: if Norm returns a value whose division by NakshatraPath rounds to
        /// 27, index 26 is used instead of running past the table.
        /// </summary>
        public static int Nakshatra(double sid) => Math.Min(26, (int)(Ephemeris.Norm(sid) / NakshatraPath));
        /// <summary>
        /// The nine lords repeat three times over 27 nakshatras; for example, nakshatra 9 gives 9 %
        /// 9 = 0, Ketu, the same as nakshatra 0 and 18.
        /// </summary>
        public static Body Lord(int nak) => DashaOrder[nak % 9];

        // Пада — четверть накшатры (3°20′ дуги), 1…4.
        public static int Pada(double sid) => Math.Min(4, (int)((Ephemeris.Norm(sid) - Nakshatra(sid) * NakshatraPath) / PadaPath) + 1);

        /// <summary>
        /// Shows the 1-based number, so index 7 prints as "8 Пушья".
        /// </summary>
        public static string NakLabel(int nak) => (nak + 1) + " " + Nakshatras[nak];

        // Сидерическая долгота Луны/Солнца — вход индийских расчётов.
        public static double MoonSid(double jd) => Ephemeris.Sidereal(Ephemeris.MoonLon(jd), jd);
        public static double SunSid(double jd) => Ephemeris.Sidereal(Ephemeris.Sun(jd), jd);

        // Элонгация Луны от Солнца (тити — по 12°).
        public static double Elongation(double jd) => Ephemeris.Norm(Ephemeris.MoonLon(jd) - Ephemeris.Sun(jd));
        // Йога: сумма сидерических долгот Луны и Солнца (окна по 13°20′).
        public static double YogaSum(double jd) => Ephemeris.Norm(MoonSid(jd) + SunSid(jd));

        // Ньютон до попадания аргумента в цель (по угловой разности).
        public static double Solve(Func<double, double> f, double target, double jdNear, double rate)
        {
            // The start guess should already lie near the root, because the angle is circular and
            // a far start can settle on a neighbouring crossing.
            double jd = jdNear;
            for (int i = 0; i < 40; i++)
            {
                // The step is the angular gap from Ephemeris.Diff divided by the average rate in
                // degrees per day; for example, a 6° gap at about 12°/day moves jd by half a day.
                // Diff gives the gap as an angle, so values near 0°/360° do not cause a jump of a
                // full turn.
                double delta = Ephemeris.Diff(target, f(jd)) / rate;
                jd += delta;
                // The loop stops when the step drops below 1e-6 day, about 0.09 s, or after 40
                // passes, and then returns the last estimate unchanged.
                if (Math.Abs(delta) < 1e-6) break;
            }
            return jd;
        }

        // Границы текущего окна функции длиной width°, содержащего jd.
        public static void Bounds(Func<double, double> f, double a, double width, double jd,
            double rate, out double start, out double end)
        {
            double v = f(jd);
            // The back margin is how far the current value is past the window start, and the
            // forward margin is what remains to its end. This assumes v lies in [a, a+width);
            // otherwise Norm wraps a margin to nearly a full circle.
            double backMargin = Ephemeris.Norm(v - a);
            double fwdMargin = Ephemeris.Norm(a + width - v);
            // The margins turn into initial guesses; for example, a tithi window from 24° to 36°
            // with v = 30° at 12°/day starts the searches at jd − 0.5 and jd + 0.5.
            start = Solve(f, a, jd - backMargin / rate, rate);
            end = Solve(f, a + width, jd + fwdMargin / rate, rate);
        }

        // Полночь местных суток (местн. = UTC + zone).
        public static double LocalMidnight(DateTime local, double zone)
            => Ephemeris.JD(local.Year, local.Month, local.Day, 0) - zone / 24.0;

        // Восход Солнца в месте момента; высота −0.8333°.
        public static double Sunrise(DateTime localDate, Moment m)
            => Ephemeris.SunRiseSet(LocalMidnight(localDate, m.Zone), m.Lat, m.Lon, true, -0.8333);

        /// <summary>
        /// Adds the moment's zone to UT before converting, so the DateTime is wall-clock time at
        /// the chart's place. It is marked Unspecified because it is neither UTC nor the machine's
        /// local time.
        /// </summary>
        public static DateTime Local(double jd, Moment m)
            => DateTime.SpecifyKind(Ephemeris.FromJD(jd + m.Zone / 24.0), DateTimeKind.Unspecified);
        public static string Hm(double jd, Moment m) => Local(jd, m).ToString("HH:mm");
        public static string DHm(double jd, Moment m) => Local(jd, m).ToString("dd.MM HH:mm");
        public static string Date(double jd, Moment m) => Local(jd, m).ToString("dd.MM.yyyy");

        public static string Num(double v, string fmt = "0.000") => v.ToString(fmt, Zodiac.Ru);
        public static string SidText(double sid) => Zodiac.Short(sid) + " = " + Num(Ephemeris.Norm(sid), "0.000") + "°";

        // Градусы в виде «10°30′»; отрицательные приводятся к 0…360°
        // (−12°54′ → 347°06′).
        public static string Dm(double deg)
        {
            // The value is rounded to whole arc minutes after normalizing, so 10.4999° gives 630′
            // → 10°30′. A value within half a minute below 360° becomes 21600′ and prints as
            // 360°00′.
            int v = (int)Math.Round(Ephemeris.Norm(deg) * 60);
            return (v / 60) + "°" + (v % 60).ToString("00") + "′";
        }

        // Строки таблиц книги в разделе, чей заголовок начинается с h3,
        // до следующего заголовка/границы.
        public static List<List<TableCell>> TableRows(Book b, string h3)
        {
            var rows = new List<List<TableCell>>();
            bool inside = false;
            // Only the first H3 whose text starts with h3, ignoring case, is used. A Border opens
            // no section, and the next H3 or Border after the match ends the scan.
            foreach (var k in b.Blocks)
            {
                if (k.Kind == BlockKind.H3 || k.Kind == BlockKind.Border)
                {
                    if (inside) break;     // следующий раздел — конец выборки
                    inside = k.Kind == BlockKind.H3 && k.Text.StartsWith(h3, StringComparison.OrdinalIgnoreCase);
                }
                else if (inside && k.Kind == BlockKind.Table) rows.AddRange(k.Rows);
            }
            return rows;
        }

        public static List<TableCell> Row(Book b, string h3, string key)
            => TableRows(b, h3).FirstOrDefault(r => r.Count > 1 && !r[0].Header && Book.Starts(r[0].Text, key));

        // Def-блоки статьи key в разделе h3: от Term с этим ключом до
        // следующего Term, заголовка/границы или иного блока.
        // h3 == null — поиск по всей книге.
        public static List<string> Defs(Book b, string h3, string key)
        {
            var defs = new List<string>();
            // With no section name, every block counts as inside from the start, and headers never
            // change this; they only end the scan once the term is found.
            bool inside = h3 == null;
            bool found = false;
            foreach (var k in b.Blocks)
            {
                if (k.Kind == BlockKind.H3 || k.Kind == BlockKind.Border)
                {
                    if (found) break;
                    if (h3 != null) inside = k.Kind == BlockKind.H3 && k.Text.StartsWith(h3, StringComparison.OrdinalIgnoreCase);
                }
                else if (inside)
                {
                    // A Term that does not match leaves found false, so the scan goes on to later
                    // terms, even across several sections whose titles share the prefix.
                    if (k.Kind == BlockKind.Term)
                    {
                        if (found) break;
                        found = Book.Starts(k.Text, key);
                    }
                    else if (found && k.Kind == BlockKind.Def) defs.Add(k.Text);
                    else if (found) break;
                }
            }
            return defs;
        }

        // Текст Term-блока, начинающегося с key, в разделе h3
        // (h3 == null — во всей книге).
        public static string Term(Book b, string h3, string key)
        {
            bool inside = (h3 == null);
            foreach (var k in b.Blocks)
            {
                if (k.Kind == BlockKind.H3 || k.Kind == BlockKind.Border)
                {
                    // Unlike Defs, headers here only switch the section filter and never stop the
                    // loop, so the first match in any qualifying section is returned.
                    if (h3 != null) inside = k.Kind == BlockKind.H3 && k.Text.StartsWith(h3, StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                if (!inside) continue;
                if (k.Kind == BlockKind.Term && Book.Starts(k.Text, key)) return k.Text;
            }
            return null;
        }

        // Из Def-строк — та, что начинается с «word.», без этого маркера.
        public static string Part(System.Collections.Generic.List<string> defs, string word)
        {
            string hit = defs.FirstOrDefault(d => d.StartsWith(word + ".", System.StringComparison.OrdinalIgnoreCase));
            // Cuts off the word and its dot, then trims; for example, word "Цвет" on "Цвет.
            // красный" gives "красный". The result is null when no line has the marker.
            return hit == null ? null : hit.Substring(word.Length + 1).Trim();
        }

        // Первый абзац раздела h3, начинающийся с start.
        public static string Paragraph(Book b, string h3, string start)
        {
            var sec = b.Section(h3);
            if (sec == null) return null;
            // Paragraphs are split on a blank line exactly "\n\n", and the first one whose start
            // matches, ignoring case, is returned, or null.
            return sec.Split(new[] { "\n\n" }, System.StringSplitOptions.None)
                      .FirstOrDefault(p => p.StartsWith(start, System.StringComparison.OrdinalIgnoreCase));
        }

        // ──── Примитивы колеса ──────────────────────────────────────────
        // Подпись вдоль радиуса.
        public static void Radial(Canvas c, double cx, double cy, double r, double angleDeg,
            string s, double size, Color col, bool bold = false)
        {
            var t = new TextBlock
            {
                Text = s, FontSize = size, Foreground = new SolidColorBrush(col),
                FontFamily = new FontFamily(bold ? "Segoe UI Semibold, Segoe UI Symbol" : "Segoe UI, Segoe UI Symbol"),
                IsHitTestVisible = false
            };
            t.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double w = t.DesiredSize.Width;
            double h = t.DesiredSize.Height;
            double rad = angleDeg * Math.PI / 180.0;
            double x = cx + r * Math.Cos(rad), y = cy + r * Math.Sin(rad);
            double rot = angleDeg;
            // Brings any angle into 0…360, so −30 becomes 330.
            double a = ((angleDeg % 360) + 360) % 360;
            // Text in the left half of the wheel would read upside down, so it is turned a further
            // 180° and still lies along the radius.
            if (a > 90 && a < 270) rot += 180;
            t.RenderTransformOrigin = new Point(0.5, 0.5);
            t.RenderTransform = new RotateTransform(rot);
            // The text is measured before placement, so its center, not its corner, sits on the
            // point at radius r. Rotation is about that same center.
            Canvas.SetLeft(t, x - w / 2);
            Canvas.SetTop(t, y - h / 2);
            c.Children.Add(t);
        }

        public static void Tangent(Canvas c, double cx, double cy, double r, double angleDeg,
            string s, double size, Color col, bool bold = false)
        {
            var t = new TextBlock
            {
                Text = s, FontSize = size, Foreground = new SolidColorBrush(col),
                FontFamily = new FontFamily(bold ? "Segoe UI Semibold, Segoe UI Symbol" : "Segoe UI, Segoe UI Symbol"),
                IsHitTestVisible = false
            };
            t.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double rad = angleDeg * Math.PI / 180.0;
            double x = cx + r * Math.Cos(rad), y = cy + r * Math.Sin(rad);
            double a = ((angleDeg % 360) + 360) % 360;
            // Turning by angle + 90 lays the text along the circle. On the lower half, 0 < a < 180
            // because screen y grows downward, an extra 180° keeps it upright.
            double rot = angleDeg + 90 + (a > 0 && a < 180 ? 180 : 0);
            t.RenderTransformOrigin = new Point(0.5, 0.5);
            t.RenderTransform = new RotateTransform(rot);
            Canvas.SetLeft(t, x - t.DesiredSize.Width / 2);
            Canvas.SetTop(t, y - t.DesiredSize.Height / 2);
            c.Children.Add(t);
        }

        public static void Sector(Canvas c, double cx, double cy, double r1, double r2,
            double a1, double a2, Color fill, Color stroke, double thick = 0.6)
        {
            Func<double, double, Point> P = (ang, r) => new Point(
                cx + r * Math.Cos(ang * Math.PI / 180), cy + r * Math.Sin(ang * Math.PI / 180));
            // The span is taken as a2 − a1 with no wrapping, so callers pass a2 greater than a1. A
            // span over 180° needs the large-arc flag on both arcs.
            bool large = (a2 - a1) > 180;
            var fig = new PathFigure { StartPoint = P(a1, r1), IsClosed = true };
            fig.Segments.Add(new LineSegment(P(a1, r2), true));
            // The outer arc runs clockwise from a1 to a2 and the inner arc comes back
            // counterclockwise, closing a ring segment between r1 and r2.
            fig.Segments.Add(new ArcSegment(P(a2, r2), new Size(r2, r2), 0, large, SweepDirection.Clockwise, true));
            fig.Segments.Add(new LineSegment(P(a2, r1), true));
            fig.Segments.Add(new ArcSegment(P(a1, r1), new Size(r1, r1), 0, large, SweepDirection.Counterclockwise, true));
            var pg = new PathGeometry();
            pg.Figures.Add(fig);
            c.Children.Add(new System.Windows.Shapes.Path
            {
                Data = pg, Fill = new SolidColorBrush(fill), Stroke = new SolidColorBrush(stroke),
                StrokeThickness = thick
            });
        }

        public static Point At(double cx, double cy, double r, double angDeg)
            => new Point(cx + r * Math.Cos(angDeg * Math.PI / 180), cy + r * Math.Sin(angDeg * Math.PI / 180));

        public static FrameworkElement Fit(FrameworkElement table, double width = 620)
        {
            table.HorizontalAlignment = HorizontalAlignment.Left;
            // The fixed-width Grid caps the table's layout width at 620 by default and keeps it
            // left-aligned.
            return new Grid { Width = width, HorizontalAlignment = HorizontalAlignment.Left, Children = { table } };
        }

        /// <summary>
        /// Keeps the RGB channels of c and replaces only its alpha.
        /// </summary>
        public static Color A(byte a, Color c) => Color.FromArgb(a, c.R, c.G, c.B);

        public static void Halo(Canvas c, double cx, double cy, double r, Color tone)
        {
            // The glow fades from alpha 36 at the center to fully transparent at radius r. The
            // ellipse does not block mouse hits, and it is positioned by its bounding box so that
            // its center lands on cx, cy.
            var e = new System.Windows.Shapes.Ellipse
            {
                Width = r * 2, Height = r * 2, IsHitTestVisible = false,
                Fill = new RadialGradientBrush
                {
                    GradientStops =
                    {
                        new GradientStop(Color.FromArgb(36, tone.R, tone.G, tone.B), 0.0),
                        new GradientStop(Color.FromArgb(0, tone.R, tone.G, tone.B), 1.0)
                    }
                }
            };
            Canvas.SetLeft(e, cx - r);
            Canvas.SetTop(e, cy - r);
            c.Children.Add(e);
        }
    }
}
