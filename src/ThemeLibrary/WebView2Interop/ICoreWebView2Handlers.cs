/*
 * Declares the WebView2 engine's COM interfaces used by the interop code as IUnknown-based types
 * matched to the native ones by IID. Calls go through the vtable by position, so each interface
 * lists only a leading run of native slots, in native order. The empty ones serve only as opaque
 * typed references. The handler interfaces are the callbacks the engine invokes when an
 * asynchronous operation or event completes, with errorCode carrying an HRESULT.
 */
using System;
using System.Runtime.InteropServices;

namespace ThemeLibrary.WebView2Interop
{
    // Интерфейсы движка, которые нужны обёртке: только слоты, что она вызывает, в родном порядке.
    // IID — из заголовка WebView2 SDK.

    [ComImport]
    [Guid("e562e4f0-d7fa-43ac-8d71-c05150499f00")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICoreWebView2Settings { }

    /// <summary>
    /// Has no members, so it can only be passed along; calling anything on it requires adding every
    /// earlier slot in native order.
    /// </summary>
    [ComImport]
    [Guid("4d00c0d1-9434-4eb6-8078-8697a560334f")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICoreWebView2Controller { }

    [ComImport]
    [Guid("b96d755e-0319-4e92-a296-23436f46a1fc")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICoreWebView2Environment { }

    /// <summary>
    /// Native BOOL values arrive as int, so IsSuccess is nonzero on success.
    /// </summary>
    [ComImport]
    [Guid("30d68b7d-20d9-4752-a9ca-ec8448fbb5c1")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICoreWebView2NavigationCompletedEventArgs
    {
        /// <summary>
        /// Test this for nonzero, not for equality with 1.
        /// </summary>
        int IsSuccess { get; }
        /// <summary>
        /// The native enum value arrives as a plain int.
        /// </summary>
        int WebErrorStatus { get; }
    }

    [ComImport]
    [Guid("0f99a40c-e962-4207-9e92-e3d542eff849")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICoreWebView2WebMessageReceivedEventArgs
    {
        /// <summary>
        /// Holds the slot of the Source property, which comes first natively; never call it.
        /// </summary>
        void _get_Source();
        /// <summary>
        /// This is the second native slot because _get_Source fills the first; the marshaller
        /// copies the returned LPWSTR and frees the native buffer.
        /// </summary>
        string WebMessageAsJson { [return: MarshalAs(UnmanagedType.LPWStr)] get; }
    }

    [ComImport]
    [Guid("6c4819f3-c9b7-4260-8127-c9f5bde7f68c")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICoreWebView2CreateCoreWebView2ControllerCompletedHandler
    {
        /// <summary>
        /// Check errorCode as an HRESULT before using the controller.
        /// </summary>
        void Invoke(int errorCode, ICoreWebView2Controller controller);
    }

    [ComImport]
    [Guid("4e8a3389-c9d8-4bd2-b6b5-124fee6cc14d")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICoreWebView2CreateCoreWebView2EnvironmentCompletedHandler
    {
        /// <summary>
        /// Check errorCode as an HRESULT before using the environment.
        /// </summary>
        void Invoke(int errorCode, ICoreWebView2Environment environment);
    }

    [ComImport]
    [Guid("d33a35bf-1c49-4f98-93ab-006e0533fe1c")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICoreWebView2NavigationCompletedEventHandler
    {
        /// <summary>
        /// Raised when a navigation finishes; read args.IsSuccess for the outcome.
        /// </summary>
        void Invoke(ICoreWebView2 sender, ICoreWebView2NavigationCompletedEventArgs args);
    }

    [ComImport]
    [Guid("57213f19-00e6-49fa-8e07-898ea01ecbd2")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICoreWebView2WebMessageReceivedEventHandler
    {
        void Invoke(ICoreWebView2 sender, ICoreWebView2WebMessageReceivedEventArgs args);
    }

    [ComImport]
    [Guid("49511172-cc67-4bca-9923-137112f4c4cc")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICoreWebView2ExecuteScriptCompletedHandler
    {
        /// <summary>
        /// The script's result arrives as JSON text; a nonzero errorCode reports failure.
        /// </summary>
        void Invoke(int errorCode, [MarshalAs(UnmanagedType.LPWStr)] string resultObjectAsJson);
    }

    [ComImport]
    [Guid("697e05e9-3d8f-45fa-96f4-8ffe1ededaf5")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICoreWebView2CapturePreviewCompletedHandler
    {
        /// <summary>
        /// Carries only the HRESULT of the capture.
        /// </summary>
        void Invoke(int errorCode);
    }
}
