/*
 * Supplies the theme-dependent palette and small drawing helpers used by the diagrams. Every
 * colour reads ThemeManager.Current anew on each access and falls back to fixed colours when no
 * theme is set, so nothing is cached. Rose comes from no theme field; it switches between two
 * fixed shades by IsLight, which depends on Ink. Most helpers add one shape or text block to the
 * given canvas, so later calls draw on top of earlier ones.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace Astrograph.Controls
{
    /// <summary>
    /// Живые цвета палитры текущей темы (<see cref="ThemeLibrary.ThemeManager.Current"/>);
    /// если темы нет, берутся запасные оттенки.
    /// </summary>
    public static class Schemes
    {
        public static Color Gold  => Pick(t => t.Accent,  Color.FromRgb(0xf2, 0xc9, 0x6b));
        public static Color Azure => Pick(t => t.Accent2, Color.FromRgb(0x8f, 0xb8, 0xff));
        public static Color Rose  => IsLight ? Color.FromRgb(0xb0, 0x30, 0x6a) : Color.FromRgb(0xf0, 0xa0, 0xd0);
        public static Color Ink   => Pick(t => t.Text, Color.FromRgb(0xf1, 0xee, 0xff));
        public static Color Dim   => Pick(t => t.TextDim, Color.FromRgb(0xab, 0xa8, 0xd2));
        /// <summary>
        /// The current Gold at alpha 0x66.
        /// </summary>
        public static Color Hair  { get { var g = Gold; return Color.FromArgb(0x66, g.R, g.G, g.B); } }

        /// <summary>Светлая ли сейчас тема — судим по яркости цвета текста.</summary>
        public static bool IsLight { get { var ink = Ink; return 0.2126 * ink.R + 0.7152 * ink.G + 0.0722 * ink.B < 128; } }

        /// <summary>
        /// Evaluated on each call, so colours follow theme switches without any notification.
        /// </summary>
        private static Color Pick(Func<ThemeLibrary.Theme, Color> get, Color fallback)
        {
            var t = ThemeLibrary.ThemeManager.Current;
            return t != null ? get(t) : fallback;
        }

        private static SolidColorBrush B(Color c) => new SolidColorBrush(c);
        /// <summary>
        /// Keeps the colour's RGB and replaces its alpha.
        /// </summary>
        private static SolidColorBrush A(byte a, Color c) => new SolidColorBrush(Color.FromArgb(a, c.R, c.G, c.B));

        /// <summary>
        /// ClipToBounds hides anything drawn outside w by h.
        /// </summary>
        public static Canvas New(double w, double h) => new Canvas { Width = w, Height = h, ClipToBounds = true };

        public static void Title(Canvas c, double cx, double y, string s)
        {
            T(c, cx, y, s, 16, Gold, center: true, bold: true);
        }

        /// <summary>
        /// Null or empty text adds nothing. With center set, x is the horizontal midpoint, found
        /// from the measured natural width; otherwise x is the left edge. glow adds a shadow in the
        /// text's own colour.
        /// </summary>
        public static void T(Canvas c, double x, double y, string s, double size, Color col,
                             bool center = false, bool bold = false, bool glow = false)
        {
            if (string.IsNullOrEmpty(s)) return;
            var t = new TextBlock
            {
                Text = s, FontSize = size, Foreground = B(col),
                FontFamily = new FontFamily(bold ? "Segoe UI Semibold, Segoe UI Symbol" : "Cambria, Segoe UI Symbol"),
                FontStyle = bold ? FontStyles.Normal : FontStyles.Normal,
                IsHitTestVisible = false,
                Effect = glow ? new DropShadowEffect { BlurRadius = 14, ShadowDepth = 0, Color = col, Opacity = .85 } : null,
            };
            t.TextAlignment = center ? System.Windows.TextAlignment.Center : System.Windows.TextAlignment.Left;
            t.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(t, center ? x - t.DesiredSize.Width / 2 : x);
            Canvas.SetTop(t, y);
            c.Children.Add(t);
        }

        public static void Ring(Canvas c, double cx, double cy, double r, Color col, double thick = 1.2, DoubleCollection dash = null)
        {
            // A Transparent fill, unlike a null one, makes the ring's interior hit-testable.
            var e = new Ellipse
            {
                Width = r * 2, Height = r * 2, Stroke = B(col), StrokeThickness = thick,
                Fill = System.Windows.Media.Brushes.Transparent
            };
            if (dash != null) e.StrokeDashArray = dash;
            Canvas.SetLeft(e, cx - r); Canvas.SetTop(e, cy - r);
            c.Children.Add(e);
        }

        /// <summary>
        /// hot gives a full-opacity, thicker stroke, a brighter gradient and a glow; the up-left
        /// gradient origin gives the disk its highlight.
        /// </summary>
        public static void Disk(Canvas c, double cx, double cy, double r, Color tone, bool hot = false)
        {
            var e = new Ellipse
            {
                Width = r * 2, Height = r * 2,
                Stroke = B(hot ? tone : Color.FromArgb(0x90, tone.R, tone.G, tone.B)),
                StrokeThickness = hot ? 2 : 1.1,
                Fill = new RadialGradientBrush
                {
                    GradientOrigin = new Point(.35, .28),
                    GradientStops =
                    {
                        new GradientStop(Color.FromArgb(hot ? (byte)0x66 : (byte)0x33, 0xff, 0xff, 0xff), 0),
                        new GradientStop(Color.FromArgb(hot ? (byte)0x40 : (byte)0x18, tone.R, tone.G, tone.B), .55),
                        new GradientStop(Color.FromArgb(0x10, 0x02, 0x04, 0x18), 1)
                    }
                },
                Effect = hot ? new DropShadowEffect { BlurRadius = 16, ShadowDepth = 0, Color = tone, Opacity = .75 } : null
            };
            Canvas.SetLeft(e, cx - r); Canvas.SetTop(e, cy - r);
            c.Children.Add(e);
        }

        public static void Line(Canvas c, double x1, double y1, double x2, double y2, Color col, double thick = 1, bool dash = false)
        {
            var l = new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = B(col), StrokeThickness = thick };
            // WPF dash lengths are multiples of the stroke thickness, so the 3-on, 4-off pattern
            // scales with thick.
            if (dash) l.StrokeDashArray = new DoubleCollection { 3, 4 };
            c.Children.Add(l);
        }

        /// <summary>
        /// When hot, the stroke is Gold whatever stroke is passed, the fill is more opaque and a
        /// glow in the fill colour is added.
        /// </summary>
        public static void Box(Canvas c, double x, double y, double w, double h, Color fill, Color stroke, bool hot = false)
        {
            var b = new Rectangle
            {
                Width = w, Height = h, RadiusX = 6, RadiusY = 6,
                Fill = A(hot ? (byte)0x55 : (byte)0x18, fill),
                Stroke = B(hot ? Gold : stroke),
                StrokeThickness = hot ? 1.6 : 0.9,
                Effect = hot ? new DropShadowEffect { BlurRadius = 12, ShadowDepth = 0, Color = fill, Opacity = .6 } : null
            };
            Canvas.SetLeft(b, x); Canvas.SetTop(b, y);
            c.Children.Add(b);
        }

        /// <summary>
        /// Returns point i of n evenly spaced on the circle, starting at startDeg and stepping
        /// clockwise on screen; the default -90 puts i = 0 at the top. With n = 4 and r = 100, i =
        /// 1 lands at (cx + 100, cy).
        /// </summary>
        public static Point OnCircle(double cx, double cy, double r, int i, int n, double startDeg = -90)
        {
            double a = (startDeg + 360.0 * i / n) * Math.PI / 180;
            return new Point(cx + r * Math.Cos(a), cy + r * Math.Sin(a));
        }
    }
}
