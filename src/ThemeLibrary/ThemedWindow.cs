/*
 * Gives each window of this look a template parsed from XAML: a background bound to
 * Theme.Window.Background, a canvas of drifting orbs behind the content, and a toast border above
 * it. The constructor applies the remembered theme when none is current yet, before the template
 * binds to its resources. OnApplyTemplate finds the named parts and builds the orbs. After that,
 * every ThemeManager.Applied rebuilds them, and a dispatcher timer started on Loaded moves them
 * through Drift. Closing stops the timer and drops the subscription to the static event.
 * SaveSnapshot renders the content into a PNG without showing the window.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace ThemeLibrary
{
    /// <summary>
    /// Окно в цветах темы: фон Theme.Window.Background, по нему медленно плывут сферы
    /// (ThemeManager.DriftingOrbs штук, BackdropFrameRate кадров в секунду), над содержимым —
    /// место для коротких уведомлений.
    /// </summary>
    public class ThemedWindow : Window
    {
        /// <summary>
        /// The names Backdrop, Toast and ToastText must match the GetTemplateChild lookups.
        /// DynamicResource lets the colours follow later Apply calls without rebuilding the
        /// template. The AdornerDecorator supplies the adorner layer that a custom Window template
        /// would otherwise lack.
        /// </summary>
        private const string Chrome =
            "<ControlTemplate TargetType='Window' xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>" +
            "<Border Background='{DynamicResource Theme.Window.Background}'><Grid>" +
            "<Canvas x:Name='Backdrop' IsHitTestVisible='False' ClipToBounds='True'/>" +
            "<AdornerDecorator><ContentPresenter/></AdornerDecorator>" +
            "<Border x:Name='Toast' HorizontalAlignment='Center' VerticalAlignment='Bottom' Margin='0,0,0,36' Padding='18,10' CornerRadius='10'" +
            " Background='#E0141228' BorderBrush='{DynamicResource Theme.Accent}' BorderThickness='1' Opacity='0' IsHitTestVisible='False'>" +
            "<TextBlock x:Name='ToastText' Foreground='#FFF1EEFF' FontSize='14'/></Border>" +
            "</Grid></Border></ControlTemplate>";

        /// <summary>
        /// All three parts stay null until the template is applied; Orbs and Drift return early
        /// while _backdrop is null.
        /// </summary>
        private Canvas _backdrop;
        private Border _toast;
        private TextBlock _toastText;
        /// <summary>
        /// A DispatcherTimer ticks on the UI thread, so Drift can touch the canvas directly.
        /// </summary>
        private readonly DispatcherTimer _drift = new DispatcherTimer();
        /// <summary>
        /// Zero point of the orbit clock for this window.
        /// </summary>
        private readonly DateTime _born = DateTime.Now;

        public ThemedWindow()
        {
            // Only the first window restores the remembered theme; saveChoice false avoids
            // rewriting the file just read, and no transition is run because nothing is shown yet.
            if (ThemeManager.Current == null)
            {
                string id = ThemeManager.Remembered();
                if (id != null) ThemeManager.Apply(id, transition: false, saveChoice: false);
            }
            // Set before the window is shown, so OnApplyTemplate runs with this template.
            Template = (ControlTemplate)XamlReader.Parse(Chrome);
            // A resource reference follows later values of the key, as DynamicResource does in
            // XAML.
            SetResourceReference(ForegroundProperty, "Theme.Text");
            SetResourceReference(FontFamilyProperty, "Theme.Font");
            SetResourceReference(FontSizeProperty, "Theme.FontSize");
            _drift.Tick += (s, e) => Drift();
            // The delegate is kept in a local so that the same one added here is removed on
            // Closed; a subscription left on the static event would keep a closed window reachable
            // and recolouring.
            Action recolour = Orbs;
            ThemeManager.Applied += recolour;
            // Starting on Loaded means ActualWidth and ActualHeight hold real sizes when Drift
            // first runs from the timer.
            Loaded += (s, e) => _drift.Start();
            Closed += (s, e) => { _drift.Stop(); ThemeManager.Applied -= recolour; };
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _backdrop = (Canvas)GetTemplateChild("Backdrop");
            _toast = (Border)GetTemplateChild("Toast");
            _toastText = (TextBlock)GetTemplateChild("ToastText");
            // Math.Max guards against a zero or negative rate: 30 gives 33.3 ms and 0 gives 1000
            // ms.
            _drift.Interval = TimeSpan.FromMilliseconds(1000.0 / Math.Max(1, ThemeManager.BackdropFrameRate));
            Orbs();
        }

        /// <summary>Сферы фона в акцентных цветах темы.</summary>
        private void Orbs()
        {
            // Clearing and rebuilding lets both the orb count and the colours follow the current
            // settings and theme.
            if (_backdrop == null) return;
            _backdrop.Children.Clear();
            for (int i = 0; i < ThemeManager.DriftingOrbs; i++)
            {
                // Even orbs take Accent and odd ones Accent2, so three orbs are Accent, Accent2,
                // Accent; SlateBlue stands in when the key is missing or is not a solid brush.
                Color c = (TryFindResource(i % 2 == 0 ? "Theme.Accent" : "Theme.Accent2") as SolidColorBrush)?.Color ?? Colors.SlateBlue;
                _backdrop.Children.Add(new Ellipse
                {
                    Width = 520, Height = 520, Opacity = 0.22,
                    Fill = new RadialGradientBrush(Color.FromArgb(0x90, c.R, c.G, c.B), Color.FromArgb(0, c.R, c.G, c.B)),
                });
            }
            // Positions the new orbs at once rather than leaving them at 0,0 until the next tick.
            Drift();
        }

        /// <summary>Каждая сфера ходит по своей медленной фигуре Лиссажу.</summary>
        private void Drift()
        {
            if (_backdrop == null) return;
            // t grows by one every 40 seconds.
            double t = (DateTime.Now - _born).TotalSeconds / 40, w = ActualWidth, h = ActualHeight;
            for (int i = 0; i < _backdrop.Children.Count; i++)
            {
                var orb = (Ellipse)_backdrop.Children[i];
                // Each orb's centre stays between 10% and 90% of the window size. The index i
                // shifts both frequency and phase, so no two orbs move together; subtracting half
                // the diameter centres the ellipse.
                Canvas.SetLeft(orb, w * (0.5 + 0.4 * Math.Sin(t * (1 + 0.3 * i) + 2 * i)) - orb.Width / 2);
                Canvas.SetTop(orb, h * (0.5 + 0.4 * Math.Cos(t * (0.7 + 0.2 * i) + i)) - orb.Height / 2);
            }
        }

        /// <summary>Короткое уведомление поверх содержимого: появляется и гаснет само.</summary>
        public void ShowToast(string message)
        {
            // A call before the window is shown forces the template so the parts exist; if they
            // still do not, the toast is skipped silently.
            if (_toast == null) ApplyTemplate();
            if (_toast == null) return;
            _toastText.Text = message;
            // Fades in over 0.2 s, holds until 2.4 s and fades out by 3 s; a new toast replaces
            // the running animation from the current opacity.
            var fade = new DoubleAnimationUsingKeyFrames();
            fade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(200))));
            fade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(2400))));
            fade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(3000))));
            _toast.BeginAnimation(OpacityProperty, fade);
        }

        /// <summary>
        /// Снимок содержимого окна в PNG при размере width × height, даже если окно не показано.
        /// includeSearch относится к строке поиска заголовка; в этом окне её нет.
        /// </summary>
        public void SaveSnapshot(string file, double width, double height, bool includeSearch)
        {
            // The cast throws if Content is not a FrameworkElement.
            var content = (FrameworkElement)Content;
            // Measure and Arrange at the requested size lay the content out even if the window was
            // never shown.
            content.Measure(new Size(width, height));
            content.Arrange(new Rect(0, 0, width, height));
            content.UpdateLayout();
            // The background is painted first because the content is transparent wherever no panel
            // paints; black is used if the resource is missing.
            var back = new DrawingVisual();
            using (DrawingContext dc = back.RenderOpen())
                dc.DrawRectangle((Brush)TryFindResource("Theme.Window.Background") ?? Brushes.Black, null, new Rect(0, 0, width, height));
            // At 96 DPI, width and height are pixels; Ceiling rounds a fractional size up, so
            // 800.5 becomes 801.
            var bmp = new RenderTargetBitmap((int)Math.Ceiling(width), (int)Math.Ceiling(height), 96, 96, PixelFormats.Pbgra32);
            bmp.Render(back);
            bmp.Render(content);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            // File.Create overwrites an existing file.
            using (FileStream fs = File.Create(file)) enc.Save(fs);
        }
    }

    /// <summary>Запрос поиска из строки заголовка.</summary>
    public class SearchRequestedEventArgs : EventArgs { }
}
