/*
 * Shows one person's data once, with a birth chart and a tile for every registered system, all fed
 * from the same Profile. Editing a field writes to the profile at once and restarts a 450 ms
 * debounce timer. The button, the Enter key, Shown and the timer all end in Recompute. Recompute
 * redraws the chart and rebuilds the tile groups, then queues each system's computation as a
 * separate background dispatcher callback, which is dropped if a newer Recompute has started.
 * Resizing the tile column resets the column count of every group grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Astrograph.Controls;
using Astrograph.Core;
using Astrograph.Systems;

namespace Astrograph.Pages
{
    /// <summary>
    /// Сводка: данные человека сверху — ОДНИ на все плашки. Слева карта рождения,
    /// справа все 29 систем сразу, плитками по узловым главам трактата.
    /// Любая плашка раскрывается в свою страницу одним щелчком.
    /// </summary>
    public sealed class SummaryPage : UserControl
    {
        /// <summary>
        /// The ten fields shown in the input row. The Sample button resets these same fields and
        /// Shown copies them into the controls.
        /// </summary>
        static readonly Field[] Inputs =
        {
            Field.Name, Field.Mother, Field.Sex, Field.Date, Field.Time,
            Field.Place, Field.Lat, Field.Lon, Field.Zone, Field.Target,
        };

        readonly Profile _p;
        readonly MainWindow _w;
        /// <summary>
        /// Keyed by field key and filled by FieldView while the constructor builds the inputs.
        /// Shown expects a control for every entry in Inputs.
        /// </summary>
        readonly Dictionary<string, Control> _inputs = new Dictionary<string, Control>();
        /// <summary>
        /// Restarted on each edit, so a recompute runs only after 450 ms without changes.
        /// </summary>
        readonly DispatcherTimer _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
        readonly Grid _chartHost = new Grid();
        readonly StackPanel _cards = new StackPanel { Margin = new Thickness(0, 0, 6, 8) };
        /// <summary>
        /// One grid per group heading, kept so that a resize can update all of them.
        /// </summary>
        readonly List<System.Windows.Controls.Primitives.UniformGrid> _grids = new List<System.Windows.Controls.Primitives.UniformGrid>();
        /// <summary>
        /// Incremented by each Recompute. Queued tile callbacks compare their captured value with
        /// it to detect that they are stale.
        /// </summary>
        int _generation;
        /// <summary>
        /// True while Shown writes values into the controls, so their change handlers do not write
        /// back to the profile or restart the timer.
        /// </summary>
        bool _loading;
        /// <summary>
        /// Starting column count. SizeChanged updates it, and grids created by later recomputes use
        /// it.
        /// </summary>
        int _columns = 3;

        public SummaryPage(Profile p, MainWindow w)
        {
            _p = p;
            _w = w;
            // Fields of every system are registered before the page's own inputs.
            foreach (NumSystem s in Registry.All)
            {
                foreach (Field f in s.Fields) p.Register(f);
            }
            foreach (Field f in Inputs) p.Register(f);
            // Stopping the timer first makes each pause in typing produce a single Recompute.
            _debounce.Tick += (s, e) => { _debounce.Stop(); Recompute(); };
            Grid root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.Children.Add(BuildInputs());
            Grid body = new Grid();
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.35, GridUnitType.Star) });
            DockPanel chartPanel = new DockPanel();
            TextBlock chartCap = new TextBlock
            {
                Text = "Карта рождения",
                Style = (Style)FindResource("CardTitle"),
                Margin = new Thickness(0, 0, 0, 8),
            };
            DockPanel.SetDock(chartCap, Dock.Top);
            chartPanel.Children.Add(chartCap);
            chartPanel.Children.Add(_chartHost);
            body.Children.Add(Vis.Card(chartPanel, new Thickness(18, 16, 18, 16), new Thickness(0, 0, 8, 8)));
            ScrollViewer scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = _cards,
            };
            scroll.SizeChanged += delegate (object s, SizeChangedEventArgs e)
            {
                // Usable width is the width minus 24, divided into 270-pixel columns, with at
                // least one. For example, 850 gives 826 / 270 = 3 columns and 500 gives 1.
                int c = Math.Max(1, (int)((e.NewSize.Width - 24) / 270));
                // When the count is unchanged, the grids are not touched.
                if (c == _columns) return;
                _columns = c;
                foreach (var g in _grids) g.Columns = c;
            };
            Grid cardsCard = Vis.Card(scroll, new Thickness(8, 10, 4, 10), new Thickness(4, 0, 0, 8));
            Grid.SetColumn(cardsCard, 1);
            body.Children.Add(cardsCard);
            Grid.SetRow(body, 1);
            root.Children.Add(body);
            Content = root;
        }

        /// <summary>Ввод данных: одна строка полей + кнопка расчёта и пример.</summary>
        FrameworkElement BuildInputs()
        {
            DockPanel row = new DockPanel();
            StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(actions, Dock.Right);
            Button go = new Button { Content = "Рассчитать всё", Style = (Style)FindResource("AccentButton") };
            // Stopping a pending debounce avoids a second recompute right after this one.
            go.Click += delegate { _debounce.Stop(); Recompute(); };
            Button sample = new Button { Content = "Пример", ToolTip = "Данные Николы Теслы, как в трактатах" };
            sample.Click += delegate
            {
                // Resets the input fields in the profile, then Shown pushes the values into the
                // controls and recomputes once.
                _p.Reset(Inputs);
                Shown();
                _w.ShowToast("Данные примера восстановлены");
            };
            actions.Children.Add(go);
            actions.Children.Add(sample);
            row.Children.Add(actions);
            StackPanel left = new StackPanel();
            left.Children.Add(new TextBlock
            {
                Text = "Один человек — двадцать девять систем. Данные общие со всеми страницами; щёлкните по плашке, "
                    + "чтобы открыть систему целиком.",
                Style = (Style)FindResource("Dim"),
                FontSize = 12.5,
                Margin = new Thickness(0, 0, 12, 8),
            });
            WrapPanel wrap = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
            foreach (Field f in Inputs) wrap.Children.Add(FieldView(f));
            left.Children.Add(wrap);
            row.Children.Add(left);
            return Vis.Card(row, new Thickness(16, 12, 16, 12), new Thickness(8, 4, 8, 8));
        }

        FrameworkElement FieldView(Field f)
        {
            StackPanel sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 16, 2), VerticalAlignment = VerticalAlignment.Center };
            sp.Children.Add(new TextBlock { Text = f.Label, Style = (Style)FindResource("Dim"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
            Control c;
            if (f.Kind == FieldKind.Choice)
            {
                // Choice boxes are capped: a field wider than 200 gets a box 160 wide.
                ComboBox cb = new ComboBox { Width = f.Width > 200 ? 160 : f.Width, MinHeight = 30 };
                foreach (var o in f.Options) cb.Items.Add(o);
                cb.SelectionChanged += delegate { if (!_loading && cb.SelectedItem != null) Changed(f, (string)cb.SelectedItem); };
                c = cb;
            }
            else
            {
                TextBox tb = new TextBox { Width = f.Width, MinHeight = 30 };
                // Each keystroke reaches the profile immediately; only the recompute waits for the
                // debounce.
                tb.TextChanged += delegate { if (!_loading) Changed(f, tb.Text); };
                tb.KeyDown += delegate (object s, KeyEventArgs e)
                {
                    // Enter skips the debounce and recomputes at once.
                    if (e.Key == Key.Return) { _debounce.Stop(); Recompute(); }
                };
                c = tb;
            }
            if (!string.IsNullOrEmpty(f.Hint)) c.ToolTip = f.Hint;
            _inputs[f.Key] = c;
            sp.Children.Add(c);
            return sp;
        }

        void Changed(Field f, string value)
        {
            // The profile is updated before the timer restarts, so the eventual Recompute sees the
            // latest value.
            _p[f.Key] = value;
            _debounce.Stop();
            _debounce.Start();
        }

        // ---------------- пересчёт

        public void Shown()
        {
            // Assigning Text or SelectedItem below would fire the change handlers, and this flag
            // mutes them. A stored value missing from a choice field's options selects the first
            // option.
            _loading = true;
            foreach (Field f in Inputs)
            {
                Control c = _inputs[f.Key];
                string v = _p[f.Key];
                if (c is TextBox tb)
                {
                    // Text is assigned only when it differs, which leaves an unchanged box and its
                    // caret as they are.
                    if (tb.Text != v) tb.Text = v;
                }
                else
                {
                    ((ComboBox)c).SelectedItem = Array.IndexOf(f.Options, v) >= 0 ? v : f.Options[0];
                }
            }
            _loading = false;
            Recompute();
        }

        void Recompute()
        {
            // The generation is captured here so the callbacks queued below can tell whether a
            // later Recompute has replaced them.
            int gen = ++_generation;
            _chartHost.Children.Clear();
            try
            {
                // Missing birth data surfaces as NeedInput, and its message is shown in place of
                // the wheel. Any other failure is shown with a prefix, and the tiles are still
                // built.
                Chart ch = Chart.Of(_p.NeedBirth());
                _chartHost.Children.Add(new Viewbox
                {
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    Child = Wheel.Chart(ch, "whole", null, true, false),
                    Margin = new Thickness(4),
                });
            }
            catch (NeedInput ni)
            {
                _chartHost.Children.Add(new TextBlock { Text = ni.Message, Style = (Style)FindResource("Dim") });
            }
            catch (Exception ex)
            {
                _chartHost.Children.Add(new TextBlock { Text = "Карта не построена: " + ex.Message, Style = (Style)FindResource("Dim") });
            }
            // All headings, grids and tiles are rebuilt on every recompute.
            _cards.Children.Clear();
            _grids.Clear();
            string gname = null;
            System.Windows.Controls.Primitives.UniformGrid grid = null;
            foreach (NumSystem s in Registry.All)
            {
                string g = Registry.GroupOf(s);
                // A heading and grid are started whenever the group differs from the previous
                // system's. Systems of one group share a grid only if they are adjacent in
                // Registry.All, and a group that reappears later gets a second heading.
                if (g != gname)
                {
                    gname = g;
                    _cards.Children.Add(new TextBlock
                    {
                        Text = g,
                        Style = (Style)FindResource("H1"),
                        FontSize = 19,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(8, 12, 8, 4),
                    });
                    grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = _columns };
                    _grids.Add(grid);
                    _cards.Children.Add(grid);
                }
                Border slot = new Border
                {
                    Style = (Style)FindResource("Tile"),
                    MinHeight = 96,
                    Margin = new Thickness(4),
                    Cursor = System.Windows.Input.Cursors.Hand,
                };
                // The placeholder stays until the queued callback for this system runs.
                slot.Child = Head(s, new TextBlock { Text = "считается…", Style = (Style)FindResource("Dim") });
                var captured = s;
                // A click opens the system's page by its book number, even while the tile is still
                // computing.
                slot.MouseLeftButtonUp += (o, e) => _w.OpenSystem(captured.BookNo);
                grid.Children.Add(slot);
                // Background priority lets input and rendering go first. Each system is computed
                // in its own callback on the UI thread, so tiles fill in one by one.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate
                {
                    // A newer Recompute has already replaced this slot, so its stale result is
                    // dropped.
                    if (gen != _generation) return;
                    slot.Child = Head(captured, Result(captured));
                }));
            }
        }

        FrameworkElement Head(NumSystem s, FrameworkElement body)
        {
            StackPanel sp = new StackPanel();
            DockPanel line = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            TextBlock icon = new TextBlock
            {
                Text = s.Icon,
                FontFamily = (FontFamily)FindResource("Icons"),
                FontSize = 15,
                Foreground = Vis.Res("Gold"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
            };
            line.Children.Add(icon);
            line.Children.Add(new TextBlock
            {
                Text = s.Name,
                Style = (Style)FindResource("CardTitle"),
                Margin = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
            });
            sp.Children.Add(line);
            sp.Children.Add(body);
            // The tooltip over the whole tile is the title of the system's treatise.
            sp.ToolTip = s.Book.Title;
            return sp;
        }

        /// <summary>Итог плашки — то, что в трактате названо результатом главы: выделенные плитки по порядку.</summary>
        FrameworkElement Result(NumSystem s)
        {
            try
            {
                // Only the first TilesBlock of the reading is used, and at most its first four
                // tiles.
                Reading r = s.Compute(_p);
                TilesBlock t = r.Blocks.OfType<TilesBlock>().FirstOrDefault();
                // A reading without tiles, or with an empty first tile block, shows a pointer to
                // the system's page instead.
                if (t == null || t.Tiles.Count == 0)
                    return new TextBlock { Text = "итог — на странице системы", Style = (Style)FindResource("Dim") };
                StackPanel sp = new StackPanel();
                foreach (Tile tile in t.Tiles.Take(4))
                {
                    DockPanel line = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
                    TextBlock lab = new TextBlock
                    {
                        Text = tile.Label,
                        Style = (Style)FindResource("Dim"),
                        Width = 104,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                    };
                    line.Children.Add(lab);
                    line.Children.Add(new TextBlock
                    {
                        Text = tile.Value + (string.IsNullOrEmpty(tile.Note) ? "" : "  · " + tile.Note),
                        Foreground = Vis.Res("Ink"),
                        FontSize = 13,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                    });
                    sp.Children.Add(line);
                }
                return sp;
            }
            catch (NeedInput ni)
            {
                // NeedInput is expected when the profile lacks something a system needs, so its
                // message is shown quietly in the tile.
                return new TextBlock { Text = ni.Message, Style = (Style)FindResource("Dim") };
            }
            catch (Exception ex)
            {
                // Other failures are caught per tile, so one system throwing does not stop the
                // others from filling in.
                return new TextBlock { Text = "Ошибка: " + ex.Message, Foreground = Vis.Res("Rose"), TextWrapping = TextWrapping.Wrap };
            }
        }
    }
}
