/*
 * Static helpers that build WPF elements for the app's screens: a brush lookup, a shaded card
 * wrapper, wrapped text, a fixed-size cell grid, an auto-sized table, and wheel forwarding for
 * nested scroll viewers. Brushes and styles are fetched from application resources by key on every
 * call, so keys such as "Ink", "InkDim", "Gold", "CardShade" and "CardBody" must be defined there.
 * Each call returns new elements and keeps no state.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Astrograph.Core;

namespace Astrograph.Controls
{
    public static class Vis
    {
        /// <summary>
        /// Needs a running Application; FindResource throws when the key is missing, and the cast
        /// throws if the resource is not a Brush.
        /// </summary>
        public static Brush Res(string key) { return (Brush)Application.Current.FindResource(key); }

        /// <summary>
        /// The shade and body borders share the grid's single cell, so they overlap, and the shade
        /// is added first so it is drawn underneath. Padding goes to the body and margin to the
        /// outer grid.
        /// </summary>
        public static Grid Card(UIElement child, Thickness padding, Thickness margin)
        {
            var g = new Grid { Margin = margin };
            g.Children.Add(new Border { Style = (Style)Application.Current.FindResource("CardShade") });
            g.Children.Add(new Border { Style = (Style)Application.Current.FindResource("CardBody"), Padding = padding, Child = child });
            return g;
        }

        /// <summary>
        /// Колесо мыши над прокруткой не прокручивает её, а передаётся её родителю.
        /// </summary>
        public static void PassWheel(ScrollViewer sv)
        {
            // Marking the preview event handled stops this viewer from scrolling. A new MouseWheel
            // event with the same delta is then raised on the parent, so an outer scroller moves
            // instead. When Parent is not a UIElement, the wheel input is swallowed.
            sv.PreviewMouseWheel += delegate (object s, System.Windows.Input.MouseWheelEventArgs e)
            {
                e.Handled = true;
                var up = sv.Parent as UIElement;
                if (up != null)
                    up.RaiseEvent(new System.Windows.Input.MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = UIElement.MouseWheelEvent, Source = sv });
            };
        }

        /// <summary>
        /// Null text becomes empty. Bold switches to the Semibold family rather than setting
        /// FontWeight, and Segoe UI Symbol is listed as a fallback for glyphs the main face lacks.
        /// </summary>
        public static TextBlock Text(string s, double size = 13, string brush = "Ink", bool bold = false)
        {
            return new TextBlock { Text = s ?? "", FontSize = size, Foreground = Res(brush), FontFamily = new FontFamily(bold ? "Segoe UI Semibold, Segoe UI Symbol" : "Segoe UI, Segoe UI Symbol"), TextWrapping = TextWrapping.Wrap };
        }

        /// <summary>Решётка: rows × cols ячеек; пустая помечается «—».</summary>
        public static FrameworkElement Grid(int rows, int cols, string[] values, string[] captions = null, bool[] hot = null, double cell = 118)
        {
            var g = new Grid { HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            // Rows are 0.8 of the cell width, so with the default 118 each cell is 118 by 94.4.
            for (int r = 0; r < rows; r++) g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(cell * 0.8) });
            for (int c = 0; c < cols; c++) g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(cell) });
            // Stops at the smaller of rows × cols and values.Length. Extra values are dropped, and
            // cells past the end of values stay blank without a dash.
            for (int i = 0; i < rows * cols && i < values.Length; i++)
            {
                bool empty = string.IsNullOrEmpty(values[i]);
                // hot and captions may be null or shorter than values; an index past their end
                // counts as not hot and uncaptioned.
                bool h = hot != null && i < hot.Length && hot[i];
                var sp = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
                // Font size depends on content: the dash is 18, a value longer than 5 characters
                // is 17, and anything else is 24. For example, "12°" gets 24 and "Scorpio" gets
                // 17.
                sp.Children.Add(new TextBlock { Text = empty ? "—" : values[i], FontSize = empty ? 18 : (values[i].Length > 5 ? 17 : 24), FontFamily = new FontFamily("Segoe UI Light, Segoe UI Symbol"), Foreground = Res(empty ? "InkDim" : "Gold"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap });
                if (captions != null && i < captions.Length && !string.IsNullOrEmpty(captions[i]))
                    sp.Children.Add(new TextBlock { Text = captions[i], FontSize = 11, Foreground = Res("InkDim"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 2, 4, 0) });
                var cellBx = new Border
                {
                    Margin = new Thickness(3),
                    CornerRadius = new CornerRadius(12),
                    Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb((byte)(h ? 48 : 20), 255, 255, 255)),
                    BorderBrush = h ? Res("Gold") : new SolidColorBrush(System.Windows.Media.Color.FromArgb(51, 255, 255, 255)),
                    BorderThickness = new Thickness(h ? 1.5 : 1),
                    Child = sp
                };
                // Fills row by row: with cols 3, index 7 lands in row 2, column 1.
                System.Windows.Controls.Grid.SetRow(cellBx, i / cols);
                System.Windows.Controls.Grid.SetColumn(cellBx, i % cols);
                g.Children.Add(cellBx);
            }
            return g;
        }

        /// <summary>Таблица значений: заголовки и строки, выровненные по широчайшему содержимому.</summary>
        public static FrameworkElement Table(string[] headers, IList<string[]> rows)
        {
            var g = new Grid { HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            int cols = headers.Length;
            // Auto columns take the width of their widest cell, but MaxWidth 420 on the text caps
            // that and wraps longer text.
            for (int c = 0; c < cols; c++) g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            int n = rows.Count + 1;
            for (int r = 0; r < n; r++) g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int r = 0; r < n; r++)
            {
                string[] cells = r == 0 ? headers : rows[r - 1];
                // headers.Length fixes the column count, so extra cells in a row are dropped and
                // short rows leave later columns empty; row 0 is the headers, so data row k is
                // rows[k - 1].
                for (int c = 0; c < cols && c < cells.Length; c++)
                {
                    var tb = new TextBlock
                    {
                        Text = cells[c] ?? "",
                        FontSize = 13,
                        Foreground = Res(r == 0 ? "Gold" : "Ink"),
                        FontFamily = new FontFamily(r == 0 ? "Segoe UI Semibold, Segoe UI Symbol" : "Segoe UI, Segoe UI Symbol"),
                        TextWrapping = TextWrapping.Wrap,
                        MaxWidth = 420
                    };
                    // Header cells get a faint white fill, and every cell has a 1 px bottom rule,
                    // which together form the row separators.
                    var b = new Border
                    {
                        Padding = new Thickness(10, 6, 14, 6),
                        BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(34, 255, 255, 255)),
                        BorderThickness = new Thickness(0, 0, 0, 1),
                        Background = (r == 0) ? (Brush)new SolidColorBrush(System.Windows.Media.Color.FromArgb(20, 255, 255, 255)) : System.Windows.Media.Brushes.Transparent,
                        Child = tb
                    };
                    System.Windows.Controls.Grid.SetRow(b, r); System.Windows.Controls.Grid.SetColumn(b, c);
                    g.Children.Add(b);
                }
            }
            return g;
        }
    }
}
