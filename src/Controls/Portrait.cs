/*
 * Draws number diagrams as fixed-coordinate WPF canvases in three layouts. The first is a radial
 * one with the first tile in the centre and the rest on a ring. The second is a grid of values,
 * and the third has one centre tile linked by arrows to a vertical stack of others. Each layout
 * sizes its Canvas, lays a soft halo first, then adds arrows and orbs; later children paint over
 * earlier ones. Orb and Arrow are the shared primitives and are public for other drawings. Colours
 * come from Schemes at each access, so a theme change affects the next canvas built, not ones
 * already made.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Astrograph.Core;

namespace Astrograph.Controls
{
    public static class Portrait
    {
        public static Color Gold  => Schemes.Gold;
        public static Color Azure => Schemes.Azure;
        public static Color Rose  => Schemes.Rose;
        public static Color Ink   => Schemes.Ink;

        /// <summary>
        /// Rose and Azure map to their own colours; every other Tone value falls back to Gold.
        /// </summary>
        public static Color ToneColor(Tone t) => t == Tone.Rose ? Rose : t == Tone.Azure ? Azure : Gold;

        public static FrameworkElement Constellation(IList<Tile> tiles)
        {
            // Null or empty input still returns an element, a blank 200 by 200 canvas, so callers
            // can place the result without a null check.
            if (tiles == null || tiles.Count == 0) return new Canvas { Width = 200, Height = 200 };

            var c = new Canvas { Width = 520, Height = 520 };
            Halo(c, 260, 248, 210, Gold);

            int n = tiles.Count;
            if (n == 1)
            {
                // A lone tile sits in the centre with a slightly larger radius and no arrows.
                Orb(c, 260, 248, 48, tiles[0].Value, tiles[0].Label, tiles[0].Note, Gold);
                return c;
            }
            Orb(c, 260, 248, 46, tiles[0].Value, tiles[0].Label, tiles[0].Note, Gold);
            int k = n - 1;
            // The ring widens from 168 to 186 once there are more than four satellites.
            double r = k <= 4 ? 168 : 186;
            for (int i = 1; i < n; i++)
            {
                // Angles start at the top and step clockwise on screen, since canvas y grows
                // downward. With four satellites, i = 1..4 land at (260, 80), (428, 248), (260,
                // 416) and (92, 248).
                double ang = -Math.PI / 2 + 2 * Math.PI * (i - 1) / k;
                double x = 260 + r * Math.Cos(ang), y = 248 + r * Math.Sin(ang);
                // Tones cycle by index: i = 1 Azure, 2 Rose, 3 Gold, 4 Azure again.
                var tone = i % 3 == 1 ? Azure : i % 3 == 2 ? Rose : Gold;
                // Adding the arrow before its orb keeps the orb above it in z-order.
                Arrow(c, new Point(x, y), new Point(260, 248), tone);
                Orb(c, x, y, 34, tiles[i].Value, tiles[i].Label, tiles[i].Note, tone);
            }
            return c;
        }

        public static FrameworkElement Cells(int rows, int cols, string[] values, string[] captions, bool[] hot = null)
        {
            // Each cell is 118 units square with a 28-unit margin on every side; the height
            // carries 8 extra units below the last row.
            double cell = 118, off = 28;
            var c = new Canvas { Width = cols * cell + off * 2, Height = rows * cell + off * 2 + 8 };
            Halo(c, c.Width / 2, c.Height / 2, Math.Max(c.Width, c.Height) * .42, Azure);
            // Drawing stops at whichever is smaller, the grid size or the number of values, so a
            // short array leaves trailing cells undrawn and extra values are ignored.
            for (int i = 0; i < rows * cols && i < values.Length; i++)
            {
                // Cells fill row by row. With cols = 3, index 4 gives row 1, column 1 and centre
                // (205, 205).
                int rr = i / cols, cc = i % cols;
                double cx = off + cc * cell + cell / 2, cy = off + rr * cell + cell / 2;
                bool empty = string.IsNullOrEmpty(values[i]);
                bool h = hot != null && i < hot.Length && hot[i];
                // A null or empty value draws a small grey orb showing a dash; a hot flag, when
                // present at that index, enlarges the orb to 40 and turns it Gold.
                var tone = empty ? Color.FromRgb(0x6a, 0x6c, 0x8a) : h ? Gold : Azure;
                // No note is passed, so grid orbs never get a tooltip.
                Orb(c, cx, cy, empty ? 22 : h ? 40 : 32, empty ? "—" : values[i],
                    captions != null && i < captions.Length ? captions[i] : null, null, tone);
            }
            return c;
        }

        public static FrameworkElement Columns(Tile center, IList<Tile> orbit)
        {
            // At least one row slot is reserved, so a null or empty orbit still gives a canvas
            // tall enough for the centre orb.
            int k = Math.Max(1, orbit == null ? 1 : orbit.Count);
            double w = 356, h = 56 + k * 92 + 28;
            var c = new Canvas { Width = w, Height = h };
            Text(c, 103, 8, "Центр", 13, Color.FromArgb(0xb0, 0x8f, 0xb8, 0xff));
            Text(c, 253, 8, "Числа", 13, Color.FromArgb(0xb0, 0xf2, 0xc9, 0x6b));
            // The centre orb sits at the vertical middle of the k stacked 92-unit slots. With k =
            // 3 the canvas is 360 tall, cy is 194, and the orbit rows sit at 102, 194 and 286.
            double cy = 56 + k * 92 / 2.0;
            Orb(c, 103, cy, 44, center.Value, center.Label, center.Note, Gold);
            if (orbit != null)
                for (int i = 0; i < orbit.Count; i++)
                {
                    // Each orbit orb is centred in its own 92-unit slot below the 56-unit header
                    // band.
                    double y = 56 + i * 92 + 46;
                    // The arrow runs between the orb centres, x 253 to 103. Arrow trims 36 units
                    // from the start and 50 from the end, and the result clears both orbs.
                    Arrow(c, new Point(253, y), new Point(103, cy), Azure);
                    Orb(c, 253, y, 30, orbit[i].Value, orbit[i].Label, orbit[i].Note, i % 2 == 0 ? Azure : Rose);
                }
            return c;
        }

        /// <summary>
        /// Adds a non-interactive radial glow of radius r, fading from a faint tone at the centre
        /// to fully transparent at the rim; Canvas places by top-left corner, hence the r offsets.
        /// </summary>
        private static void Halo(Canvas canvas, double cx, double cy, double r, Color tone)
        {
            var halo = new Ellipse
            {
                Width = r * 2, Height = r * 2, IsHitTestVisible = false,
                Fill = new RadialGradientBrush { GradientStops = {
                    new GradientStop(Color.FromArgb(40, tone.R, tone.G, tone.B), 0),
                    new GradientStop(Color.FromArgb(0,  tone.R, tone.G, tone.B), 1)
                } }
            };
            Canvas.SetLeft(halo, cx - r); Canvas.SetTop(halo, cy - r);
            canvas.Children.Add(halo);
        }

        private static void Text(Canvas canvas, double cx, double top, string s, double size, Color c)
        {
            var t = new TextBlock { Text = s, FontSize = size, Foreground = new SolidColorBrush(c), IsHitTestVisible = false };
            // Measuring with unbounded space yields the natural width, used to centre the text on
            // cx while top stays fixed.
            t.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(t, cx - t.DesiredSize.Width / 2); Canvas.SetTop(t, top);
            canvas.Children.Add(t);
        }

        /// <summary>
        /// Draws a glowing disk with its value centred inside, an optional label just below and an
        /// optional tooltip. Text is hit-test invisible, so hovering over the value still reaches
        /// the disk and its tooltip.
        /// </summary>
        public static void Orb(Canvas canvas, double cx, double cy, double r, string value, string label, string note, Color tone)
        {
            var disk = new Ellipse
            {
                Width = r * 2, Height = r * 2,
                Stroke = new SolidColorBrush(Color.FromArgb(0xa0, tone.R, tone.G, tone.B)),
                StrokeThickness = 1.3,
                Fill = new RadialGradientBrush
                {
                    GradientOrigin = new Point(.35, .28),
                    GradientStops = {
                        new GradientStop(Color.FromArgb(0x55, 0xff, 0xff, 0xff), 0),
                        new GradientStop(Color.FromArgb(0x28, tone.R, tone.G, tone.B), .55),
                        new GradientStop(Color.FromArgb(0x12, 0x04, 0x06, 0x1c), 1)
                    }
                },
                Effect = new DropShadowEffect { BlurRadius = 20, ShadowDepth = 0, Color = tone, Opacity = .7 }
            };
            Canvas.SetLeft(disk, cx - r); Canvas.SetTop(disk, cy - r);
            canvas.Children.Add(disk);

            var v = new TextBlock
            {
                Text = value ?? "",
                FontFamily = new FontFamily("Segoe UI Light, Segoe UI Symbol"),
                FontSize = value != null && value.Length > 4 ? r * .55 : r * .85,
                Foreground = new SolidColorBrush(tone),
                IsHitTestVisible = false
            };
            v.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // When a label follows, the value is lifted 2 units.
            Canvas.SetLeft(v, cx - v.DesiredSize.Width / 2); Canvas.SetTop(v, cy - v.DesiredSize.Height / 2 - (string.IsNullOrEmpty(label) ? 0 : 2));
            canvas.Children.Add(v);

            if (!string.IsNullOrEmpty(label))
            {
                var l = new TextBlock { Text = label, FontSize = 12, Foreground = new SolidColorBrush(Color.FromArgb(0xc8, Ink.R, Ink.G, Ink.B)), IsHitTestVisible = false };
                l.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Canvas.SetLeft(l, cx - l.DesiredSize.Width / 2); Canvas.SetTop(l, cy + r + 2);
                canvas.Children.Add(l);
            }

            // The tooltip appears only when a note is given and attaches to the disk alone, headed
            // by label and value.
            if (!string.IsNullOrEmpty(note))
            {
                var tt = new StackPanel();
                tt.Children.Add(new TextBlock { Text = label + "  " + value, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(tone) });
                tt.Children.Add(new TextBlock { Text = note, Margin = new Thickness(0, 3, 0, 0) });
                disk.ToolTip = tt;
            }
        }

        public static void Arrow(Canvas canvas, Point from, Point to, Color tone)
        {
            var v = to - from; double len = v.Length;
            // Points closer than 8 units draw nothing; otherwise v becomes a unit direction.
            if (len < 8) return;
            v /= len;
            Point a = from + v * 36, b = to - v * 50;
            var perp = new Vector(-v.Y, v.X);
            // perp is v turned a quarter turn; the head is a triangle with its tip at the trimmed
            // end and base corners 9 back, 4.5 either side.
            Point tip = b, l = b - v * 9 + perp * 4.5, r = b - v * 9 - perp * 4.5;
            var g = new PathGeometry();
            var line = new PathFigure { StartPoint = a, IsFilled = false };
            // The shaft stops 6 units before the tip, inside the head, so its stroke does not show
            // past the point.
            line.Segments.Add(new LineSegment(b - v * 6, true));
            g.Figures.Add(line);
            var head = new PathFigure { StartPoint = tip, IsClosed = true, IsFilled = true };
            head.Segments.Add(new LineSegment(l, true));
            head.Segments.Add(new LineSegment(r, true));
            g.Figures.Add(head);
            Brush br = new SolidColorBrush(Color.FromArgb(0xb0, tone.R, tone.G, tone.B));
            canvas.Children.Add(new Path { Data = g, Stroke = br, Fill = br, StrokeThickness = 1.5 });
        }
    }
}
