/*
 * Starts the app either with the main window or, when the first argument begins with "--" and at
 * least one more argument follows, as a windowless command that writes a dump, a PNG or a check
 * result to a file and then exits. OnStartup picks the mode, sets the quiet flag and the
 * error-file path, and passes the arguments to RunCheck. RunCheck applies an optional theme=
 * argument and then dispatches on the command. Snapshot and Dump build a Profile from the chosen
 * system's fields plus key=value overrides and compute it, and Save lays out a panel and renders
 * it to PNG. Unhandled dispatcher errors go to OnError, which writes them quietly to a file or
 * shows a message box, depending on the flag.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using Astrograph.Core;
using System.Windows.Media;

namespace Astrograph
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// DPI support is enabled and Palette is subscribed here, before any window exists, so each
        /// later Applied event rebuilds the palette brushes.
        /// </summary>
        public App()
{
         ThemeLibrary.DpiSupport.EnableHiDpi();
         ThemeLibrary.ThemeManager.Applied += Palette;
        }

        /// <summary>Кисти палитры (App.xaml) вслед за темой: те же цвета, что у Controls.Schemes.</summary>
        private void Palette()
        {
            // Each brush is replaced by a new object built from the current Controls.Schemes
            // colour every time a theme is applied.
            Resources["Gold"] = new SolidColorBrush(Controls.Schemes.Gold);
            Resources["Azure"] = new SolidColorBrush(Controls.Schemes.Azure);
            Resources["Rose"] = new SolidColorBrush(Controls.Schemes.Rose);
            Resources["Ink"] = new SolidColorBrush(Controls.Schemes.Ink);
            Resources["InkDim"] = new SolidColorBrush(Controls.Schemes.Dim);
        }
        /// <summary>
        /// Only errors raised on the UI dispatcher reach here. In quiet mode no window may appear,
        /// so the error goes to the quiet log and the process exits with code 1. Otherwise the
        /// error is logged and shown, and the app keeps running.
        /// </summary>
        private void OnError(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            if (quiet)
            {
                QuietFail(e.Exception);
                e.Handled = true;
                Shutdown(1);
                return;
            }
            try
            {
                // Each error is appended as one line: a sortable local timestamp, a space, then
                // the full exception text. A failure to write is swallowed so the message box
                // below still appears.
                string logDir = Profile.Folder;
                System.IO.File.AppendAllText(System.IO.Path.Combine(logDir, "errors.log"),
                    DateTime.Now.ToString("s") + " " + e.Exception?.ToString() + Environment.NewLine);
            }
            catch { }
            System.Windows.MessageBox.Show(e.Exception.Message, "Астрограф",
                MessageBoxButton.OK, MessageBoxImage.Exclamation);
            // Marking the exception handled stops the dispatcher from terminating the application.
            e.Handled = true;
        }
        // В тихом режиме окон нет: сбой пишется в файл, а не в MessageBox.
        private bool quiet;
        // Куда писать сбой тихого запуска.
        private string _quietLog;

        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {
            // Subscribed first so that exceptions thrown during the command runs below also reach
            // OnError.
            this.DispatcherUnhandledException += OnError;
            // Запуск с командой вида --имя идёт без главного окна.
            if (e.Args.Length >= 2 && e.Args[0].StartsWith("--"))
            {
                quiet = true;
                // The output path is at index 2 for --dump and --png, because the number comes
                // first, and at index 1 for every other command.
                string outFile = e.Args[0] == "--dump" || e.Args[0] == "--png"
                    ? (e.Args.Length >= 3 ? e.Args[2] : null)
                    : (e.Args.Length >= 2 ? e.Args[1] : null);
                if (outFile != null)
                {
                    // For --dump 3 out.txt the error file is out.txt.error.txt, next to the
                    // output.
                    _quietLog = outFile + ".error.txt";
                    // Создаём каталог выходного файла
                    try { string d = Path.GetDirectoryName(Path.GetFullPath(outFile)); if (!string.IsNullOrEmpty(d)) Directory.CreateDirectory(d); } catch { }
                }
                // QuietFail writes anything RunCheck does not catch itself. An unknown command
                // such as --foo x matches no branch, and the app just exits with no output.
                try { RunCheck(e); }
                catch (Exception ex) { QuietFail(ex); }
                Shutdown(); return;
            }
            // The main window opens only on a normal start, with no command.
            base.OnStartup(e);
            new MainWindow().Show();
        }

        // Сбой тихого запуска пишется в файл рядом с выходным, без MessageBox.
        private void QuietFail(Exception ex)
        {
            // If no output path was found, _quietLog stays null and the failure is dropped. Write
            // errors are swallowed too.
            try { if (_quietLog != null) System.IO.File.WriteAllText(_quietLog, ex.ToString(), System.Text.Encoding.UTF8); }
            catch { }
        }

        /// <summary>Тема, заданная аргументом theme= при запуске с командой.</summary>
        public static string CheckTheme;

        /// <summary>
        /// Each branch checks its own minimum argument count and reports its own failures to a
        /// file; --dump writes errors inside the dump itself. Each branch also sets explicit
        /// shutdown, so the app ends only at its Shutdown call and not when windows open or close.
        /// </summary>
        private void RunCheck(System.Windows.StartupEventArgs e)
        {
            // Тема применяется до первого окна и не сохраняется.
            string t = e.Args.FirstOrDefault(a => a.StartsWith("theme="));
            // Substring(6) strips the theme= prefix, so theme=Dark applies Dark. The argument is
            // searched for anywhere in the list, so it may come after the positional ones.
            if (t != null) { CheckTheme = t.Substring(6); ThemeLibrary.ThemeManager.Apply(CheckTheme, saveChoice: false); }
            if (e.Args.Length >= 3 && e.Args[0] == "--dump")
            {
                ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
                Dump(int.Parse(e.Args[1]), e.Args[2], e.Args.Skip(3).ToArray());
                Shutdown(); return;
            }
            if (e.Args.Length >= 2 && e.Args[0] == "--sky")
            {
                ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
                try { Core.SelfCheck.Run(e.Args[1]); }
                catch (Exception ex) { File.WriteAllText(e.Args[1], ex.ToString(), System.Text.Encoding.UTF8); }
                Shutdown(); return;
            }
            if (e.Args.Length >= 2 && e.Args[0] == "--window")
            {
                ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
                try
                {
                    var w = new MainWindow();
                    // The third argument selects the item to show; it defaults to 0.
                    w.Select(e.Args.Length >= 3 ? int.Parse(e.Args[2]) : 0);
                    // Прокачиваем очередь диспетчера до ContextIdle, чтобы
                    // отложенные действия окна выполнились до снимка.
                    var frame = new System.Windows.Threading.DispatcherFrame();
                    // PushFrame blocks until the ContextIdle callback ends the frame. That
                    // callback runs only after queued work of higher priority, such as layout and
                    // rendering, has finished.
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle,
                        new Action(() => frame.Continue = false));
                    System.Windows.Threading.Dispatcher.PushFrame(frame);
                    double width = 1360, height = 880;
                    // A fourth argument gives the size as WxH, so 1600x900 gives width 1600 and
                    // height 900. If that slot starts with theme=, it is not a size and the
                    // default 1360 by 880 stays.
                    if (e.Args.Length >= 4 && !e.Args[3].StartsWith("theme="))
                    { var d = e.Args[3].ToLowerInvariant().Split('x'); width = double.Parse(d[0]); height = double.Parse(d[1]); }
                    w.SaveSnapshot(e.Args[1], width, height, includeSearch: true);
                }
                catch (Exception ex) { File.WriteAllText(e.Args[1] + ".txt", ex.ToString(), System.Text.Encoding.UTF8); }
                Shutdown(); return;
            }
            if (e.Args.Length >= 3 && e.Args[0] == "--png")
            {
                ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
                try { Snapshot(int.Parse(e.Args[1]), e.Args[2], e.Args.Skip(3).ToArray()); }
                catch (Exception ex) { File.WriteAllText(e.Args[2] + ".txt", ex.ToString(), System.Text.Encoding.UTF8); }
                Shutdown(); return;
            }
        }

        /// <summary>Рисует результат расчёта в PNG без окна.</summary>
        private static void Snapshot(int no, string file, string[] overrides)
        {
            // First throws when no system has this BookNo. The exception reaches RunCheck, which
            // writes it to file.txt.
            NumSystem sys = Systems.Registry.All.First(s => s.BookNo == no);
            Profile p = new Profile();
            foreach (Field f in sys.Fields) p.Register(f);
            foreach (var f in Field.Birth) p.Register(f);
            foreach (string o in overrides)
            {
                int i = o.IndexOf('=');
                // Only the first '=' splits the entry, so a=b=c sets key a to b=c. An entry with
                // no key, such as =x or x, is ignored.
                if (i > 0) p[o.Substring(0, i)] = o.Substring(i + 1);
            }
            var r = sys.Compute(p);
            // The reading is rendered into a fixed 1080 by 780 grid, so the main PNG always has
            // that size.
            var grid = new System.Windows.Controls.Grid { Width = 1080, Height = 780 };
            ThemeText(grid);
            Controls.ReadingView.Render(grid, r);
            Save(grid, file);

            // Вся колонка одной панелью, рядом с file под именем *-full.png.
            var full = new System.Windows.Controls.StackPanel { Width = 620 };
            // Height is left unset, so Save measures the column with unlimited height and the
            // second PNG holds the whole reading. For example, out.png also yields out-full.png in
            // the same folder.
            ThemeText(full);
            foreach (var el in Controls.ReadingView.Column(r)) full.Children.Add(el);
            Save(full, Path.Combine(Path.GetDirectoryName(Path.GetFullPath(file)),
                Path.GetFileNameWithoutExtension(file) + "-full.png"));
        }

        /// <summary>Без окна ресурсы темы привязываются к панели напрямую.</summary>
        private static void ThemeText(System.Windows.Controls.Panel p)
        {
            // SetResourceReference resolves the keys through the panel's resource lookup, which
            // reaches the application resources even though the panel has no window. Foreground,
            // FontFamily and FontSize are inherited, so the text of the children takes them.
            p.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "Theme.Window.Background");
            p.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "Theme.Text");
            p.SetResourceReference(System.Windows.Controls.Control.FontFamilyProperty, "Theme.Font");
            p.SetResourceReference(System.Windows.Controls.Control.FontSizeProperty, "Theme.FontSize");
        }

        private static void Save(System.Windows.FrameworkElement el, string file)
        {
            // Width is fixed. A NaN height means none was set, and infinity then lets the element
            // take its natural height.
            el.Measure(new System.Windows.Size(el.Width, double.IsNaN(el.Height) ? double.PositiveInfinity : el.Height));
            el.Arrange(new Rect(el.DesiredSize)); el.UpdateLayout();
            // At 96 DPI one pixel equals one layout unit, so a 620-wide column gives a 620-pixel
            // image. Height is capped at 16000 pixels, so a 20000-unit column is cut at 16000.
            int w = (int)Math.Ceiling(el.ActualWidth), h = (int)Math.Min(16000, Math.Ceiling(el.ActualHeight));
            var bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(el);
            var enc = new PngBitmapEncoder(); enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
            using (var fs = File.Create(file)) enc.Save(fs);
        }

        /// <summary>Текстовая выгрузка расчёта: поля и все блоки результата.</summary>
        private static void Dump(int no, string file, string[] overrides)
        {
            // All text is collected in memory and the file is written once at the end. A missing
            // system, missing input or other error therefore becomes text in the dump instead of
            // ending the run.
            var sb = new System.Text.StringBuilder();
            try
            {
                NumSystem s = Systems.Registry.All.First(x => x.BookNo == no);
                Profile p = new Profile();
                foreach (Field f in s.Fields) p.Register(f);
                foreach (var f in Field.Birth) p.Register(f);
                // Значения полей из аргументов вида ключ=значение.
                foreach (string o in overrides)
                {
                    int i = o.IndexOf('=');
                    if (i > 0) p[o.Substring(0, i)] = o.Substring(i + 1);
                }

                // A header line comes first, then each field of the system with its current value,
                // overrides included.
                sb.AppendLine("### " + s.Name + " — " + s.Book.Title);
                foreach (Field f in s.Fields) sb.AppendLine("  " + f.Label + ": " + p[f.Key]);
                sb.AppendLine();
                foreach (object b in s.Compute(p).Blocks)
                {
                    // Each block type has its own text form: a tile prints as [Label: Value ·
                    // Note], and a head starts a new paragraph with ===. Block types not listed
                    // here are skipped.
                    if (b is TilesBlock t) foreach (var tile in t.Tiles) sb.AppendLine("[" + tile.Label + ": " + tile.Value + (tile.Note != null ? " · " + tile.Note : "") + "]");
                    if (b is HeadBlock h) sb.AppendLine("\n=== " + h.Text + (h.Sub != null ? " (" + h.Sub + ")" : ""));
                    if (b is CardBlock c) sb.AppendLine("--- " + c.Title + "\n" + c.Text);
                    if (b is CalcBlock k) sb.AppendLine("<<< " + k.Title + "\n" + k.Text + "\n>>>");
                    if (b is NoteBlock n) sb.AppendLine("(" + n.Text + ")");
                    if (b is VisualBlock v)
                    {
                        // Без окна проверяется только, строится ли рисунок.
                        string note;
                        // A failed picture is noted on its own line, and the dump goes on with the
                        // next block.
                        try { v.Build(); note = "построен"; }
                        catch (Exception vex) { note = "ОШИБКА " + vex.Message; }
                        sb.AppendLine("[рисунок: " + v.Title + " — " + note + "]");
                    }
                }
            }
            catch (NeedInput ni) { sb.AppendLine("НУЖНЫ ДАННЫЕ: " + ni.Message); }
            catch (Exception ex) { sb.AppendLine("ОШИБКА: " + ex); }
            // The file is written even after an error, because both catches above only add text.
            System.IO.File.WriteAllText(file, sb.ToString(), System.Text.Encoding.UTF8);
        }
    }
}
