/*
 * Shows one numerology system's input fields and its result. Field edits are written into the
 * shared Profile and restart a 350 ms timer, so the computation runs only once typing pauses. The
 * Calculate button, Enter and the roll buttons skip that delay. Recompute passes the Profile to
 * the system's Compute and renders the result into the lower grid, or shows a message when the
 * computation throws. Shown copies Profile values back into the controls while suppressing change
 * handlers, then recomputes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Astrograph.Core;
using Astrograph.Controls;
using Astrograph.Systems;

namespace Astrograph.Pages
{
    /// <summary>Страница системы: поля ввода и результат расчёта.</summary>
    public sealed class OraclePage : UserControl
    {
        public NumSystem System { get { return _sys; } }
        private readonly NumSystem _sys;
        private readonly Profile _p;
        private readonly MainWindow _w;
        private readonly Grid _out = new Grid();
        private readonly Dictionary<string, Control> _inputs = new Dictionary<string, Control>();
        /// <summary>
        /// Each edit stops and restarts this timer, and the tick stops it again, so one computation
        /// runs 350 ms after the last edit.
        /// </summary>
        private readonly DispatcherTimer _debounce = new DispatcherTimer { Interval = global::System.TimeSpan.FromMilliseconds(350) };
        /// <summary>
        /// While true, control change handlers neither write to the Profile nor start the timer;
        /// Shown sets it while filling the controls.
        /// </summary>
        private bool _loading;

        public OraclePage(NumSystem sys, Profile p, MainWindow w)
        {
            _sys = sys; _p = p; _w = w;
            // Every field is registered with the Profile before the page reads or writes that
            // field's key.
            foreach (var f in sys.Fields) p.Register(f);
            _debounce.Tick += (s, e) => { _debounce.Stop(); Recompute(); };

            var dp = new Grid();
            dp.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            dp.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            dp.Children.Add(BuildInputs());
            Grid.SetRow(_out, 1);
            dp.Children.Add(_out);
            Content = dp;
        }

        private FrameworkElement BuildInputs()
        {
            var bk = _sys.Book;
            var card = new DockPanel();

            var topRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(topRow, Dock.Right);
            var go = new Button { Content = "Рассчитать", Style = (Style)FindResource("AccentButton") };
            // Stopping the timer first keeps a pending debounce tick from running a second
            // computation right after this one.
            go.Click += (s, e) => { _debounce.Stop(); Recompute(); };
            var book = new Button { Content = "Трактат", ToolTip = "Открыть трактат этой системы" };
            book.Click += (s, e) => _w.OpenBook(_sys.BookNo);
            var ex = new Button { Content = "Пример", ToolTip = "Данные примера из трактата (Никола Тесла)" };
            // Resets the Profile for this system's fields. When the registry returns an example
            // target, element 0 goes to the target date key and element 1 to the target time key.
            // Shown then pushes the values into the controls and recomputes.
            ex.Click += (s, e) => {
                _p.Reset(_sys.Fields);
                var target = Systems.Registry.ExampleTarget(_sys.BookNo);
                if (target != null) { _p[Field.Target.Key] = target[0]; _p[Field.TargetTime.Key] = target[1]; }
                Shown();
                _w.ShowToast(target != null ? "Данные примера восстановлены, дата — " + target[0]
                                            : "Данные примера восстановлены");
            };
            topRow.Children.Add(go); topRow.Children.Add(book); topRow.Children.Add(ex);
            card.Children.Add(topRow);

            var sub = new StackPanel();
            sub.Children.Add(new TextBlock { Text = bk.Subtitle ?? "", Style = (Style)FindResource("Dim"), FontSize = 12.5, Margin = new Thickness(0, 0, 12, 8) });
            var row = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
            foreach (var f in _sys.Fields) row.Children.Add(FieldView(f));
            sub.Children.Add(row);
            card.Children.Add(sub);

            return Vis.Card(card, new Thickness(16, 12, 16, 12), new Thickness(8, 4, 8, 8));
        }

        private FrameworkElement FieldView(Field f)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 16, 2), VerticalAlignment = VerticalAlignment.Center };
            sp.Children.Add(new TextBlock { Text = f.Label, Style = (Style)FindResource("Dim"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
            Control control;
            if (f.Kind == FieldKind.Choice)
            {
                // Fields wider than 200 get a 160-wide combo box, and others keep their own width;
                // for example, 240 becomes 160 and 120 stays 120.
                var cb = new ComboBox { Width = f.Width > 200 ? 160 : f.Width, MinHeight = 30 };
                foreach (var o in f.Options) cb.Items.Add(o);
                cb.SelectionChanged += (s, e) => { if (!_loading && cb.SelectedItem != null) Changed(f, (string)cb.SelectedItem); };
                control = cb;
            }
            else
            {
                var tb = new TextBox { Width = f.Width, MinHeight = 30 };
                tb.TextChanged += (s, e) => { if (!_loading) Changed(f, tb.Text); };
                // Enter computes at once instead of waiting for the debounce.
                tb.KeyDown += (s, e) => { if (e.Key == Key.Return) { _debounce.Stop(); Recompute(); } };
                control = tb;
            }
            if (!string.IsNullOrEmpty(f.Hint)) control.ToolTip = f.Hint;
            // Shown looks controls up by the same field key, so each field needs an entry here.
            _inputs[f.Key] = control;
            sp.Children.Add(control);

            // A Throw field is not a Choice, so its control is a TextBox and the cast holds.
            if (f.Kind == FieldKind.Throw && f.Roll != null)
            {
                var box = (TextBox)control;
                var roll = new Button { Content = f.RollCaption, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(6, 0, 0, 0), ToolTip = "Выбросить заново" };
                // Setting Text raises TextChanged, which stores the rolled value and starts the
                // timer; the following Stop cancels that tick so only the direct Recompute runs.
                roll.Click += (s, e) => { box.Text = f.Roll(Profile.Dice); _debounce.Stop(); Recompute(); };
                sp.Children.Add(roll);
            }
            return sp;
        }

        private void Changed(Field f, string value)
        {
            _p[f.Key] = value;
            _debounce.Stop();
            _debounce.Start();
        }

        /// <summary>Страница показана (выбрана в навигации) — подтянуть состояние полей.</summary>
        public void Shown()
        {
            // With the flag set, the assignments below do not call Changed or start the debounce.
            _loading = true;
            foreach (var f in _sys.Fields)
            {
                var c = _inputs[f.Key];
                string v = _p[f.Key];
                // Text is assigned only when it differs from the stored value.
                if (c is TextBox tb) { if (tb.Text != v) tb.Text = v; }
                else ((ComboBox)c).SelectedItem = Array.IndexOf(f.Options, v) >= 0 ? v : f.Options[0];
            }
            _loading = false;
            Recompute();
        }

        private void Recompute()
        {
            // NeedInput is caught first, and both paths show a message in the output area instead
            // of letting the exception escape; the last argument is false for NeedInput and true
            // for any other exception.
            try
            {
                var r = _sys.Compute(_p);
                ReadingView.Render(_out, r);
            }
            catch (NeedInput ni) { ReadingView.Message(_out, "Недостаточно данных", ni.Message, false); }
            catch (Exception ex) { ReadingView.Message(_out, "Ошибка расчёта", ex.Message, true); }
        }
    }
}
