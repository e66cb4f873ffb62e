/*
 * COM import of the WebView2 core interface, plus the token type its event registrations return.
 * Because the interface is IUnknown-based, calls go through vtable slots in declaration order, so
 * every member must stay in place. Entries declared without parameters hold their slots so that
 * later members such as add_NavigationCompleted and ExecuteScript reach the right offsets. A
 * handler is registered with an add_ method, whose EventToken must later be passed to the matching
 * remove_ method.
 */
using System;
using System.Runtime.InteropServices;

namespace ThemeLibrary.WebView2Interop
{
    /// <summary>
    /// Opaque value returned by the add_ methods, meaningful only when handed back to the matching
    /// remove_ method.
    /// </summary>
    public struct EventToken
    {
        public long Value;
    }

    [ComImport]
    [Guid("76eceacb-0462-4d94-ac83-423a6793775e")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICoreWebView2
    {
        ICoreWebView2Settings get_Settings();
        /// <summary>
        /// The returned native UTF-16 pointer is marshalled into a managed string, and the
        /// marshaller frees the native buffer.
        /// </summary>
        [return: MarshalAs(UnmanagedType.LPWStr)]
        string get_Source();
        void Navigate([MarshalAs(UnmanagedType.LPWStr)] string uri);
        void NavigateToString([MarshalAs(UnmanagedType.LPWStr)] string htmlContent);
        void _add_NavigationStarting();
        void _remove_NavigationStarting();
        void _add_ContentLoading();
        void _remove_ContentLoading();
        void _add_SourceChanged();
        void _remove_SourceChanged();
        void _add_HistoryChanged();
        void _remove_HistoryChanged();
        EventToken add_NavigationCompleted(ICoreWebView2NavigationCompletedEventHandler handler);
        void remove_NavigationCompleted(EventToken token);
        void _add_FrameNavigationStarting();
        void _remove_FrameNavigationStarting();
        void _add_FrameNavigationCompleted();
        void _remove_FrameNavigationCompleted();
        void _add_ScriptDialogOpening();
        void _remove_ScriptDialogOpening();
        void _add_PermissionRequested();
        void _remove_PermissionRequested();
        void _add_ProcessFailed();
        void _remove_ProcessFailed();
        /// <summary>
        /// The handler is passed as a raw IntPtr, so no managed callback interface is marshalled
        /// for it.
        /// </summary>
        void AddScriptToExecuteOnDocumentCreated([MarshalAs(UnmanagedType.LPWStr)] string javaScript, IntPtr handler);
        void RemoveScriptToExecuteOnDocumentCreated([MarshalAs(UnmanagedType.LPWStr)] string id);
        void ExecuteScript([MarshalAs(UnmanagedType.LPWStr)] string javaScript, ICoreWebView2ExecuteScriptCompletedHandler handler);
        void CapturePreview(int imageFormat, System.Runtime.InteropServices.ComTypes.IStream imageStream, ICoreWebView2CapturePreviewCompletedHandler handler);
        void Reload();
        void PostWebMessageAsJson([MarshalAs(UnmanagedType.LPWStr)] string webMessageAsJson);
        void PostWebMessageAsString([MarshalAs(UnmanagedType.LPWStr)] string webMessageAsString);
        EventToken add_WebMessageReceived(ICoreWebView2WebMessageReceivedEventHandler handler);
        void remove_WebMessageReceived(EventToken token);
        void _CallDevToolsProtocolMethod();
        uint get_BrowserProcessId();
        /// <summary>
        /// CanGoBack and CanGoForward come back as int rather than bool, with no marshalling
        /// conversion.
        /// </summary>
        int get_CanGoBack();
        int get_CanGoForward();
        void GoBack();
        void GoForward();
        void _GetDevToolsProtocolEventReceiver();
        void Stop();
        void _add_NewWindowRequested();
        void _remove_NewWindowRequested();
        void _add_DocumentTitleChanged();
        void _remove_DocumentTitleChanged();
        [return: MarshalAs(UnmanagedType.LPWStr)]
        string get_DocumentTitle();
    }
}
