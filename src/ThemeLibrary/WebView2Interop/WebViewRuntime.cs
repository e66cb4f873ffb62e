/*
 * Locates an installed WebView2 runtime through the registry, loads its browser DLL directly and
 * calls an internal entry point to create an environment, with no loader library in between. Find
 * caches the version and DLL path it finds in static fields, and Version, IsAvailable and
 * CreateEnvironment all call it first. CreateEnvironment resolves the entry point once, adds a
 * browser argument, and reports its result asynchronously through EnvironmentCompleted. ReadAll
 * and CreateStreamOnHGlobal are COM stream helpers.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace ThemeLibrary.WebView2Interop
{
    public static class WebViewRuntime
    {
        /// <summary>
        /// Both keys are probed in each of the two hives. The WOW6432Node form is where 32-bit
        /// registrations appear on 64-bit Windows.
        /// </summary>
        private const string ClientKey =
            @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
        private const string ClientKey32 =
            @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
        /// <summary>
        /// When given a full path, this flag makes Windows search the DLL's own folder for its
        /// dependencies.
        /// </summary>
        private const uint LoadWithAlteredSearchPath = 8u;

        /// <summary>
        /// Resolved on the first CreateEnvironment call and reused afterwards. The loaded module is
        /// never freed, so the function pointer stays valid.
        /// </summary>
        private static CreateEnvironmentInternal create;
        private static string version, dllPath;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int CreateEnvironmentInternal(
            [MarshalAs(UnmanagedType.U1)] bool checkRunningInstance,
            int runtimeType,
            [MarshalAs(UnmanagedType.LPWStr)] string userDataFolder,
            IntPtr environmentOptions,
            ICoreWebView2CreateCoreWebView2EnvironmentCompletedHandler handler);

        public static string Version { get { Find(); return version; } }
        public static bool IsAvailable { get { Find(); return dllPath != null; } }

        /// <summary>
        /// Returns at once after a success, but while nothing is found every call scans the
        /// registry again. Machine-wide entries are tried before per-user ones, and the WOW6432Node
        /// key before the plain one; the first candidate whose DLL exists wins. Security and IO
        /// errors skip to the next candidate, and other exceptions propagate.
        /// </summary>
        private static void Find()
        {
            if (version != null || dllPath != null) return;
            RegistryKey[] hives = { Registry.LocalMachine, Registry.CurrentUser };
            string[] keys = { ClientKey32, ClientKey };
            foreach (RegistryKey hive in hives)
                foreach (string key in keys)
                    try
                    {
                        using (RegistryKey k = hive.OpenSubKey(key))
                        {
                            if (k == null) continue;
                            string v = k.GetValue("pv") as string;
                            if (string.IsNullOrEmpty(v) || v == "0.0.0.0") continue;

                            string dir = k.GetValue("location") as string;
                            if (string.IsNullOrEmpty(dir))
                                dir = Path.Combine(Environment.GetFolderPath(
                                    Environment.SpecialFolder.ProgramFilesX86),
                                    @"Microsoft\EdgeWebView\Application");

                            // For example, version v in folder dir gives
                            // dir\v\EBWebView\x64\EmbeddedBrowserWebView.dll in a 64-bit process.
                            string path = Path.Combine(dir, v, "EBWebView", Arch, "EmbeddedBrowserWebView.dll");
                            if (!File.Exists(path)) continue;

                            version = v;
                            dllPath = path;
                            return;
                        }
                    }
                    catch (System.Security.SecurityException) { }
                    catch (IOException) { }
        }

        private static string Arch
        {
            get { return Environment.Is64BitProcess ? "x64" : "x86"; }
        }

        public static void CreateEnvironment(string userDataFolder, Action<int, ICoreWebView2Environment> done)
        {
            Find();
            // Throws before anything is loaded when no runtime was found.
            if (dllPath == null) throw new InvalidOperationException("WebView2 Runtime не установлен.");

            if (create == null)
            {
                IntPtr module = LoadLibraryEx(dllPath, IntPtr.Zero, LoadWithAlteredSearchPath);
                if (module == IntPtr.Zero)
                    throw new InvalidOperationException(
                        "Не загрузился " + dllPath + " (ошибка " + Marshal.GetLastWin32Error() + ").");

                IntPtr entry = GetProcAddress(module, "CreateWebViewEnvironmentWithOptionsInternal");
                if (entry == IntPtr.Zero)
                    throw new InvalidOperationException(
                        "В " + dllPath + " нет CreateWebViewEnvironmentWithOptionsInternal.");

                create = (CreateEnvironmentInternal)Marshal.GetDelegateForFunctionPointer(
                    entry, typeof(CreateEnvironmentInternal));
            }

            // The user data folder is created first; an existing folder is left as it is.
            Directory.CreateDirectory(userDataFolder);

            // Движок браузера рисует в профиле sRGB, если это ещё не задано в аргументах
            string args = Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS") ?? "";
            // The browser process started by create reads this variable, so it must be set before
            // the call. An existing --foo becomes --foo --force-color-profile=srgb, and an empty
            // value becomes just the flag after Trim.
            if (args.IndexOf("--force-color-profile=srgb", StringComparison.OrdinalIgnoreCase) < 0)
                Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS",
                    (args + " --force-color-profile=srgb").Trim());

            // A negative HRESULT is thrown at once. On success, the result arrives later through
            // done.
            int hr = create(true, 0, userDataFolder, IntPtr.Zero, new EnvironmentCompleted(done));
            if (hr < 0) Marshal.ThrowExceptionForHR(hr);
        }

        /// <summary>Читает поток целиком; размер берётся из Stat.</summary>
        public static byte[] ReadAll(System.Runtime.InteropServices.ComTypes.IStream stream)
        {
            System.Runtime.InteropServices.ComTypes.STATSTG st = new System.Runtime.InteropServices.ComTypes.STATSTG();
            // Stat supplies the size, and the stream is then moved to offset 0 so that a stream
            // already read from is still copied whole.
            stream.Stat(out st, 1);
            byte[] result = new byte[st.cbSize];
            stream.Seek(0, 0, IntPtr.Zero);
            IntPtr read = Marshal.AllocHGlobal(4);
            // A single Read call fills the array; the four-byte block only receives the count of
            // bytes read.
            try { stream.Read(result, result.Length, read); }
            finally { Marshal.FreeHGlobal(read); }
            return result;
        }

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);
        [DllImport("kernel32", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);

        /// <summary>
        /// Public so that callers can create a COM memory stream, for example to pass to ReadAll.
        /// </summary>
        [DllImport("ole32")]
        public static extern int CreateStreamOnHGlobal(IntPtr hGlobal, [MarshalAs(UnmanagedType.Bool)] bool deleteOnRelease,
            out System.Runtime.InteropServices.ComTypes.IStream stream);
    }
}
