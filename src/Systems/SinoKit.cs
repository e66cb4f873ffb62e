/*
 * Reads structured sections of a Book and draws small WPF shapes on a Canvas. The reading helpers
 * Sub and TableRows walk b.Blocks, enter the first H3 whose heading starts with the given prefix
 * (case-insensitive) and stop at the next H2 or H3. Find builds on Sub, while Para and FirstPara
 * split the text that Book.Section returns. The drawing helpers Text, Cell, Arrow and Halo each
 * add at most one element, not hit-testable, and take colours through Br, which replaces the
 * colour's own alpha.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Astrograph.Controls;
using Astrograph.Core;

namespace Astrograph.Systems
{
    /// <summary>Общее для восточных систем: чтение разделов книги и простые фигуры для чертежей.</summary>
    internal static class SinoKit
    {
        /// <summary>
        /// The five characters and the two arrays below are parallel, so one index 0–4 picks the
        /// same phase in each.
        /// </summary>
        public const string PhaseHan = "木火土金水";
        public static readonly string[] PhaseGen = { "Дерева", "Огня", "Земли", "Металла", "Воды" };
        public static readonly string[] PhaseLower = { "дерево", "огонь", "земля", "металл", "вода" };

        // ---- book texts: определения раздела вместе с группой (последний абзац перед ними) ----

        public static List<SinoEntry> Sub(Book b, string h3)
        {
            // A Def becomes an entry only if a Term came before it. The entry's Sub is the latest
            // Para or Lead in the section, and it carries over to later definitions until another
            // paragraph replaces it. A second Term before any Def overwrites the first. The list
            // is empty when no H3 matches.
            var result = new List<SinoEntry>();
            bool inside = false;
            string group = null, term = null;
            foreach (var x in b.Blocks)
            {
                if (x.Kind == BlockKind.H2 || x.Kind == BlockKind.H3)
                {
                    // Once inside, any heading ends the section, so only the first matching H3 is
                    // read, and an H2 never opens one.
                    if (inside) break;
                    inside = x.Kind == BlockKind.H3 && x.Text.StartsWith(h3, StringComparison.OrdinalIgnoreCase);
                    continue;
                }

                if (!inside) continue;
                switch (x.Kind)
                {
                    case BlockKind.Para:
                    case BlockKind.Lead:
                        group = x.Text;
                        break;
                    case BlockKind.Term:
                        term = x.Text;
                        break;
                    case BlockKind.Def:
                        if (term != null) result.Add(new SinoEntry { Sub = group, Key = term, Text = x.Text });
                        term = null;
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Re-reads the section through Sub on every call and returns the first entry whose key
        /// starts with keyPrefix and whose group starts with subPrefix; a null subPrefix accepts
        /// any group, even a missing one. H3 in the result is the prefix passed in, not the full
        /// heading. Returns null when nothing matches.
        /// </summary>
        public static BookEntry Find(Book b, string h3, string subPrefix, string keyPrefix)
        {
            foreach (var e in Sub(b, h3))
                if ((subPrefix == null || (e.Sub != null && e.Sub.StartsWith(subPrefix, StringComparison.Ordinal)))
                    && e.Key.StartsWith(keyPrefix, StringComparison.Ordinal))
                    return new BookEntry { H3 = h3, Group = e.Sub, Key = e.Key, Text = e.Text };
            return null;
        }

        /// <summary>
        /// Unlike Find, this ignores the group and searches the entries b.In gives for the section;
        /// it returns null when no key matches.
        /// </summary>
        public static BookEntry Key(Book b, string h3, string keyPrefix) =>
            b.In(h3).FirstOrDefault(e => e.Key.StartsWith(keyPrefix, StringComparison.Ordinal));

        /// <summary>Строки таблицы раздела как массив значений ячеек (без строки заголовка).</summary>
        public static List<string[]> TableRows(Book b, string h3)
        {
            // Only the first table in the section with non-null Rows is read. Empty rows and rows
            // made only of header cells are skipped; a row mixing header and data cells is kept.
            var result = new List<string[]>();
            bool inside = false;
            foreach (var x in b.Blocks)
            {
                if (x.Kind == BlockKind.H2 || x.Kind == BlockKind.H3)
                {
                    if (inside) break;
                    inside = x.Kind == BlockKind.H3 && x.Text.StartsWith(h3, StringComparison.OrdinalIgnoreCase);
                    continue;
                }

                if (inside && x.Kind == BlockKind.Table && x.Rows != null)
                {
                    foreach (var r in x.Rows)
                        if (r.Count > 0 && !r.All(c => c.Header))
                            result.Add(r.Select(c => c.Text).ToArray());
                    break;
                }
            }

            return result;
        }

        /// <summary>Первый абзац раздела, начинающийся с <b>prefix</b>.</summary>
        public static string Para(Book b, string h3, string prefix)
        {
            var sec = b.Section(h3);
            if (sec == null) return null;
            // Runs of blank lines produce empty pieces, which are dropped before the ordinal
            // prefix test.
            foreach (var part in sec.Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries))
                if (part.StartsWith(prefix, StringComparison.Ordinal)) return part;
            return null;
        }

        public static string FirstPara(Book b, string h3)
        {
            var sec = b.Section(h3);
            if (sec == null) return null;
            // With no blank line the whole section is the first paragraph; a section that starts
            // with a blank line gives an empty string.
            int i = sec.IndexOf("\n\n", StringComparison.Ordinal);
            return i >= 0 ? sec.Substring(0, i) : sec;
        }

        // ---- graphics ----

        public static SolidColorBrush Br(Color c, byte a = 255) => new SolidColorBrush(Color.FromArgb(a, c.R, c.G, c.B));

        public static TextBlock Text(Canvas c, double x, double y, string s, double size, Color col, int align = 1, bool bold = false, byte alpha = 255)
        {
            // For a null or empty string nothing is added and null is returned.
            if (string.IsNullOrEmpty(s)) return null;
            // Основной шрифт Segoe UI у подавляющего большинства машин не содержит символов U+2600–26FF, U+2190–21FF, U+2460–24FF:
            // без запасного гарнитура вместо эфемерид, созвездий и стрелок на чертеже были бы прямоугольники.
            var t = new TextBlock
            {
                Text = s,
                FontSize = size,
                Foreground = Br(col, alpha),
                FontFamily = new FontFamily(bold ? "Segoe UI Semibold, Microsoft YaHei UI, Segoe UI Symbol" : "Segoe UI, Microsoft YaHei UI, Segoe UI Symbol"),
                IsHitTestVisible = false
            };
            // Measuring with unbounded space gives the natural width before any layout pass. With
            // align 1 x is the centre, with 2 it is the right edge, and with any other value it is
            // the left edge; y is always the top. Example: a label 40 wide at x 100 with align 1
            // starts at 80.
            t.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double left = align == 1 ? x - t.DesiredSize.Width / 2 : align == 2 ? x - t.DesiredSize.Width : x;
            Canvas.SetLeft(t, left);
            Canvas.SetTop(t, y);
            c.Children.Add(t);
            return t;
        }

        public static double Width(string s, double size, bool bold = false)
        {
            // Uses the same font lists as Text, so the width measured here matches what Text
            // draws; null is measured as an empty string.
            var t = new TextBlock { Text = s ?? "", FontSize = size, FontFamily = new FontFamily(bold ? "Segoe UI Semibold, Microsoft YaHei UI, Segoe UI Symbol" : "Segoe UI, Microsoft YaHei UI, Segoe UI Symbol") };
            t.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return t.DesiredSize.Width;
        }

        public static Rectangle Cell(Canvas c, double x, double y, double w, double h, Color tone, byte fill, byte stroke, double thick = 1, bool glow = false, double radius = 8)
        {
            // The fill fades from top to bottom, from the tone at alpha fill to a fixed dark blue
            // at a third of that alpha, so fill 60 ends at alpha 20.
            var r = new Rectangle
            {
                Width = w,
                Height = h,
                RadiusX = radius,
                RadiusY = radius,
                Fill = new LinearGradientBrush(Color.FromArgb(fill, tone.R, tone.G, tone.B), Color.FromArgb((byte)(fill / 3), 4, 6, 28), 90),
                Stroke = Br(tone, stroke),
                StrokeThickness = thick,
                IsHitTestVisible = false
            };
            // A shadow with zero depth spreads evenly around the outline, so it acts as a glow.
            if (glow) r.Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 0, Color = tone, Opacity = 0.75 };
            Canvas.SetLeft(r, x);
            Canvas.SetTop(r, y);
            c.Children.Add(r);
            return r;
        }

        /// <summary>Линия со стрелочкой. Концы отступают на padA и padB, чтобы линия не наползала на сами фигуры.</summary>
        public static void Arrow(Canvas c, Point a, Point b, Color tone, double padA, double padB, double thick = 1.4, byte alpha = 192, bool dash = false)
        {
            // d becomes the unit vector from a to b, and n is perpendicular to it. If the padded
            // ends would leave less than 6 units between them, nothing is drawn.
            var d = b - a;
            var len = d.Length;
            if (len < padA + padB + 6) return;
            d /= len;
            var p0 = a + d * padA;
            var p1 = b - d * padB;
            var n = new Vector(-d.Y, d.X);
            var g = new PathGeometry();
            var fig = new PathFigure { StartPoint = p0, IsFilled = false };
            // The shaft stops 5 short of the tip, so its stroke ends inside the head. The head is
            // a filled triangle with its tip at p1 and its base 9 back, 4.2 to each side. Example:
            // a (0,0), b (100,0), padA 10 and padB 20 give a shaft from 10 to 75 and a head from
            // 71 to 80.
            fig.Segments.Add(new LineSegment(p1 - d * 5, true));
            g.Figures.Add(fig);
            var head = new PathFigure { StartPoint = p1, IsClosed = true, IsFilled = true };
            head.Segments.Add(new LineSegment(p1 - d * 9 + n * 4.2, true));
            head.Segments.Add(new LineSegment(p1 - d * 9 - n * 4.2, true));
            g.Figures.Add(head);
            var brush = Br(tone, alpha);
            var s = new Path { Data = g, Stroke = brush, Fill = brush, StrokeThickness = thick, IsHitTestVisible = false };
            if (dash) s.StrokeDashArray = new DoubleCollection { 3, 3 };
            c.Children.Add(s);
        }

        public static void Halo(Canvas c, double cx, double cy, double r, Color tone, byte a = 38)
        {
            // A circle of radius r centred on (cx, cy) that fades from alpha a at the centre to
            // fully transparent at the rim.
            var halo = new Ellipse
            {
                Width = r * 2,
                Height = r * 2,
                IsHitTestVisible = false,
                Fill = new RadialGradientBrush
                {
                    GradientStops =
                    {
                        new GradientStop(Color.FromArgb(a, tone.R, tone.G, tone.B), 0),
                        new GradientStop(Color.FromArgb(0, tone.R, tone.G, tone.B), 1)
                    }
                }
            };
            Canvas.SetLeft(halo, cx - r);
            Canvas.SetTop(halo, cy - r);
            c.Children.Add(halo);
        }

    }
}
