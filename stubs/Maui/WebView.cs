// Stand-in for MAUI's WebView control and its Windows handler (Microsoft.Maui.Handlers.WebViewHandler): the handler's
// platform view is the WebView2 stand-in of stubs/Windows; Source, navigation events and EvaluateJavaScriptAsync
// are mapped to its CoreWebView2 as MAUI's WinUI handler does. HandlerRegistry.Connect gives a window's tree its handlers.
using Microsoft.Maui.Controls;
using Microsoft.UI.Xaml.Controls;

namespace Microsoft.Maui.Controls
{
    public abstract class WebViewSource { }

    public class UrlWebViewSource : WebViewSource
    {
        public string? Url { get; set; }
        public override string ToString() => Url ?? string.Empty;
    }

    /// <summary>
    /// MAUI's enum also has Cancel and Timeout; this handler reports only Success or Failure.
    /// </summary>
    public enum WebNavigationResult { Success, Failure }

    /// <summary>
    /// Only the Url is carried; MAUI's navigation event args also hold the navigation kind and the
    /// WebViewSource.
    /// </summary>
    public class WebNavigationEventArgs(string url) : EventArgs
    {
        public string Url { get; } = url;
    }

    public class WebNavigatingEventArgs(string url) : WebNavigationEventArgs(url)
    {
        public bool Cancel { get; set; }
    }

    public class WebNavigatedEventArgs(string url, WebNavigationResult result) : WebNavigationEventArgs(url)
    {
        public WebNavigationResult Result { get; } = result;
    }

    public class WebView : View
    {
        WebViewSource? _source;

        public WebViewSource? Source
        {
            get => _source;
            set { _source = value; (Handler as Microsoft.Maui.Handlers.WebViewHandler)?.MapSource(); }
        }

        public event EventHandler<WebNavigatingEventArgs>? Navigating;
        public event EventHandler<WebNavigatedEventArgs>? Navigated;

        internal void SendNavigating(WebNavigatingEventArgs e) => Navigating?.Invoke(this, e);
        internal void SendNavigated(WebNavigatedEventArgs e) => Navigated?.Invoke(this, e);

        /// <summary>As MAUI on Windows: the script runs in eval() within try/catch; "null" → null, quotes trimmed.</summary>
        public async Task<string?> EvaluateJavaScriptAsync(string script)
        {
            if (Handler is not Microsoft.Maui.Handlers.WebViewHandler h) return null;
            var escaped = script.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");
            var result = await h.ExecuteScriptAsync("try{eval('" + escaped + "')}catch(e){'null'};");
            return result is null or "null" ? null : result.Trim('"');
        }
    }
}

namespace Microsoft.Maui.Handlers
{
    public class WebViewHandler : IElementHandler
    {
        Task? _ready;
        string _url = string.Empty;

        public WebView? VirtualView { get; private set; }
        public WebView2? PlatformView { get; private set; }
        object? IElementHandler.PlatformView => PlatformView;

        protected virtual WebView2 CreatePlatformView() => new();

        internal void SetVirtualView(WebView view)
        {
            VirtualView = view;
            view.Handler = this;
            PlatformView = CreatePlatformView();
            _ready = ConnectAsync(PlatformView);
        }

        async Task ConnectAsync(WebView2 platform)
        {
            await platform.EnsureCoreWebView2Async();
            var core = platform.CoreWebView2!;
            core.NavigationStarting += (_, e) =>
            {
                var args = new WebNavigatingEventArgs(e.Uri);
                VirtualView?.SendNavigating(args);
                e.Cancel = args.Cancel;
                if (!args.Cancel) _url = e.Uri;
            };
            core.NavigationCompleted += (_, e) => VirtualView?.SendNavigated(new WebNavigatedEventArgs(_url,
                e.IsSuccess ? WebNavigationResult.Success : WebNavigationResult.Failure));
            MapSource();
        }

        internal void MapSource()
        {
            var core = PlatformView?.CoreWebView2;
            if (core != null && VirtualView?.Source is UrlWebViewSource { Url: { Length: > 0 } url }) core.Navigate(url);
        }

        internal async Task<string?> ExecuteScriptAsync(string script)
        {
            if (_ready != null) await _ready;
            return PlatformView?.CoreWebView2 is null ? null : await PlatformView.ExecuteScriptAsync(script);
        }
    }
}

namespace Microsoft.Maui.Hosting
{
    /// <summary>The handler types registered with ConfigureMauiHandlers (default: WebViewHandler for WebView).</summary>
    public static class HandlerRegistry
    {
        internal static readonly Dictionary<Type, Type> Registered = new();

        internal static void Connect(Element element)
        {
            // Only WebView elements get a handler; every other element keeps a null Handler,
            // whereas MAUI gives each view its own handler.
            if (element is WebView { Handler: null } view)
            {
                var handler = typeof(Microsoft.Maui.Handlers.WebViewHandler);
                for (var t = view.GetType(); t != typeof(View); t = t.BaseType!)
                    if (Registered.TryGetValue(t, out var found)) { handler = found; break; }
                ((Microsoft.Maui.Handlers.WebViewHandler)Activator.CreateInstance(handler)!).SetVirtualView(view);
            }
            foreach (var child in element.Kids()) Connect(child);
        }
    }
}
