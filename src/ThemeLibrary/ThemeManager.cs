using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ThemeLibrary
{
    /// <summary>
    /// Текущая тема. Apply кладёт ресурсы темы Theme.* в ресурсы приложения — окна для этого
    /// не нужно, — и по желанию плавно проявляет открытое окно и запоминает выбор.
    /// </summary>
    public static class ThemeManager
    {
        /// <summary>Сколько сфер плывёт по фону окна; читается, когда окно строится.</summary>
        public static int DriftingOrbs { get; set; } = 3;

        /// <summary>Кадров фона в секунду.</summary>
        public static int BackdropFrameRate { get; set; } = 30;

        /// <summary>Применённая тема; null — вид по умолчанию («Indigo»).</summary>
        public static Theme Current { get; private set; }

        /// <summary>Тема сменилась: ресурсы Theme.* уже на месте.</summary>
        public static event Action Applied;

        /// <summary>Файл, где помнится выбор: рядом с данными программы.</summary>
        private static readonly string ChoiceFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            (Assembly.GetEntryAssembly() ?? typeof(ThemeManager).Assembly).GetName().Name, "theme.txt");

        public static void Apply(string id, bool transition = true, bool saveChoice = true)
        {
            Theme t = Themes.All.FirstOrDefault(x => x.Id == id);
            if (t == null) throw new ArgumentException("Нет темы «" + id + "».");
            Current = t;

            ResourceDictionary r = Application.Current.Resources;
            Color bg = t.IsLight ? Color.FromRgb(0xF6, 0xF1, 0xE7) : Color.FromRgb(0x0B, 0x0A, 0x1F);
            r["Theme.Window.Background"] = new LinearGradientBrush(Mix(bg, t.Accent2, 0.10), Mix(bg, t.Accent, 0.04), 65);
            r["Theme.Text"] = new SolidColorBrush(t.Text);
            r["Theme.Accent"] = new SolidColorBrush(t.Accent);
            r["Theme.Accent2"] = new SolidColorBrush(t.Accent2);
            // Cards are a veil of the text colour: light on dark themes, dark on light ones.
            r["Theme.Card"] = new SolidColorBrush(Color.FromArgb(t.IsLight ? (byte)0x10 : (byte)0x14, t.Text.R, t.Text.G, t.Text.B));
            r["Theme.CardBorder"] = new SolidColorBrush(Color.FromArgb(0x26, t.Text.R, t.Text.G, t.Text.B));
            Applied?.Invoke();

            if (saveChoice)
                try { Directory.CreateDirectory(Path.GetDirectoryName(ChoiceFile)); File.WriteAllText(ChoiceFile, id); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }

            if (transition)
                foreach (Window w in Application.Current.Windows)
                    if (w.IsVisible && w.Content is UIElement content)
                        content.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.4, 1, TimeSpan.FromMilliseconds(350)));
        }

        /// <summary>Запомненная тема, если она есть среди тем.</summary>
        internal static string Remembered()
        {
            try
            {
                string id = File.Exists(ChoiceFile) ? File.ReadAllText(ChoiceFile).Trim() : null;
                return Themes.All.Any(x => x.Id == id) ? id : null;
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        private static Color Mix(Color a, Color b, double k) =>
            Color.FromRgb((byte)(a.R + (b.R - a.R) * k), (byte)(a.G + (b.G - a.G) * k), (byte)(a.B + (b.B - a.B) * k));
    }
}
