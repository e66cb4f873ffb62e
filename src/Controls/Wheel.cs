/*
 * Draws a chart wheel as shapes and text on a fixed 560 × 560 Canvas centred at (280, 280). Chart
 * turns a Chart's bodies into WheelPoint items in tropical or sidereal positions, builds house
 * cusps for the chosen system, and passes everything to Draw. Draw paints from the back forward:
 * halo, element-tinted sign sectors with ticks and rings, house lines and numbers, the Asc and MC
 * axes, and finally the points, which Place spreads apart. Every position goes through one mapping
 * that puts the ascendant at the left and runs longitude counterclockwise. Later children cover
 * earlier ones, so the drawing order matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Astrograph.Core;

namespace Astrograph.Controls
{
    /// <summary>Точка на колесе: долгота, символ, подпись и цвет.</summary>
    public sealed class WheelPoint
    {
        /// <summary>
        /// Plain mutable holder. Tone colours the point's leader lines, disk and glyph; Label
        /// becomes the glyph's tooltip; Hot is passed to Schemes.Disk.
        /// </summary>
        public WheelPoint(double lon, string glyph, string label, System.Windows.Media.Color tone, bool hot = false)
        { Lon = lon; Glyph = glyph; Label = label; Tone = tone; Hot = hot; }
        public double Lon;
        public string Glyph, Label;
        public System.Windows.Media.Color Tone;
        public bool Hot;
    }

    /// <summary>
    /// Собственный рисунок колеса карты прямо на холсте: кольца, секторы и линии строятся фигурами,
    /// символы ставятся текстом шрифта Segoe UI Symbol.
    /// </summary>
    public static class Wheel
    {
        // Цвета берутся из Schemes.
        static System.Windows.Media.Color Gold { get { return Schemes.Gold; } }
        /// <summary>
        /// Each access reads Schemes again, so a drawing uses whatever palette Schemes returns at
        /// that moment.
        /// </summary>
        static System.Windows.Media.Color Azure { get { return Schemes.Azure; } }
        static System.Windows.Media.Color Rose { get { return Schemes.Rose; } }
        static System.Windows.Media.Color Ink { get { return Schemes.Ink; } }
        static System.Windows.Media.Color Dim { get { return Schemes.Dim; } }

        /// <summary>
        /// Колесо карты: кольцо знаков, дома выбранной системы (whole, equal, placidus), оси Асц/MC и планеты,
        /// с узлами или без, в тропическом или сидерическом счёте.
        /// </summary>
        public static FrameworkElement Chart(Chart c, string houses = "whole", IList<WheelPoint> inner = null, bool nodes = true, bool sidereal = false)
        {
            var pts = new List<WheelPoint>();
            foreach (Body b in nodes ? Planets.Nine : Planets.Seven)
            {
                double lon = sidereal ? c.Sid(b) : c[b];
                System.Windows.Media.Color tone;
                if (b == Body.Sun || b == Body.Jupiter) tone = Gold;
                else if (b == Body.Mars) tone = Rose;
                else if (b == Body.Moon || b == Body.Venus) tone = Azure;
                else tone = Ink;
                pts.Add(new WheelPoint(lon, Planets.Glyph(b), Planets.Name(b) + " " + Zodiac.Short(lon) + (c.Retro(b) ? " R" : ""), tone));
            }
            double asc = sidereal ? c.SidAsc : c.Asc;
            // Asc has its own sidereal property, while MC is converted here with
            // Ephemeris.Sidereal at the chart's JdUT.
            double mc = sidereal ? Ephemeris.Sidereal(c.Mc, c.M.JdUT) : c.Mc;
            double[] cusps = null;
            // The house system is matched exactly. Any other string, including a different
            // capitalisation, leaves cusps null, and Draw then omits the house lines and numbers.
            if (houses == "whole")
            {
                cusps = new double[12];
                // Whole-sign cusps fall on multiples of 30°, starting from the sign Zodiac.Sign
                // gives for asc. For later i they can pass 360°, which the mapping tolerates
                // because cosine and sine are periodic; equal-house cusps below can pass it the
                // same way.
                for (int i = 0; i < 12; i++) cusps[i] = (Zodiac.Sign(asc) + i) * 30.0;
            }
            else if (houses == "equal")
            {
                cusps = new double[12];
                for (int i = 0; i < 12; i++) cusps[i] = asc + 30 * i;
            }
            else if (houses == "placidus")
            {
                cusps = Ephemeris.Placidus(c.M.JdUT, c.M.Lat, c.M.Lon);
                if (sidereal) for (int i = 0; i < 12; i++) cusps[i] = Ephemeris.Sidereal(cusps[i], c.M.JdUT);
            }
            return Draw(asc, mc, cusps, pts, inner);
        }

        /// <summary>
        /// outer — точки у внешнего кольца; inner — вторые точки на внутреннем (транзиты поверх натала).
        /// cusps — куспиды домов, по которым ставятся номера домов.
        /// </summary>
        public static FrameworkElement Draw(double asc, double mc, double[] cusps, IList<WheelPoint> outer, IList<WheelPoint> inner = null, string center = null)
        {
            var cv = new Canvas { Width = 560, Height = 560 };

            // The angle is 180° + (lon − asc), so a point at asc lands at the left, (280 − r,
            // 280). y is subtracted because screen y grows downward, which makes longitude run
            // counterclockwise. For example, lon = asc + 90 gives 270°, with cos 0 and sin −1, so
            // the point is (280, 280 + r), straight below the centre.
            Func<double, double, System.Windows.Point> At = delegate (double lon, double r)
            {
                double a = (180.0 + (lon - asc)) * Math.PI / 180.0;
                return new System.Windows.Point(280 + r * Math.Cos(a), 280 - r * Math.Sin(a));
            };

            Halo(cv, 280, 280, 282, Azure);

            // Знаки идут против часовой, цвет сектора — по стихии знака.
            for (int i = 0; i < 12; i++)
            {
                // The sign index mod 4 cycles through fire, earth, air and water in ElementTone.
                var el = ElementTone[i % 4];
                Sector(cv, 280, 280, 226, 262, i * 30, i * 30 + 30, asc, System.Windows.Media.Color.FromArgb(28, el.R, el.G, el.B));
                var p0 = At(i * 30, 226);
                var p1 = At(i * 30, 262);
                Schemes.Line(cv, p0.X, p0.Y, p1.X, p1.Y, System.Windows.Media.Color.FromArgb(112, Gold.R, Gold.G, Gold.B), 0.9, false);
                // Sign glyphs sit at mid-sign, 15° in, on radius 244, halfway across the 226–262
                // band.
                var gp = At(i * 30 + 15, 244);
                Glyph(cv, gp, Zodiac.Glyphs[i], 21, el, Zodiac.Names[i]);
            }
            for (int d = 0; d < 360; d += 5)
            {
                var a0 = At(d, 226);
                // Ticks every 5° grow outward from the inner sign ring: 7 px at multiples of 10°
                // and 4 px between.
                var a1 = At(d, 226 + (d % 10 == 0 ? 7 : 4));
                Schemes.Line(cv, a0.X, a0.Y, a1.X, a1.Y, System.Windows.Media.Color.FromArgb(96, Ink.R, Ink.G, Ink.B), 0.6, false);
            }
            Schemes.Ring(cv, 280, 280, 262, System.Windows.Media.Color.FromArgb(176, Gold.R, Gold.G, Gold.B), 1.4, null);
            Schemes.Ring(cv, 280, 280, 226, System.Windows.Media.Color.FromArgb(144, Gold.R, Gold.G, Gold.B), 1.0, null);
            Schemes.Ring(cv, 280, 280, 118, System.Windows.Media.Color.FromArgb(80, Azure.R, Azure.G, Azure.B), 0.8, null);
            Schemes.Ring(cv, 280, 280, 70, System.Windows.Media.Color.FromArgb(64, Ink.R, Ink.G, Ink.B), 0.8, null);

            if (cusps != null)
            {
                for (int i = 0; i < 12; i++)
                {
                    var a = At(cusps[i], 70);
                    var b = At(cusps[i], 226);
                    // Cusps 1, 4, 7 and 10 (i = 0, 3, 6, 9) get alpha 0, so their lines are
                    // invisible. Only the other eight get a visible alpha-72 line and the flag
                    // passed to Schemes.Line.
                    bool angular = i % 3 == 0;
                    Schemes.Line(cv, a.X, a.Y, b.X, b.Y, System.Windows.Media.Color.FromArgb((byte)(angular ? 0 : 72), Ink.R, Ink.G, Ink.B), 0.7, !angular);
                    // (i + 1) % 12 wraps the twelfth house back to the first cusp, and
                    // Ephemeris.Norm keeps the span forward across 0°. For example, cusps at 350°
                    // and 20° give −330°, which normalises to 30°, so the house number sits at 5°.
                    double span = Ephemeris.Norm(cusps[(i + 1) % 12] - cusps[i]);
                    var nm = At(cusps[i] + span / 2, 84);
                    Schemes.T(cv, nm.X, nm.Y - 8, (i + 1).ToString(), 11, Dim, true, false);
                }
            }

            Axis(cv, At(asc, 226), At(asc + 180, 226), Gold, At(asc, 228), "Асц");
            // Passing NaN for mc leaves out the MC axis and its label.
            if (!double.IsNaN(mc)) Axis(cv, At(mc, 226), At(mc + 180, 226), Azure, At(mc, 228), "MC");

            // Outer points ride radius 172 with at least 30 px of arc between them; inner points
            // ride radius 96 with 22 px.
            Place(cv, outer, 172, At, asc, 30);
            if (inner != null && inner.Count > 0) Place(cv, inner, 96, At, asc, 22);
            if (!string.IsNullOrEmpty(center)) Schemes.T(cv, 280, 268, center, 16, Gold, true, true);
            return cv;
        }

        /// <summary>
        /// Раскладывает точки по кольцу в порядке долготы от Асц, раздвигая близкие не меньше чем на minGap;
        /// к настоящей долготе от каждой ведёт выноска.
        /// </summary>
        static void Place(Canvas cv, IList<WheelPoint> pts, double r, Func<double, double, System.Windows.Point> At, double asc, double minGap)
        {
            // Points are sorted by counterclockwise distance from the ascendant, so d rises from 0
            // and the 0/360 seam sits at the ascendant itself.
            var order = pts.OrderBy(p => Ephemeris.Norm(p.Lon - asc)).ToList();
            // Converts arc length to degrees: 30 px at radius 172 is 30 / 172 rad ≈ 10.0°, and 22
            // px at radius 96 is ≈ 13.1°.
            double gapDeg = minGap / r * 180.0 / Math.PI;
            double[] d = order.Select(p => Ephemeris.Norm(p.Lon - asc)).ToArray();
            // Each pass only moves later points forward, so a point pushed by one neighbour may
            // crowd the next; several passes let the spacing settle. The first point is also
            // pushed clear of the last one across the 0/360 seam.
            for (int pass = 0; pass < 20; pass++)
            {
                // With a 10° gap, positions 10, 12, 15 become 10, 20, 30 in one sweep.
                for (int i = 1; i < d.Length; i++)
                    if (d[i] - d[i - 1] < gapDeg) d[i] = d[i - 1] + gapDeg;
                // With a 10° gap, a first point at 2° and a last at 355° are 2 + 360 − 355 = 7°
                // apart, so the first moves to 5° and the next pass pushes its followers on.
                if (d.Length > 1 && d[0] + 360 - d[d.Length - 1] < gapDeg) d[0] = d[d.Length - 1] + gapDeg - 360;
            }
            for (int i = 0; i < order.Count; i++)
            {
                var p = order[i];
                // A solid tick from r + 26 to r + 40 marks the true longitude. A faint line runs
                // from r + 26 to the glyph, which sits at the spread position asc + d[i] on radius
                // r.
                var at = At(p.Lon, r + 26);
                var ra = At(p.Lon, r + 40);
                var gp = At(asc + d[i], r);
                Schemes.Line(cv, at.X, at.Y, ra.X, ra.Y, System.Windows.Media.Color.FromArgb(192, p.Tone.R, p.Tone.G, p.Tone.B), 1.4, false);
                Schemes.Line(cv, at.X, at.Y, gp.X, gp.Y, System.Windows.Media.Color.FromArgb(64, p.Tone.R, p.Tone.G, p.Tone.B), 0.6, false);
                Schemes.Disk(cv, gp.X, gp.Y, 14, p.Tone, p.Hot);
                Glyph(cv, gp, p.Glyph, 17, p.Tone, p.Label);
            }
        }

        static void Axis(Canvas cv, System.Windows.Point a0, System.Windows.Point b0, System.Windows.Media.Color tone, System.Windows.Point at, string label)
        {
            Schemes.Line(cv, a0.X, a0.Y, b0.X, b0.Y, System.Windows.Media.Color.FromArgb(160, tone.R, tone.G, tone.B), 1.3, false);
            var tb = new TextBlock { Text = label, FontSize = 11, Foreground = new SolidColorBrush(tone), FontFamily = new FontFamily("Segoe UI Semibold, Segoe UI Symbol") };
            // Measuring with unbounded size fills DesiredSize, which is needed to centre the label
            // on at; the dark translucent background keeps the label readable over the lines.
            tb.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(tb, at.X - tb.DesiredSize.Width / 2);
            Canvas.SetTop(tb, at.Y - tb.DesiredSize.Height / 2);
            tb.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(192, 11, 14, 42));
            cv.Children.Add(tb);
        }

        /// <summary>Символ, поставленный серединой в точку p, с подсказкой, если она дана.</summary>
        public static void Glyph(Canvas cv, System.Windows.Point p, string s, double size, System.Windows.Media.Color tone, string tip = null)
        {
            // A Transparent background, unlike a null one, makes the whole text box hit-testable,
            // so the tooltip appears anywhere over the glyph's box.
            var tb = new TextBlock { Text = s, FontSize = size, FontFamily = new FontFamily("Segoe UI Symbol"), Foreground = new SolidColorBrush(tone), Background = System.Windows.Media.Brushes.Transparent };
            if (!string.IsNullOrEmpty(tip)) tb.ToolTip = tip;
            tb.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(tb, p.X - tb.DesiredSize.Width / 2);
            Canvas.SetTop(tb, p.Y - tb.DesiredSize.Height / 2);
            cv.Children.Add(tb);
        }

        /// <summary>Сектор кольца между радиусами r1 и r2 (градусы, против часовой от Асц).</summary>
        public static void Sector(Canvas cv, double cx, double cy, double r1, double r2, double start, double end, double asc, System.Windows.Media.Color fill)
        {
            Func<double, double, System.Windows.Point> At = delegate (double lon, double r)
            {
                double a = (180.0 + (lon - asc)) * Math.PI / 180.0;
                return new System.Windows.Point(cx + r * Math.Cos(a), cy - r * Math.Sin(a));
            };
            // The outline goes from the inner radius at start out to the outer radius, arcs
            // counterclockwise to end, comes back in, then arcs clockwise home. Both arcs are
            // flagged as small, so a sector must span under 180°, as the 30° signs do.
            var fig = new System.Windows.Media.PathFigure { StartPoint = At(start, r1), IsClosed = true };
            fig.Segments.Add(new System.Windows.Media.LineSegment(At(start, r2), false));
            fig.Segments.Add(new System.Windows.Media.ArcSegment(At(end, r2), new System.Windows.Size(r2, r2), 0, false, System.Windows.Media.SweepDirection.Counterclockwise, false));
            fig.Segments.Add(new System.Windows.Media.LineSegment(At(end, r1), false));
            fig.Segments.Add(new System.Windows.Media.ArcSegment(At(start, r1), new System.Windows.Size(r1, r1), 0, false, System.Windows.Media.SweepDirection.Clockwise, false));
            var g = new System.Windows.Media.PathGeometry();
            g.Figures.Add(fig);
            cv.Children.Add(new System.Windows.Shapes.Path { Data = g, Fill = new SolidColorBrush(fill) });
        }

        /// <summary>Радиальное свечение за колесом.</summary>
        static void Halo(Canvas cv, double cx, double cy, double r, System.Windows.Media.Color tone)
        {
            // Kept out of hit testing so the large disk does not catch the mouse. The gradient
            // fades from alpha 34 at the centre to 0 at the rim.
            var e = new System.Windows.Shapes.Ellipse { Width = r * 2, Height = r * 2, IsHitTestVisible = false };
            e.Fill = new RadialGradientBrush
            {
                GradientStops = { new GradientStop(System.Windows.Media.Color.FromArgb(34, tone.R, tone.G, tone.B), 0), new GradientStop(System.Windows.Media.Color.FromArgb(0, tone.R, tone.G, tone.B), 1) }
            };
            Canvas.SetLeft(e, cx - r);
            Canvas.SetTop(e, cy - r);
            cv.Children.Add(e);
        }

        /// <summary>
        /// Indexed by sign index mod 4, in the fire, earth, air, water order given by the comments
        /// below.
        /// </summary>
        static readonly System.Windows.Media.Color[] ElementTone =
        {
            System.Windows.Media.Color.FromRgb(242, 140, 107), // Овен, Лев, Стрелец — Огонь
            System.Windows.Media.Color.FromRgb(201, 178, 107), // Телец, Дева, Козерог — Земля
            System.Windows.Media.Color.FromRgb(143, 184, 255), // Близнецы, Весы, Водолей — Воздух
            System.Windows.Media.Color.FromRgb(127, 216, 224)  // Рак, Скорпион, Рыбы — Вода
        };
    }
}
