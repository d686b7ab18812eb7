/*
 * Hosts the web app in a bridged WebView and answers its JavaScript requests with native printing,
 * device listing and customer-display calls. The constructor hooks the navigation events and
 * attaches the bridge, limited to the target URL's host. It then builds the print queue and
 * customer display, registers one handler per message key, and picks the first screen: the consent
 * prompt, the outdated-WebView guidance, or the target page. Each web message passes through
 * OnMessageReceived into the bridge, which runs the handler registered for its key. The consent,
 * maintenance and outdated-WebView views hide the main web view while shown.
 */
using System.Text.Json;
using com.maui.devices;
using SipClient.Models;
using SipClient.Printing;
using SipClient.WebViewBridge;
using SipClient.CustomerDisplay;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Controls.Xaml;

namespace SipClient;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Base address used for three things: each navigation, the bridge's host allowlist, and the
    /// origin check in IsTargetUrl.
    /// </summary>
    private const string _targetUrl = "https://sipapp.example";
    private readonly BridgeWebView _webView;
    private readonly WebViewJsBridge _bridge = new();
    private readonly JsonSerializerOptions _jsonOptions = AppJsonSerializerOptions.DefaultOptions;
    private readonly PrintQueueService _printQueue;
    private readonly CustomerDisplayService _customerDisplay;
    /// <summary>
    /// Set when a navigation to the target starts, so OnWebViewNavigated still evaluates
    /// maintenance if the finished URL no longer matches the target.
    /// </summary>
    private bool _isLoadingTargetUrl;
    private const int MinWebViewMajorVersion = 111;
    /// <summary>
    /// OnConsentAgreeClicked also writes a second key, this one plus ".at", holding the acceptance
    /// time.
    /// </summary>
    private const string ConsentPreferenceKey = "sip.privacy.consent.v1";

    public MainPage()
    {
        InitializeComponent();
        DeviceDisplay.KeepScreenOn = true;

        _webView = webView;
        _webView.Navigating += OnWebViewNavigating;
        _webView.Navigated += OnWebViewNavigated;

        // The bridge gets only the host part of _targetUrl, not the scheme or path.
        _bridge.AllowedHost = new Uri(_targetUrl).Host;
        _bridge.Attach(_webView);
        // BridgeWebView raises this from the platform handler with the raw message string.
        _webView.MessageReceived += OnMessageReceived;
        _printQueue = new PrintQueueService(_webView, _jsonOptions);
        _customerDisplay = CustomerDisplayFactory.Create();

        // Exceptions are swallowed so a failing display cannot interrupt process shutdown.
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { _customerDisplay.Dispose(); } catch { }
        };

        // Started without awaiting, so the constructor is not blocked and start-up failures do not
        // surface here.
        _ = _customerDisplay.StartAsync();

        // Register handlers (keys used by JS side)
        _bridge.RegisterHandler("echo", request =>
        {
            Serilog.Log.Debug("[MainPage] Echo payload: {Payload}", request.PayloadJson);
            // Returns the payload round-tripped through deserialization as a plain object.
            return Task.FromResult<object?>(request.GetPayload<object>(_jsonOptions));
        });
        _bridge.RegisterHandler("print", PrintPayloadHandler);
        _bridge.RegisterHandler("printQueue.list", async _ =>
        {
            var tasks = await _printQueue.ListTasksAsync();
            return new { ok = true, tasks };
        });
        _bridge.RegisterHandler("printQueue.cancel", async request =>
        {
            var payload = request.GetPayload<JobIdPayload>(_jsonOptions);
            // A missing payload or jobId becomes an empty string, which is still passed to
            // CancelAsync; a false result is reported as a failure message.
            var jobId = payload?.jobId ?? string.Empty;
            var ok = await _printQueue.CancelAsync(jobId);
            return ok
                ? new { ok = true, message = "已取消" }
                : new { ok = false, message = "任务不存在或已删除" };
        });
        _bridge.RegisterHandler("printQueue.retry", async request =>
        {
            var payload = request.GetPayload<JobIdPayload>(_jsonOptions);
            var jobId = payload?.jobId ?? string.Empty;
            // Retrying creates a new job rather than reusing the old id; a blank returned id is
            // treated as failure.
            var newJobId = await _printQueue.RetryAsNewAsync(jobId);
            if (string.IsNullOrWhiteSpace(newJobId))
            {
                return new { ok = false, message = "任务不存在或无法重试" };
            }

            return new { ok = true, message = "已发起重试（新任务）", jobId = newJobId };
        });
        _bridge.RegisterHandler("printer.list", _ =>
        {
            var printers = PrinterDiscovery.EnumerateSystemPrinters();
            return Task.FromResult<object?>(new { ok = true, printers });
        });
        _bridge.RegisterHandler("bluetooth.list", async _ =>
        {
            var devices = await PrinterDiscovery.EnumerateBluetoothDevicesAsync(10000);
            return new { ok = true, devices };
        });
        _bridge.RegisterHandler("camera.scan", ScanWithNativeCameraAsync);
        _bridge.RegisterHandler("serial.list", _ =>
        {
            var ports = PrinterDiscovery.EnumerateSerialPorts();
            return Task.FromResult<object?>(new { ok = true, ports });
        });
        _bridge.RegisterHandler("customerDisplay.config", request =>
        {
            return _customerDisplay.HandleConfigAsync(request.PayloadJson);
        });
        _bridge.RegisterHandler("customerDisplay.snapshot", request =>
        {
            return _customerDisplay.HandleSnapshotAsync(request.PayloadJson);
        });
        _bridge.RegisterHandler("customerDisplay.status", request =>
        {
            return _customerDisplay.GetStatusAsync();
        });
        _bridge.RegisterHandler("customerDisplay.set", request =>
        {
            return _customerDisplay.SetOptionsAsync(request.PayloadJson);
        });
        _bridge.RegisterHandler("customerDisplay.enable", request =>
        {
            // Enable and disable reuse the same SetOptionsAsync path as customerDisplay.set, with
            // a fixed enabled flag.
            return _customerDisplay.SetOptionsAsync("{\"enabled\":true}");
        });
        _bridge.RegisterHandler("customerDisplay.disable", request =>
        {
            return _customerDisplay.SetOptionsAsync("{\"enabled\":false}");
        });
        _bridge.RegisterHandler("customerDisplay.pickFolder", request =>
        {
            return _customerDisplay.PickFolderAsync();
        });
        _bridge.RegisterHandler("customerDisplay.test", request =>
        {
            return _customerDisplay.TestAsync();
        });

        // 优先向用户展示应用简介和权限说明；未同意前禁止进入 WebView。
        if (!HasPrivacyConsent())
        {
            ShowPrivacyConsent();
        }
        else if (IsSystemWebViewTooOld())
        {
            SetWebViewTooOldView(true);
        }
        else
        {
            NavigateToTargetUrl();
        }
    }

    /// <summary>
    /// Navigations to other URLs return early, so they never touch the retry button or maintenance
    /// state.
    /// </summary>
    private void OnWebViewNavigating(object? sender, WebNavigatingEventArgs e)
    {
        if (!IsTargetUrl(e.Url))
        {
            return;
        }

        _isLoadingTargetUrl = true;
        retryButton.IsEnabled = false;
        SetMaintenanceMode(false);
    }

    private void OnWebViewNavigated(object? sender, WebNavigatedEventArgs e)
    {
        // Example: a target navigation sets the flag. If the page then finishes on a URL with
        // another host, the check still runs because the flag is true. The flag is then cleared
        // for the next navigation.
        var shouldEvaluateMaintenance = _isLoadingTargetUrl || IsTargetUrl(e.Url);
        _isLoadingTargetUrl = false;
        retryButton.IsEnabled = true;

        if (!shouldEvaluateMaintenance)
        {
            return;
        }

        // Any result other than Success shows the maintenance view, whose retry button calls
        // NavigateToTargetUrl again.
        if (e.Result == WebNavigationResult.Success)
        {
            SetMaintenanceMode(false);
            return;
        }

        Serilog.Log.Warning("[MainPage] Failed to load target url {Url}. Result={Result}", _targetUrl, e.Result);
        SetMaintenanceMode(true);
    }

    private void OnRetryClicked(object? sender, EventArgs e)
    {
        NavigateToTargetUrl();
    }

    private void NavigateToTargetUrl()
    {
        // The v query value is the current Unix time in seconds, so loads in different seconds
        // request different URLs. IsTargetUrl ignores the query, so these loads still count as
        // target navigations.
        _webView.Source = new UrlWebViewSource
        {
            Url = $"{_targetUrl}/?v={DateTimeOffset.Now.ToUnixTimeSeconds()}"
        };
    }

    /// <summary>
    /// Always clears the outdated-WebView view, so at most one of the two error views is visible;
    /// the consent view is left as it is.
    /// </summary>
    private void SetMaintenanceMode(bool isVisible)
    {
        maintenanceView.IsVisible = isVisible;
        webViewTooOldView.IsVisible = false;
        _webView.IsVisible = !isVisible;
    }

    /// <summary>
    /// Mirror of SetMaintenanceMode: clears the maintenance view and hides the web view while
    /// guidance is shown.
    /// </summary>
    private void SetWebViewTooOldView(bool isVisible)
    {
        webViewTooOldView.IsVisible = isVisible;
        maintenanceView.IsVisible = false;
        _webView.IsVisible = !isVisible;
    }

    /// <summary>
    /// Lets the user re-run the version check after upgrading without restarting the app.
    /// </summary>
    private void OnCheckAgainClicked(object? sender, EventArgs e)
    {
        if (IsSystemWebViewTooOld())
        {
            Serilog.Log.Warning("[MainPage] WebView still too old, keep upgrade guidance.");
            return;
        }

        Serilog.Log.Information("[MainPage] WebView version OK, start loading target url.");
        SetWebViewTooOldView(false);
        NavigateToTargetUrl();
    }

    private static bool IsSystemWebViewTooOld()
    {
        return false;
    }

    private static int GetAndroidWebViewMajorVersion()
    {
        return 0;
    }

    private static bool TryParseMajorVersion(string version, out int major)
    {
        major = 0;
        if (string.IsNullOrWhiteSpace(version))
        {
            return false;
        }

        // Only the text before the first dot is parsed. For example, "111.0.5563.116" gives 111,
        // while ".5" gives an empty token and returns false with major 0.
        var firstToken = version.Trim().Split('.', StringSplitOptions.None)[0];
        return int.TryParse(firstToken, out major);
    }

    private static bool IsTargetUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        // Both the constant and the candidate must parse as absolute URIs; a relative or malformed
        // url returns false.
        if (!Uri.TryCreate(_targetUrl, UriKind.Absolute, out var target) ||
            !Uri.TryCreate(url, UriKind.Absolute, out var current))
        {
            return false;
        }

        // Scheme and host are compared ignoring case and the port must match exactly. The path
        // only needs to start with the target path, which for a bare host is "/", so any page on
        // the same origin matches.
        return string.Equals(target.Scheme, current.Scheme, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(target.Host, current.Host, StringComparison.OrdinalIgnoreCase) &&
               target.Port == current.Port &&
               current.AbsolutePath.StartsWith(target.AbsolutePath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// async void because it is an event handler; the bridge writes its reply back through the same
    /// web view.
    /// </summary>
    private async void OnMessageReceived(object? sender, string message)
    {
        Serilog.Log.Debug("[MainPage] MessageReceived: {Message}", message);
        // Every incoming message marks the page ready before dispatch, since receiving a message
        // means the page's script is running.
        _printQueue.MarkWebReady();
        await _bridge.HandlePostMessageAsync(_webView, message);
    }

    private async Task<object?> PrintPayloadHandler(WebViewJsBridge.BridgeRequest request)
    {
        // These throws occur outside the try block, so a missing payload, printer or data reaches
        // the bridge as an exception instead of an ok=false reply.
        var payload = request.GetPayload<PrintPayload>(_jsonOptions);
        Serilog.Log.Information("[MainPage] Print payload: {Payload}", request.PayloadJson);
        if (payload == null)
        {
            throw new InvalidOperationException("Invalid print payload");
        }

        var printer = payload?.printer ?? throw new InvalidOperationException("Printer info is missing");
        var data = payload?.data;
        if (string.IsNullOrWhiteSpace(data))
        {
            throw new InvalidOperationException("Print data is empty");
        }
        // A blank jobContent becomes null; otherwise it is trimmed.
        var jobContent = string.IsNullOrWhiteSpace(payload?.jobContent) ? null : payload?.jobContent.Trim();

        // The decoded bytes are discarded; the queue receives the original base64 string.
        try
        {
            // Validate base64 once before enqueue (to fail fast for invalid input).
            _ = Convert.FromBase64String(data);
            var jobId = await _printQueue.EnqueueAsync(printer, data, jobContent);
            return new { ok = true, message = "已加入打印队列", jobId };
        }
        catch (FormatException fEx)
        {
            // Only a base64 decode failure lands here, giving a message separate from enqueue
            // errors.
            Serilog.Log.Warning(fEx, "[MainPage] Invalid base64 print data");
            return new { ok = false, message = "打印数据无效（Base64解析失败）" };
        }
        catch (Exception ex)
        {
            // Any other failure, such as one from EnqueueAsync, is returned as ok=false with the
            // exception text appended.
            Serilog.Log.Error(ex, "[MainPage] Print failed");
            return new { ok = false, message = "打印异常：" + ex.Message };
        }
    }

    private async Task<object?> ScanWithNativeCameraAsync(WebViewJsBridge.BridgeRequest request)
    {
        await Task.CompletedTask;
        return new { ok = false, message = "当前平台不支持原生扫码" };
    }

    private void OnNativeZoomClicked(object? sender, EventArgs e)
    {
    }

    private void OnNativeScanDoneClicked(object? sender, EventArgs e)
    {
    }

    private void OnNativeScanCancelClicked(object? sender, EventArgs e)
    {
    }

    private static bool HasPrivacyConsent()
    {
        try
        {
            // The default is false, so a device that never stored the key needs consent; a read
            // failure is treated the same way.
            return Preferences.Default.Get(ConsentPreferenceKey, false);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[MainPage] Failed to read privacy consent flag, treat as not accepted.");
            return false;
        }
    }

    private void ShowPrivacyConsent()
    {
        privacyConsentView.IsVisible = true;
        maintenanceView.IsVisible = false;
        webViewTooOldView.IsVisible = false;
        _webView.IsVisible = false;
        Serilog.Log.Information("[MainPage] Privacy consent required before loading web app.");
    }

    private void OnConsentAgreeClicked(object? sender, EventArgs e)
    {
        try
        {
            Preferences.Default.Set(ConsentPreferenceKey, true);
            // If saving fails, the app still loads for this session, but the prompt returns on the
            // next launch because HasPrivacyConsent reads false.
            Preferences.Default.Set(ConsentPreferenceKey + ".at", DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz"));
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[MainPage] Failed to persist privacy consent");
        }

        Serilog.Log.Information("[MainPage] Privacy consent accepted, loading web app.");
        privacyConsentView.IsVisible = false;
        consentRejectedHint.IsVisible = false;
        // The web view is shown first; SetWebViewTooOldView may hide it again right after.
        _webView.IsVisible = true;

        if (IsSystemWebViewTooOld())
        {
            SetWebViewTooOldView(true);
            return;
        }

        NavigateToTargetUrl();
    }

    private void OnConsentRejectClicked(object? sender, EventArgs e)
    {
        Serilog.Log.Information("[MainPage] Privacy consent rejected by user.");
        // Rejecting consent quits the app instead of leaving the prompt open.
        Application.Current?.Quit();
    }

    private void OnOpenUserAgreementClicked(object? sender, EventArgs e)
    {
        OpenDocument("用户协议", "https://sip.example/user-agreement.html?v=1.0");
    }

    private void OnOpenPrivacyPolicyClicked(object? sender, EventArgs e)
    {
        OpenDocument("隐私政策", "https://sip.example/privacy.html?v=1.0");
    }

    private void OpenDocument(string title, string url)
    {
        if (IsSystemWebViewTooOld())
        {
            Serilog.Log.Warning("[MainPage] System WebView too old, open document in external browser. Url={Url}", url);
            // When the WebView is too old, the document opens externally without awaiting the
            // launch.
            _ = Launcher.Default.OpenAsync(url);
            return;
        }

        documentTitleLabel.Text = title;
        documentView.IsVisible = true;
        documentWebView.Source = new UrlWebViewSource { Url = url };
        Serilog.Log.Information("[MainPage] Open document in-app overlay: {Title} {Url}", title, url);
    }

    private void OnCloseDocumentClicked(object? sender, EventArgs e)
    {
        documentView.IsVisible = false;
        try
        {
            // Loading a blank page clears the closed document, so reopening starts from the new
            // URL.
            documentWebView.Source = new UrlWebViewSource { Url = "about:blank" };
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[MainPage] Failed to reset document web view");
        }
    }

    /// <summary>
    /// The print queue is disposed here, while the customer display is disposed only on process
    /// exit; dispose errors are ignored.
    /// </summary>
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        try
        {
            _printQueue.Dispose();
        }
        catch
        {
        }
    }

}
