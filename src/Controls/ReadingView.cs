/*
 * Splits a reading's blocks into one portrait drawing and a stream of content panels, then places
 * them in a two-card grid inside a host panel or in a flat element list. Both paths treat
 * portrait-flagged visual blocks apart and send every other block through Build in original order.
 * Build gives each known block type its own panel shape and returns null for anything else, which
 * callers skip. Visual drawings always go through Safe, so a failing drawing becomes dim text
 * instead of an exception. Styles are looked up by key in application resources.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Astrograph.Core;

namespace Astrograph.Controls
{
    /// <summary>Превращает Core.Reading в панели WPF.</summary>
    public static class ReadingView
    {
        /// <summary>
        /// FindResource throws when the key is missing, so every style name used here must exist in
        /// the application's resources.
        /// </summary>
        private static Style S(string key) => (Style)Application.Current.FindResource(key);

        public static void Render(Panel host, Reading r)
        {
            // Render replaces the host's content, it never appends.
            host.Children.Clear();

            // портрет: отдаём портрет; если его нет — рисуем constellation из tiles
            FrameworkElement portrait = null;
            string portraitTitle = "Схема";
            // Once a portrait is set, later portrait-flagged blocks are passed over, and only the
            // chosen block's title replaces the default.
            foreach (var b in r.Blocks)
                if (b is VisualBlock vb && vb.Portrait && portrait == null)
                {
                    portrait = Safe(vb);
                    if (!string.IsNullOrEmpty(vb.Title)) portraitTitle = vb.Title;
                }
            // Without a portrait, the first tiles block that has tiles is drawn as a constellation
            // under the default title.
            if (portrait == null)
                foreach (var b in r.Blocks)
                    if (b is TilesBlock tb && tb.Tiles.Count > 0)
                    {
                        portrait = Portrait.Constellation(tb.Tiles);
                        break;
                    }

            var grid = new Grid();
            // The right column is a little wider, 1.20 to 1.05 star.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.05, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.20, GridUnitType.Star) });

            var left = new DockPanel();
            left.Children.Add(new TextBlock { Text = portraitTitle, Style = S("CardTitle"), Margin = new Thickness(0, 0, 0, 8) });
            DockPanel.SetDock(left.Children[0], Dock.Top);
            // As the DockPanel's last child, the Viewbox fills the space under the title and
            // scales the fixed-size canvas uniformly to fit.
            if (portrait != null)
                left.Children.Add(new Viewbox { Stretch = Stretch.Uniform, Child = portrait, Margin = new Thickness(4) });
            else
                left.Children.Add(new TextBlock { Text = "Нет схемы для этих данных.", Style = S("Dim") });

            grid.Children.Add(Vis.Card(left, new Thickness(18, 16, 18, 16), new Thickness(0, 0, 8, 8)));

            // правый столбец
            var stack = new StackPanel { Margin = new Thickness(0, 0, 6, 8) };
            foreach (var b in r.Blocks)
            {
                // Every portrait-flagged visual block is left out here, including any the left
                // card did not use.
                if (b is VisualBlock vb && vb.Portrait) continue;
                var el = Build(b);
                if (el != null) stack.Children.Add(el);
            }
            // Horizontal scrolling is disabled so content is measured to the card's width, while
            // long content scrolls vertically.
            var right = Vis.Card(new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = stack
            }, new Thickness(8, 10, 4, 10), new Thickness(4, 0, 0, 8));
            Grid.SetColumn(right, 1);
            grid.Children.Add(right);

            host.Children.Add(grid);
        }

        /// <summary>Та же вёрстка, но одной колонкой.</summary>
        public static List<FrameworkElement> Column(Reading r)
        {
            // Unlike Render, every portrait-flagged block is placed first, each capped at 560
            // high, and there is no constellation fallback when none exist.
            var list = new List<FrameworkElement>();
            foreach (var b in r.Blocks)
                if (b is VisualBlock vb && vb.Portrait)
                    list.Add(new Viewbox { Stretch = Stretch.Uniform, MaxHeight = 560, Child = Safe(vb), Margin = new Thickness(8) });
            foreach (var b in r.Blocks)
            {
                if (b is VisualBlock vb && vb.Portrait) continue;
                var el = Build(b);
                if (el != null) list.Add(el);
            }
            return list;
        }

        /// <summary>
        /// Replaces the host content with one card; warn picks the Rose title colour, otherwise
        /// Azure.
        /// </summary>
        public static void Message(Panel host, string title, string text, bool warn)
        {
            host.Children.Clear();
            host.Children.Add(Card(title, text, warn ? "Rose" : "Azure"));
        }

        /// <summary>
        /// Any exception from the block's own Build becomes a dim text carrying the exception
        /// message, so one bad drawing does not abort the whole layout.
        /// </summary>
        private static FrameworkElement Safe(VisualBlock vb)
        {
            try { return vb.Build(); }
            catch (System.Exception e) { return new TextBlock { Text = "Рисунок не построен: " + e.Message, Style = S("Dim") }; }
        }

        /// <summary>
        /// Unknown block types return null, which both callers skip. A VisualBlock reaching here
        /// has no portrait flag, since callers filter those out first.
        /// </summary>
        private static FrameworkElement Build(object o)
        {
            switch (o)
            {
                case TilesBlock tb:
                    var wp = new WrapPanel();
                    foreach (var t in tb.Tiles) wp.Children.Add(TileView(t));
                    return wp;

                case HeadBlock h:
                    var hp = new StackPanel { Margin = new Thickness(8, 14, 8, 4) };
                    hp.Children.Add(new TextBlock { Text = h.Text, Style = S("H1"), FontSize = 20 });
                    if (!string.IsNullOrEmpty(h.Sub)) hp.Children.Add(new TextBlock { Text = h.Sub, Style = S("Dim"), Margin = new Thickness(0, 2, 0, 0) });
                    return hp;

                case CardBlock cb:
                    // Tone maps to a resource key as Portrait.ToneColor maps colours: Azure, Rose,
                    // anything else Gold.
                    return Card(cb.Title, cb.Text, cb.Tone == Tone.Azure ? "Azure" : cb.Tone == Tone.Rose ? "Rose" : "Gold");

                case CalcBlock cal:
                    var col = new StackPanel();
                    if (!string.IsNullOrEmpty(cal.Title)) col.Children.Add(new TextBlock
                    {
                        Text = cal.Title, Style = S("CardTitle"),
                        Foreground = Vis.Res("Azure")
                    });
                    // Расчёт широкий — прокручивается по горизонтали, без переноса строк.
                    var calSv = new ScrollViewer
                    {
                        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                        VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                        Content = new TextBlock
                        {
                            Text = cal.Text, Style = S("Mono"),
                            TextWrapping = System.Windows.TextWrapping.NoWrap
                        }
                    };
                    Vis.PassWheel(calSv);
                    col.Children.Add(calSv);
                    var bc = new Border { Style = S("Tile"), Child = col, Margin = new Thickness(4) };
                    return bc;

                case NoteBlock nb:
                    return new TextBlock { Text = nb.Text, Style = S("Dim"), FontSize = 12.5, Margin = new Thickness(10, 4, 10, 6) };

                case VisualBlock vb:
                    var vp = new StackPanel();
                    if (!string.IsNullOrEmpty(vb.Title)) vp.Children.Add(new TextBlock { Text = vb.Title, Style = S("CardTitle") });
                    // Inline drawings are left-aligned and capped at 440 high, below the 560 cap
                    // that Column gives portraits.
                    vp.Children.Add(new Viewbox { Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left, MaxHeight = 440, Child = Safe(vb) });
                    return new Border { Style = S("Tile"), Child = vp, Margin = new Thickness(4) };
            }
            return null;
        }

        /// <summary>
        /// Each tile becomes a bordered card 120 to 200 wide with its label above a large value and
        /// an optional note below; the WrapPanel in Build flows these cards into rows.
        /// </summary>
        private static FrameworkElement TileView(Tile t)
        {
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = t.Label, Style = S("Dim") });
            sp.Children.Add(new TextBlock { Text = t.Value, Style = S("TileValue"), FontSize = 26, Margin = new Thickness(0, 2, 0, 0) });
            if (!string.IsNullOrEmpty(t.Note)) sp.Children.Add(new TextBlock { Text = t.Note, Style = S("Dim"), FontSize = 11.5 });
            return new Border { Style = S("Tile"), MinWidth = 120, MaxWidth = 200, Padding = new Thickness(12, 8, 12, 8), Child = sp };
        }

        /// <summary>
        /// The title is optional and tinted from the resource named by tone; the body text is
        /// always added, even when empty.
        /// </summary>
        private static FrameworkElement Card(string title, string text, string tone)
        {
            var sp = new StackPanel();
            if (!string.IsNullOrEmpty(title))
                sp.Children.Add(new TextBlock { Text = title, Style = S("CardTitle"), Foreground = Vis.Res(tone) });
            sp.Children.Add(new TextBlock { Text = text, Style = S("Body") });
            return new Border { Style = S("Tile"), Child = sp, Margin = new Thickness(4) };
        }
    }
}
