/*
 * Wraps C# delegates as COM objects that implement the WebView2 completion and event handler
 * interfaces, so the runtime can call back into managed code. Each class keeps the one delegate
 * given to its constructor. Its Invoke passes the runtime's arguments straight to that delegate,
 * converting only where the delegate's types differ.
 */
using System;
using System.Runtime.InteropServices;

namespace ThemeLibrary.WebView2Interop
{
    /// <summary>
    /// Обработчики приходят из отдельного пакета и не знают лямбд C#,
    /// поэтому их «родной» диалект — COM-объект. Иначе средство просто никогда
    /// не вызвало бы наш код.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class ControllerCompleted : ICoreWebView2CreateCoreWebView2ControllerCompletedHandler
    {
        /// <summary>
        /// The delegate receives the error code first and the controller second, in the order the
        /// runtime passes them.
        /// </summary>
        private readonly Action<int, ICoreWebView2Controller> done;
        public ControllerCompleted(Action<int, ICoreWebView2Controller> done) { this.done = done; }
        public void Invoke(int errorCode, ICoreWebView2Controller controller) { done(errorCode, controller); }
    }

    /// <summary>
    /// With ClassInterfaceType.None, each of these classes exposes only its handler interface to
    /// COM.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class NavigationCompleted : ICoreWebView2NavigationCompletedEventHandler
    {
        private readonly Action<bool, int> done;
        public NavigationCompleted(Action<bool, int> done) { this.done = done; }
        public void Invoke(ICoreWebView2 sender, ICoreWebView2NavigationCompletedEventArgs args)
        {
            // IsSuccess arrives as an integer, and any nonzero value becomes true. The web error
            // status is passed on unchanged.
            done(args.IsSuccess != 0, args.WebErrorStatus);
        }
    }

    [ClassInterface(ClassInterfaceType.None)]
    public sealed class WebMessageReceived : ICoreWebView2WebMessageReceivedEventHandler
    {
        private readonly Action<string> received;
        public WebMessageReceived(Action<string> received) { this.received = received; }
        public void Invoke(ICoreWebView2 sender, ICoreWebView2WebMessageReceivedEventArgs args)
        {
            // The message reaches the delegate as raw JSON text; it is not parsed here.
            received(args.WebMessageAsJson);
        }
    }

    [ClassInterface(ClassInterfaceType.None)]
    public sealed class ScriptCompleted : ICoreWebView2ExecuteScriptCompletedHandler
    {
        private readonly Action<int, string> done;
        public ScriptCompleted(Action<int, string> done) { this.done = done; }
        /// <summary>
        /// The script result also arrives as JSON text, together with the call's error code.
        /// </summary>
        public void Invoke(int errorCode, string resultObjectAsJson) { done(errorCode, resultObjectAsJson); }
    }

    [ClassInterface(ClassInterfaceType.None)]
    public sealed class CaptureCompleted : ICoreWebView2CapturePreviewCompletedHandler
    {
        private readonly Action<int> done;
        public CaptureCompleted(Action<int> done) { this.done = done; }
        /// <summary>
        /// Only the error code is passed on.
        /// </summary>
        public void Invoke(int errorCode) { done(errorCode); }
    }

    /// <summary>
    /// The environment arrives here when the engine has started; the error code comes first.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class EnvironmentCompleted : ICoreWebView2CreateCoreWebView2EnvironmentCompletedHandler
    {
        private readonly Action<int, ICoreWebView2Environment> done;
        public EnvironmentCompleted(Action<int, ICoreWebView2Environment> done) { this.done = done; }
        /// <summary>
        /// WebViewRuntime.CreateEnvironment wraps its callback in this class before it calls the
        /// runtime's entry point.
        /// </summary>
        public void Invoke(int errorCode, ICoreWebView2Environment environment) { done(errorCode, environment); }
    }
}
