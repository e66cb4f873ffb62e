/*
 * Builds the main window around a side navigation list: a summary item, one item per system from
 * Registry grouped under headers, and a library item. Each item is a RadioButton whose page is
 * created lazily by a factory in _nav, cached in _pages and shown by collapsing every other child
 * of PageHost. The theme combo applies and saves the chosen theme, then drops the cached pages and
 * recreates the visible one. The shared Profile is passed to every page, saved when the window
 * closes, and its Changed event refreshes the footer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Astrograph.Core;
using Astrograph.Pages;
using Astrograph.Systems;
using ThemeLibrary;

namespace Astrograph
{
    public partial class MainWindow : ThemedWindow
    {
        /// <summary>
        /// Loaded once per window and handed to every page the factories create, so all pages edit
        /// the same profile.
        /// </summary>
        public readonly Profile P = Profile.Load();

        /// <summary>
        /// Factories per navigation item; _pages caches what they built, _navSystem maps a book
        /// number to its item.
        /// </summary>
        private readonly Dictionary<RadioButton, Func<UIElement>> _nav = new();
        private readonly Dictionary<RadioButton, UIElement> _pages = new();
        private readonly Dictionary<int, RadioButton> _navSystem = new();
        private RadioButton _navLibrary, _navSummary;
        private LibraryPage _library;

        public MainWindow()
        {
            // ДЕКОРАТИВ: одна тихая сфера и десять кадров в секунду —
            // фон должен оставаться спокойным.
            ThemeManager.DriftingOrbs = 1;
            ThemeManager.BackdropFrameRate = 10;

            InitializeComponent();
            BuildThemes();
            BuildNav();
            Closing += (_, _) => P.Save();
            P.Changed += UpdateFooter;
            UpdateFooter();
        }

        // ------------------------------------------------------------------
        // НАВИГАЦИЯ
        // ------------------------------------------------------------------
        private void BuildNav()
        {
            NavPanel.Children.Add(new TextBlock { Text = "ВСЁ ВМЕСТЕ", Style = (Style)FindResource("NavGroup") });
            _navSummary = NavItem("\uE80A", "Сводный портрет", "Итоги всех систем для одного человека");
            _nav[_navSummary] = () => new SummaryPage(P, this);
            // Checking fires Checked, which calls Show, and Show returns early for items without a
            // factory, so the factory is registered on the line above first.
            _navSummary.IsChecked = true;

            string group = null;
            foreach (var s in Registry.All)
            {
                string g = Registry.GroupOf(s);
                // A header is added only when the group changes, so systems of one group must be
                // adjacent in Registry.All or their header repeats.
                if (g != group)
                {
                    group = g;
                    NavPanel.Children.Add(new TextBlock { Text = g.ToUpperInvariant(), Style = (Style)FindResource("NavGroup") });
                }
                var captured = s;
                var rb = NavItem(s.Icon, s.Name, s.Book.Title);
                _nav[rb] = () => new OraclePage(captured, P, this);
                // A repeated BookNo overwrites the earlier entry, and OpenSystem then reaches only
                // the last item with that number.
                _navSystem[s.BookNo] = rb;
            }

            NavPanel.Children.Add(new TextBlock { Text = "КНИГИ", Style = (Style)FindResource("NavGroup") });
            _navLibrary = NavItem("\uE8F1", "Библиотека", "Двадцать девять трактатов");
            // The factory also stores the instance in _library, which OpenBook uses; each rebuild
            // replaces it.
            _nav[_navLibrary] = () => _library = new LibraryPage();
        }

        // ------------------------------------------------------------------
        // ТЕМЫ
        // ------------------------------------------------------------------
        private void BuildThemes()
        {
            // Из памяти — но ТОЛЬКО если записанная тема не дефолтная
            // и реально есть в системе. Иначе — то, что уже горит.
            string saved = App.CheckTheme ?? P["theme"];
            if (saved.Length > 0 && saved != "Indigo"
                && System.Linq.Enumerable.Any(ThemeLibrary.Themes.All, t => t.Id == saved))
            {
                // The choice is saved only when the theme came from the profile, not from
                // App.CheckTheme.
                ThemeManager.Apply(saved, transition: false, saveChoice: App.CheckTheme == null);
            }

            string current = ThemeManager.Current?.Id ?? "Indigo";

            string group = null;
            foreach (var t in ThemeLibrary.Themes.All)
            {
                if (t.Group != group)
                {
                    group = t.Group;
                    // Header rows are disabled and carry no Tag, which is how the selection
                    // handler skips them.
                    ThemeBox.Items.Add(new ComboBoxItem { Content = group, IsEnabled = false, FontWeight = FontWeights.SemiBold });
                }
                var item = new ComboBoxItem { Content = t.Name, Tag = t.Id, Padding = new Thickness(18, 4, 8, 4) };
                ThemeBox.Items.Add(item);
                // Selection is set before the handler is attached at the next step, so the initial
                // pick neither reapplies the theme nor rebuilds pages.
                if (t.Id == current) ThemeBox.SelectedItem = item;
            }
            ThemeBox.SelectionChanged += (_, _) =>
            {
                if (ThemeBox.SelectedItem is not ComboBoxItem i || i.Tag == null) return;
                ThemeManager.Apply((string)i.Tag, transition: true);
                P["theme"] = (string)i.Tag;
                P.Save();
                // Every cached page is discarded and only the checked one is recreated; other
                // pages are rebuilt the next time they are shown.
                RebuildPages();
            };
        }

        private void RebuildPages()
        {
            var current = _nav.Keys.FirstOrDefault(r => r.IsChecked == true);
            PageHost.Children.Clear();
            _pages.Clear();
            if (current != null) Show(current);
        }

        // ------------------------------------------------------------------
        // СТРАНИЦЫ
        // ------------------------------------------------------------------
        private RadioButton NavItem(string icon, string name, string tip)
        {
            var rb = new RadioButton
            {
                Style = (Style)FindResource("NavItem"),
                Tag = icon, Content = name, ToolTip = tip,
                Margin = new Thickness(0, 1, 0, 1)
            };
            rb.Checked += (_, _) => Show(rb);
            NavPanel.Children.Add(rb);
            return rb;
        }

        private void Show(RadioButton rb)
        {
            if (!_nav.ContainsKey(rb)) return;
            // The page is built on the first visit and kept afterward, so its state lasts across
            // navigation until RebuildPages.
            if (!_pages.TryGetValue(rb, out var page)) { page = _nav[rb](); _pages[rb] = page; PageHost.Children.Add(page); }
            // Only the selected page stays visible; the others remain in PageHost but are
            // collapsed.
            foreach (UIElement el in PageHost.Children) el.Visibility = el == page ? Visibility.Visible : Visibility.Collapsed;
            if (page is OraclePage op) { PageTitle.Text = op.System.Book.Title; op.Shown(); }
            else if (page is SummaryPage sp) { PageTitle.Text = "Сводный портрет"; sp.Shown(); }
            else PageTitle.Text = "Библиотека";
            // Fades in from 0 to 1 over 220 ms on every show.
            page.Opacity = 0;
            page.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(220)));
        }

        // Из страниц состояния: перейти к системе или к книге
        public void Select(int no)
        {
            // Positive numbers open a system, negative numbers open the library, and zero only
            // resets opacity.
            if (no > 0) OpenSystem(no);
            if (no < 0) _navLibrary.IsChecked = true;
            foreach (UIElement el in PageHost.Children)
            {
                // Passing null removes the running fade, so the local Opacity of 1 applies at once
                // and the page is not left partly transparent.
                el.BeginAnimation(OpacityProperty, null);
                el.Opacity = 1;
            }
        }
        public void OpenSystem(int no)
        {
            // An unknown number is ignored; BringIntoView scrolls the item into view in the
            // navigation list.
            if (_navSystem.TryGetValue(no, out var rb)) { rb.IsChecked = true; rb.BringIntoView(); }
        }
        public void OpenBook(int no)
        {
            // Checking the library runs Show, which creates the page and sets _library if it was
            // not built yet, so Open has an instance to use.
            _navLibrary.IsChecked = true;
            _library.Open(no);
        }

        // ------------------------------------------------------------------
        // ОБВЯЗКА
        // ------------------------------------------------------------------
        private void UpdateFooter()
        {
            string who = P.Text(Field.Name.Key);
            WhoText.Text = who.Length > 0 ? who : "имя не указано";
            DateTime? d = P.Date(Field.Date.Key);
            // With a birth date the footer reads, for example, "род. 01.02.1990 · сегодня "
            // followed by today's date; without one, only the today part.
            DayText.Text = (d.HasValue ? "род. " + d.Value.ToString("dd.MM.yyyy") + " · " : "")
                         + "сегодня " + DateTime.Today.ToString("dd.MM.yyyy");
        }
    }
}
