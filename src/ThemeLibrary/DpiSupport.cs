using System;
using System.Runtime.InteropServices;

namespace ThemeLibrary
{
    /// <summary>Чёткость на мониторах с разным масштабом.</summary>
    public static class DpiSupport
    {
        /// <summary>DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2.</summary>
        private static readonly IntPtr PerMonitorV2 = new IntPtr(-4);

        /// <summary>
        /// Включает осведомлённость о DPI каждого монитора. Вызывать до первого окна; на системах
        /// без этой функции (старше Windows 10 1703) остаётся то, что задано по умолчанию.
        /// </summary>
        public static void EnableHiDpi()
        {
            try { SetProcessDpiAwarenessContext(PerMonitorV2); }
            catch (EntryPointNotFoundException) { }
            catch (DllNotFoundException) { }
        }

        [DllImport("user32", SetLastError = true)]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr value);
    }
}
