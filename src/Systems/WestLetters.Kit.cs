using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Astrograph.Core;

namespace Astrograph.Systems
{
    /// <summary>Чертёжные и книжные помощники западных счётов; большей частью — те же, что у соседних наборов.</summary>
    internal static partial class WestLetters
    {
        /// <summary>Граница жизни и смерти на чертежах.</summary>
        public static readonly Color Red = Color.FromRgb(0xE0, 0x4A, 0x4A);

        public static Color A(byte alpha, Color c) => IndiaSky.A(alpha, c);

        public static Point At(double cx, double cy, double r, double deg) => IndiaSky.At(cx, cy, r, deg);

        public static void Sector(Canvas c, double cx, double cy, double rInner, double rOuter, double fromDeg, double toDeg, Color fill, Color stroke)
            => IndiaSky.Sector(c, cx, cy, rInner, rOuter, fromDeg, toDeg, fill, stroke);

        /// <summary>Надпись с центром в (x, y); возвращается, чтобы её можно было сдвинуть.</summary>
        public static TextBlock Mid(Canvas c, double x, double y, string s, double size, Color col, bool bold = false, string font = null)
            => TimeLordTools.C(c, new Point(x, y), s, size, col, bold, font);

        public static void Halo(Canvas c, double cx, double cy, double r, Color tone, byte centreAlpha)
            => SinoKit.Halo(c, cx, cy, r, tone, centreAlpha);

        /// <summary>Грань кости size × size с левым верхним углом в (x, y) и pips очками (1…6).</summary>
        public static void Die(Canvas c, double x, double y, double size, int pips, Color tone)
        {
            var face = new Rectangle { Width = size, Height = size, RadiusX = size / 6, RadiusY = size / 6, Fill = new SolidColorBrush(A(36, tone)), Stroke = new SolidColorBrush(tone), StrokeThickness = 1.4 };
            Canvas.SetLeft(face, x); Canvas.SetTop(face, y);
            c.Children.Add(face);
            // Pip places on a 3 × 3 grid, numbered row by row from 0; the centre is 4.
            int[][] places = { new[] { 4 }, new[] { 0, 8 }, new[] { 0, 4, 8 }, new[] { 0, 2, 6, 8 }, new[] { 0, 2, 4, 6, 8 }, new[] { 0, 2, 3, 5, 6, 8 } };
            double r = size / 10;
            foreach (int k in places[Math.Max(1, Math.Min(6, pips)) - 1])
            {
                var pip = new Ellipse { Width = 2 * r, Height = 2 * r, Fill = new SolidColorBrush(tone) };
                Canvas.SetLeft(pip, x + size * (0.25 + 0.25 * (k % 3)) - r);
                Canvas.SetTop(pip, y + size * (0.25 + 0.25 * (k / 3)) - r);
                c.Children.Add(pip);
            }
        }

        public static List<List<TableCell>> Rows(Book b, string h3) => WestBookKit.Rows(b, h3);

        /// <summary>Первое толкование статьи term, начинающееся с lead (вместе с ним); нет — null.</summary>
        public static string DefOf(Book b, string h3, string term, string lead)
            => IndiaSky.Defs(b, h3, term).FirstOrDefault(d => d.StartsWith(lead, StringComparison.OrdinalIgnoreCase));

        public static IEnumerable<string> DefsOf(Book b, string h3, string term) => IndiaSky.Defs(b, h3, term);
    }
}
