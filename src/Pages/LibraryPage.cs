/*
 * Shows a book reader with a list of 29 books on the left and the selected book's text on the
 * right. The constructor fills the list from Book.Get and wires selection to Show, which builds a
 * fresh FlowDocument from the book's blocks and swaps it into the viewer. Table blocks go through
 * TableOf. Open lets callers jump to a book by number, since list index and book number differ by
 * one.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Astrograph.Core;
using Astrograph.Controls;

namespace Astrograph.Pages
{
    /// <summary>Страница «Трактат» — текст книг, свёрстанный для чтения.</summary>
    public sealed class LibraryPage : UserControl
    {
        /// <summary>
        /// Each item's Tag holds its book number (1–29), and Show reads it back, so list order does
        /// not have to track anything else.
        /// </summary>
        private readonly ListBox _list = new ListBox();
        private readonly FlowDocumentScrollViewer _viewer =
            new FlowDocumentScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, IsToolBarVisible = false };

        public LibraryPage()
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(270) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());

            // Book numbers run 1 to 29 in list order, so list index = book number − 1, which Open
            // relies on.
            for (int no = 1; no <= 29; no++)
            {
                var b = Book.Get(no);
                var item = new StackPanel();
                item.Children.Add(new TextBlock
                {
                    Text = Roman(no) + ". " + b.Title,
                    FontFamily = new FontFamily("Segoe UI Semibold, Segoe UI Symbol"),
                    TextWrapping = TextWrapping.Wrap
                });
                // The subtitle line is capped at 30 px with word ellipsis so a long subtitle
                // cannot stretch its list item.
                item.Children.Add(new TextBlock
                {
                    Text = b.Subtitle,
                    Style = (Style)FindResource("Dim"),
                    FontSize = 11,
                    MaxHeight = 30,
                    TextTrimming = TextTrimming.WordEllipsis
                });
                _list.Items.Add(new ListBoxItem { Content = item, Tag = no });
            }
            // Wired before SelectedIndex is set below, so the initial selection of index 0 already
            // triggers Show(1) and the viewer is never empty after construction.
            _list.SelectionChanged += (s, e) => { if (_list.SelectedItem is ListBoxItem li) Show((int)li.Tag); };
            grid.Children.Add(Vis.Card(_list, new Thickness(8), new Thickness(8)));

            var right = Vis.Card(_viewer, new Thickness(8, 8, 4, 8), new Thickness(8));
            Grid.SetColumn(right, 1);
            grid.Children.Add(right);

            Content = grid;
            // Setting the index here, after the handler is attached and the grid is in place,
            // renders the first book immediately.
            _list.SelectedIndex = 0;
        }

        /// <summary>
        /// Sets the selected index to no − 1, and the SelectionChanged handler then calls Show(no);
        /// for example Open(7) selects index 6 and renders book 7.
        /// </summary>
        public void Open(int no) { _list.SelectedIndex = no - 1; }

        /// <summary>
        /// Greedy conversion that repeatedly subtracts the largest listed value; 29 gives X, X,
        /// then IX for "XXIX", and 14 gives X then IV for "XIV".
        /// </summary>
        private static string Roman(int n)
        {
            var v = new[] { 40, 10, 9, 5, 4, 1 };
            var s = new[] { "XL", "X", "IX", "V", "IV", "I" };
            string r = "";
            for (int i = 0; i < v.Length; i++) { while (n >= v[i]) { r += s[i]; n -= v[i]; } }
            return r;
        }

        /// <summary>
        /// Rebuilds the whole document on every call rather than updating the old one; the title,
        /// optional subtitle and a gold star divider come first, then one block per book block in
        /// order.
        /// </summary>
        private void Show(int no)
        {
            var bk = Book.Get(no);
            var ink = Vis.Res("Ink"); var dim = Vis.Res("InkDim"); var gold = Vis.Res("Gold"); var cyan = Vis.Res("Azure");
            var fd = new FlowDocument
            {
                FontFamily = new FontFamily("Cambria, Segoe UI Symbol"),
                FontSize = 15.5,
                Foreground = ink,
                PagePadding = new Thickness(28, 16, 28, 40),
                ColumnWidth = 10000,
                TextAlignment = TextAlignment.Left,
                LineHeight = 23
            };
            // титул
            var t = new Paragraph(new Run(bk.Title)) { FontSize = 30, Foreground = gold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 6, 0, 2) };
            fd.Blocks.Add(t);
            // The subtitle paragraph is added only when Subtitle is non-null.
            if (bk.Subtitle != null)
                fd.Blocks.Add(new Paragraph(new Run(bk.Subtitle)) { FontStyle = FontStyles.Italic, Foreground = dim, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 10) });
            fd.Blocks.Add(new Paragraph(new Run("✦   ✦   ✦")) { Foreground = gold, TextAlignment = TextAlignment.Center });

            foreach (var b in bk.Blocks)
            {
                // Lead and Para share one justified style. Item adds a bullet prefix and Def a
                // left indent. Any kind without a case adds nothing to the document.
                switch (b.Kind)
                {
                    case BlockKind.H2:
                        fd.Blocks.Add(new Paragraph(new Run(b.Text)) { FontSize = 22, Foreground = gold, Margin = new Thickness(0, 26, 0, 8) });
                        break;
                    case BlockKind.H3:
                        fd.Blocks.Add(new Paragraph(new Run(b.Text)) { FontSize = 17, FontWeight = FontWeights.SemiBold, Foreground = cyan, Margin = new Thickness(0, 16, 0, 6) });
                        break;
                    case BlockKind.Lead:
                    case BlockKind.Para:
                        fd.Blocks.Add(new Paragraph(new Run(b.Text)) { Margin = new Thickness(0, 0, 0, 10), TextAlignment = TextAlignment.Justify });
                        break;
                    case BlockKind.Box:
                        // The Box background is white at alpha 24 out of 255, a faint overlay on
                        // whatever sits behind it.
                        fd.Blocks.Add(new Paragraph(new Run(b.Text)) { Background = new SolidColorBrush(Color.FromArgb(24, 255, 255, 255)), BorderBrush = new SolidColorBrush(Color.FromArgb(64, 242, 201, 107)), BorderThickness = new Thickness(1), Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 6, 0, 12) });
                        break;
                    case BlockKind.Calc:
                        // Calc blocks switch to a monospaced font with a smaller size and line
                        // height, so aligned columns of figures stay lined up.
                        fd.Blocks.Add(new Paragraph(new Run(b.Text)) { FontFamily = new FontFamily("Consolas, Segoe UI Symbol"), FontSize = 13, LineHeight = 18, Background = new SolidColorBrush(Color.FromArgb(34, 0, 0, 0)), BorderBrush = new SolidColorBrush(Color.FromArgb(51, 255, 255, 255)), BorderThickness = new Thickness(1), Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 4, 0, 12) });
                        break;
                    case BlockKind.Caption:
                        fd.Blocks.Add(new Paragraph(new Run(b.Text)) { FontStyle = FontStyles.Italic, FontSize = 13.5, Foreground = dim, TextAlignment = TextAlignment.Center, Margin = new Thickness(30, 4, 30, 14) });
                        break;
                    case BlockKind.Item:
                        fd.Blocks.Add(new Paragraph(new Run("•  " + b.Text)) { Margin = new Thickness(18, 0, 0, 6) });
                        break;
                    case BlockKind.Term:
                        fd.Blocks.Add(new Paragraph(new Run(b.Text)) { FontWeight = FontWeights.SemiBold, Foreground = gold, Margin = new Thickness(0, 10, 0, 2) });
                        break;
                    case BlockKind.Def:
                        fd.Blocks.Add(new Paragraph(new Run(b.Text)) { Margin = new Thickness(18, 0, 0, 6), TextAlignment = TextAlignment.Justify });
                        break;
                    case BlockKind.Table:
                        fd.Blocks.Add(TableOf(b, gold));
                        break;
                }
            }
            // Assigning a new document replaces the previous book's content.
            _viewer.Document = fd;
        }

        /// <summary>
        /// The column count is the widest row measured in spans, not in cells. Rows [header span 2]
        /// and [a, b] both give 2, so the table gets 2 columns, and rows shorter than that leave
        /// their trailing columns empty.
        /// </summary>
        private static Table TableOf(BookBlock bl, Brush gold)
        {
            var t = new Table { CellSpacing = 0, Margin = new Thickness(0, 6, 0, 14), FontSize = 14 };
            int cols = 0;
            foreach (var row in bl.Rows) { int c = 0; foreach (var cell in row) c += cell.Span; if (c > cols) cols = c; }
            for (int i = 0; i < cols; i++) t.Columns.Add(new TableColumn());
            // Only two-column tables get fixed proportions, with the first column taking 1/4 of
            // the width and the second 3/4; other counts keep default widths.
            if (cols == 2) { t.Columns[0].Width = new GridLength(1, GridUnitType.Star); t.Columns[1].Width = new GridLength(3, GridUnitType.Star); }
            var grp = new TableRowGroup();
            var line = new SolidColorBrush(Color.FromArgb(48, 255, 255, 255));
            foreach (var rowData in bl.Rows)
            {
                var row = new TableRow();
                foreach (var cd in rowData)
                {
                    var p = new Paragraph(new Run(cd.Text)) { Margin = new Thickness(0) };
                    // A header cell is drawn semibold in the gold brush passed in and also gets a
                    // faint white background below; other cells have no background.
                    if (cd.Header) { p.FontWeight = FontWeights.SemiBold; p.Foreground = gold; }
                    row.Cells.Add(new System.Windows.Documents.TableCell(p) { ColumnSpan = cd.Span, Padding = new Thickness(8, 5, 8, 5), BorderBrush = line, BorderThickness = new Thickness(0.5), Background = cd.Header ? new SolidColorBrush(Color.FromArgb(22, 255, 255, 255)) : null });
                }
                grp.Rows.Add(row);
            }
            t.RowGroups.Add(grp);
            return t;
        }
    }
}
