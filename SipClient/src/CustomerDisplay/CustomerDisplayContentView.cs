/*
 * Hosts the customer-facing display in a WebView that loads a page from DisplayBaseUrl, with a
 * native SlideshowView as the fallback surface. The constructor wires the navigation and message
 * events, attaches a JS bridge limited to the display host, registers the ready and error
 * handlers, then starts loading the page. PushAsync forwards render JSON only after the page has
 * sent customerDisplay.ready, and any same-site http navigation clears that flag until the next
 * handshake. ShowWeb and ShowNative switch between the two surfaces, and a failed page load drops
 * to the native welcome screen.
 */
using Serilog;
using SipClient.WebViewBridge;

namespace SipClient.CustomerDisplay;

public partial class CustomerDisplayContentView : ContentView, ICustomerDisplayView
{
    private const string DisplayBaseUrl = "https://pos-display.example";
    private const string DisplayPageUrl = DisplayBaseUrl + "/customer-display.html";

    private readonly CustomerDisplayService _service;
    private readonly SlideshowView _native;
    private readonly WebViewJsBridge _bridge = new();
    private bool _webReady;
    /// <summary>
    /// Holds the render JSON up to its last "ts": key, so repeated payloads that differ only in the
    /// trailing timestamp are logged once.
    /// </summary>
    private string _lastLoggedPayload = string.Empty;

    public CustomerDisplayContentView(CustomerDisplayService service, ISlideshowImageSource imageSource)
    {
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(imageSource);

        InitializeComponent();

        _service = service;

        _native = new SlideshowView(imageSource);
        rootGrid.Add(_native);

        webView.Navigating += OnNavigating;
        webView.Navigated += OnNavigated;
        webView.MessageReceived += OnMessageReceived;

        _bridge.AllowMessagesWithoutToken = true;
        _bridge.AllowedHost = new Uri(DisplayBaseUrl).Host;
        _bridge.Attach(webView);
        _bridge.RegisterHandler(
            "customerDisplay.ready",
            async request =>
            {
                // The flag is set before awaiting the service, so any push made during
                // OnViewReadyAsync is not dropped.
                _webReady = true;
                Log.Information("[CustomerDisplay] 副屏页已握手（ready）");
                await _service.OnViewReadyAsync();
                return new { ok = true };
            });
        _bridge.RegisterHandler(
            "customerDisplay.error",
            request =>
            {
                _service.OnViewError(request.PayloadJson);
                return Task.FromResult<object?>(new { ok = true });
            });

        NavigateToDisplayPage();
    }

    public View SurfaceContent => this;

    public async Task PushAsync(string renderJson)
    {
        if (string.IsNullOrWhiteSpace(renderJson))
        {
            return;
        }

        if (!_webReady)
        {
            Log.Debug("[CustomerDisplay] 副屏页未就绪，丢弃本次载荷（就绪后会重推当前状态）");
            return;
        }

        try
        {
            var result = await webView.PostMessageWithResultAsync(renderJson);
            // Cuts at the last "ts": so only the content before the timestamp is compared; for
            // {"s":1,"ts":9} that is {"s":1, and a key that is missing (-1) or at index 0 keeps
            // the whole string.
            var contentEnd = renderJson.LastIndexOf("\"ts\":", StringComparison.Ordinal);
            var content = contentEnd > 0 ? renderJson[..contentEnd] : renderJson;
            if (!string.Equals(_lastLoggedPayload, content, StringComparison.Ordinal))
            {
                _lastLoggedPayload = content;
                Log.Information("[CustomerDisplay] 渲染载荷：{Payload}", renderJson);
            }
            Log.Debug("[CustomerDisplay] 渲染载荷已推送：{Result}", result);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[CustomerDisplay] 推送渲染载荷失败");
        }
    }

    public void ShowWeb()
    {
        _native.Stop();
        webView.IsVisible = true;
    }

    public void ShowNative(
        CustomerDisplayState state,
        string shopName,
        IReadOnlyList<string> slideshowImages,
        int intervalSeconds)
    {
        webView.IsVisible = false;
        _native.IsVisible = true;

        // The slideshow runs only for Idle with a non-empty list; a null or empty list, or any
        // other state, shows the welcome screen with shopName.
        if (state == CustomerDisplayState.Idle && slideshowImages is { Count: > 0 })
        {
            _native.ShowSlideshow(slideshowImages, intervalSeconds);
        }
        else
        {
            _native.ShowWelcome(shopName);
        }
    }

    private void NavigateToDisplayPage()
    {
        // Appends the current Unix seconds as v, so each load requests a distinct URL.
        var url = $"{DisplayPageUrl}?v={DateTimeOffset.Now.ToUnixTimeSeconds()}";
        webView.Source = new UrlWebViewSource { Url = url };
        Log.Information("[CustomerDisplay] 加载副屏页 {Url}", url);
    }

    private void OnNavigating(object? sender, WebNavigatingEventArgs e)
    {
        // Cancels any navigation outside the display origin or the app scheme.
        if (!IsSameSite(e.Url))
        {
            Log.Warning("[CustomerDisplay] 拦截副屏页的非本站导航：{Url}", e.Url);
            e.Cancel = true;
            return;
        }
        // A real page load means the page must send ready again; app-scheme navigations keep the
        // current flag.
        if (e.Url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            _webReady = false;
        }
    }

    private void OnNavigated(object? sender, WebNavigatedEventArgs e)
    {
        if (!IsSameSite(e.Url))
        {
            return;
        }
        if (e.Result == WebNavigationResult.Success)
        {
            Log.Information("[CustomerDisplay] 副屏页加载成功：{Url}", e.Url);
        }
        else
        {
            Log.Warning("[CustomerDisplay] 副屏页加载失败：Result={Result} Url={Url}", e.Result, e.Url);
            // Falls back to the native welcome screen with no shop name only if the native view is
            // not already visible, so a running slideshow is left alone.
            if (!_native.IsVisible) ShowNative(CustomerDisplayState.Welcome, string.Empty, Array.Empty<string>(), 0);
        }
    }

    private async void OnMessageReceived(object? sender, string message)
    {
        try
        {
            // An exception escaping this async void handler would be rethrown on the UI context,
            // so every failure is caught and logged here.
            await _bridge.HandlePostMessageAsync(webView, message);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[CustomerDisplay] 处理副屏页消息失败");
        }
    }

    private static bool IsSameSite(string? url)
    {
        // Null, blank or relative URLs are rejected and app-scheme URLs always pass; otherwise
        // scheme, host and port must all equal those of DisplayBaseUrl, which means https on port
        // 443.
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return false;
        }
        if (uri.Scheme.Equals("app", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        if (!Uri.TryCreate(DisplayBaseUrl, UriKind.Absolute, out var baseUri))
        {
            return false;
        }
        return string.Equals(uri.Scheme, baseUri.Scheme, StringComparison.OrdinalIgnoreCase)
               && string.Equals(uri.Host, baseUri.Host, StringComparison.OrdinalIgnoreCase)
               && uri.Port == baseUri.Port;
    }
}
