using System.Collections.Concurrent;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

using Microsoft.Maui.Controls;

using Serilog;

namespace SipClient.WebViewBridge;

/// <summary>
/// WebView 与原生宿主之间的 JS 桥接器（浏览器 → C# 单向请求）
/// 
/// 【升级说明】
/// 旧版使用 location.href = "app://bridge?..." 来触发导航，
/// 会导致 SIP SDK、蓝牙等硬件会话断裂，严重影响产线稳定性。
/// 新版统一使用 window.chrome.webview.postMessage，
/// 让消息通过 WebView 的 WebMessageReceived 本地传递，
/// 不再触发整页导航，硬件会话不会中断。
/// 
/// 兼容性：
/// - Windows (WebView2) → window.chrome.webview.postMessage
/// - 旧桥接路径 (fallback) → 仍保留 app:// 处理
/// </summary>
public sealed class WebViewJsBridge : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. The all-ranges encoder
    /// leaves non-ASCII letters unescaped in the JSON spliced into reply scripts, while
    /// HTML-sensitive characters are still escaped.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All)
    };

    /// <summary>
    /// Method names match case-insensitively, so "Print" and "print" reach the same handler.
    /// Registering a name again replaces the earlier handler. The concurrent dictionary lets
    /// registration and lookups happen on different threads.
    /// </summary>
    private readonly ConcurrentDictionary<string, BridgeRequestHandler> _handlers = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A random token per bridge instance. It is written into the injected script, and every
    /// incoming request must echo it back unless AllowMessagesWithoutToken applies.
    /// </summary>
    private readonly string _token = Guid.NewGuid().ToString("N");

    // 防止 Navigated 注入并发 + 减少刷新导致的竞态
    private readonly SemaphoreSlim _injectGate = new(1, 1);

    /// <summary>
    /// Written with the URL of the last navigation whose injection the probe confirmed.
    /// </summary>
    private string? _lastInjectedUrl;
    /// <summary>
    /// Makes Dispose run its cleanup at most once.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// 允许在没有 token 的情况下处理消息（用于外部网页）
    /// </summary>
    public bool AllowMessagesWithoutToken { get; set; } = false;

    /// <summary>
    /// WebView 的地址匹配规则（可选）：设置后只向该主机的页面注入桥
    /// </summary>
    public string AllowedHost { get; set; } = string.Empty;

    /// <summary>
    /// Injection only happens on the next Navigated event, so a page already loaded before Attach
    /// gets no bridge until it navigates again.
    /// </summary>
    public void Attach(WebView webView)
    {
        // 先清理历史订阅，防止重复绑定导致重复注入/重复回调
        webView.Navigating -= OnNavigating;
        webView.Navigating += OnNavigating;

        webView.Navigated -= OnNavigated;
        webView.Navigated += OnNavigated;

        Log.Debug("[WebViewJsBridge] Attached");
    }

    public void Detach(WebView webView)
    {
        webView.Navigating -= OnNavigating;
        webView.Navigated -= OnNavigated;

        Log.Debug("[WebViewJsBridge] Detached");
    }

    /// <summary>
    /// The async void event handler wraps everything in try/catch, so a failed injection is logged
    /// instead of escaping onto the UI thread.
    /// </summary>
    private async void OnNavigated(object? sender, WebNavigatedEventArgs e)
    {
        try
        {
            Log.Debug("[WebViewJsBridge] Navigated: Result={Result}, Url={Url}", e.Result, e.Url);
            
            if (sender is not WebView webView)
            {
                Log.Debug("[WebViewJsBridge] Navigated sender is not WebView");
                return;
            }
            if (!string.IsNullOrEmpty(AllowedHost) &&
                !(Uri.TryCreate(e.Url, UriKind.Absolute, out var uri) && uri.Host.Equals(AllowedHost, StringComparison.OrdinalIgnoreCase)))
            {
                Log.Warning("[WebViewJsBridge] 非允许的页面，不注入桥: {Url}", e.Url);
                return;
            }
            await EnsureInjectedAsync(webView, e.Url);
        }
        catch (Exception ex)
        {
            // 不要吞掉导航事件异常，否则你永远不知道桥死在哪
            Log.Error(ex, "[WebViewJsBridge] Navigated handler failed");
        }
    }

    private void OnNavigating(object? sender, WebNavigatingEventArgs e)
    {
        Log.Debug("[WebViewJsBridge] Navigating: Url={Url}", e.Url);
        // MAUI 的 WebNavigatingEventArgs.Url 在多数平台是 string
        if (!Uri.TryCreate(e.Url, UriKind.Absolute, out var uri))
        {
            return;
        }
        if (!uri.Scheme.Equals("app", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (!uri.Host.Equals("bridge", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Cancel must be set before this handler returns. The request itself is processed in the
        // background, and the fault-only continuation logs any exception so it is observed.
        e.Cancel = true;
        // 不要 async void，丢后台处理但要兜住异常
        _ = HandleBridgeAsync(sender as WebView, uri).ContinueWith(
            t => Log.Error(t.Exception, "[WebViewJsBridge] Legacy bridge handling failed"), TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>
    /// The semaphore lets only one injection run at a time, so quick successive Navigated events
    /// cannot interleave script evaluation on the same page.
    /// </summary>
    private async Task EnsureInjectedAsync(WebView webView, string? url)
    {
        await _injectGate.WaitAsync();
        try
        {
            // WebView2 第一次在 DOM ready 后执行脚本偶发会丢（特别是 SPA / 动态构建 DOM）
            // 做一次轻量重试，避免“界面看起来正常但桥永远没注入”
            int[] delays = [0, 50, 150, 400, 800];
            
            // Up to five attempts, waiting 0, 50, 150, 400 and 800 ms before each, so about 1.4 s
            // of waiting in all. An attempt is skipped unless the JS round trip answers "ok".
            foreach (var delay in delays)
            {
                if (delay > 0)
                    await Task.Delay(delay);

                var pipe = await EnsureJsPipeAsync(webView);
                Log.Debug("[WebViewJsBridge] JS pipe: {Pipe}", pipe);
                
                if (!string.Equals(pipe, "ok", StringComparison.Ordinal))
                    continue;

                // The script returns early when a version 4 bridge already exists, so running it
                // again on the same page keeps that bridge and its pending promises.
                var script = BuildBootstrapJs();
                Log.Debug("[WebViewJsBridge] Injecting full script, length={Length}", script.Length);
                await webView.EvaluateJavaScriptAsync(script);

                // A successful bridge probes as "ok:v4". Results such as "no-bridge",
                // "inject-error:..." or "err:..." lead to the next attempt.
                var probe = await ProbeInjectedStringAsync(webView);
                Log.Debug("[WebViewJsBridge] Inject attempt (delay={Delay}ms) => {Probe}", delay, probe);
                
                // 只要包含 v4 就认为成功
                if (probe.Contains("v4")) 
                {
                    _lastInjectedUrl = url;
                    Log.Information("[WebViewJsBridge] Injection successful!");
                    return;
                }
            }

            // 最终失败：把探测结果打出来，方便定位
            var finalProbe = await ProbeInjectedStringAsync(webView);
            Log.Warning("[WebViewJsBridge] Inject final failed. Probe={Probe}", finalProbe);
        }
        finally
        {
            // Released in finally, because an exception from EvaluateJavaScriptAsync propagates to
            // OnNavigated; without the release, every later injection would wait forever.
            _injectGate.Release();
        }
    }

    /// <summary>
    /// Writes a marker, then reads it back. It returns "ok" when the round trip works, "no" when
    /// the read differs or is empty, and "err:" plus the exception type name when either call
    /// throws; it never throws itself.
    /// </summary>
    private static async Task<string> EnsureJsPipeAsync(WebView webView)
    {
        // 这个调用本身就是为了验证 EvaluateJavaScript 已经真正可用
        try
        {
            await webView.EvaluateJavaScriptAsync("window.__mauiProbe='ok';");
            var result = await webView.EvaluateJavaScriptAsync("window.__mauiProbe || ''");
            var normalized = NormalizeJsString(result);
            return normalized == "ok" ? "ok" : "no";
        }
        catch (Exception ex)
        {
            return $"err:{ex.GetType().Name}";
        }
    }

    /// <summary>
    /// The probe checks in order: a recorded injection error, a bridge with a version, the legacy
    /// flag, a bridge without a flag, and finally no bridge. JS exceptions come back as
    /// "probe-error:..." and C# exceptions as "err:" plus the type name.
    /// </summary>
    private static async Task<string> ProbeInjectedStringAsync(WebView webView)
    {
        try
        {
            // 这里不要返回数字，避免后续语义误判
            var js = "(()=>{try{if(window.__mauiBridgeInjectError) return 'inject-error:' + window.__mauiBridgeInjectError;if(window.__mauiBridge && window.__mauiBridgeVersion) return 'ok:v' + window.__mauiBridgeVersion;if(window.__mauiBridgeInjected===true) return 'ok';if(window.__mauiBridge) return 'no-flag';return 'no-bridge';}catch(e){return 'probe-error:'+String(e);}})();";

            var result = await webView.EvaluateJavaScriptAsync(js);
            return NormalizeJsString(result);
        }
        catch (Exception ex)
        {
            return $"err:{ex.GetType().Name}";
        }
    }

    /// <summary>
    /// Null or whitespace gives an empty string. Surrounding whitespace is trimmed, and one pair of
    /// outer double quotes is removed: "\"ok\"" becomes "ok". Escapes inside the quotes are not
    /// unescaped.
    /// </summary>
    internal static string NormalizeJsString(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return string.Empty;
        }

        s = s.Trim();

        // EvaluateJavaScript 对字符串常会返回带引号的 JSON 字符串；return-string 也可能被包一层
        if (s.Length >= 2 && s[0] == '"' && s[^1] == '"')
        {
            s = s[1..^1];
        }

        return s;
    }

    private async Task HandleBridgeAsync(WebView? webView, Uri uri)
    {
        if (webView is null)
        {
            return;
        }

        var query = ParseQuery(uri.Query);

        // The error reply goes through the query overload, which sends nothing when the query has
        // no non-blank id.
        if (!query.TryGetValue("t", out var token) || !string.Equals(token, _token, StringComparison.Ordinal))
        {
            await ReplyErrorAsync(webView, query, "invalid_token");
            return;
        }

        query.TryGetValue("method", out var method);
        query.TryGetValue("payload", out var payloadBase64Url);

        if (string.IsNullOrWhiteSpace(method))
        {
            await ReplyErrorAsync(webView, query, "missing_id_or_method");
            return;
        }

        // Without a payload the handler sees "{}". For example, "eyJhIjoxfQ" (length 10, 10 % 4 =
        // 2) gets "==" appended and decodes to {"a":1}.
        var payload = "{}";
        if (!string.IsNullOrWhiteSpace(payloadBase64Url))
        {
            try
            {
                payload = Encoding.UTF8.GetString(Base64UrlDecode(payloadBase64Url));
            }
            catch
            {
                // Malformed Base64, or a length that leaves remainder 1, lands here.
                await ReplyErrorAsync(webView, query, "invalid_payload");
                return;
            }
        }

        if (_handlers.TryGetValue(method, out var handlerObj))
        {
            try
            {
                Log.Debug("[WebViewJsBridge] Invoking handler for method: {Method}", method);
                // Without an id, the success reply uses the method name as the id.
                var requestId = query.TryGetValue("id", out var idVal) ? idVal : null;
                var bridgeRequest = new BridgeRequest(method, payload, requestId);
                var resultObj = await handlerObj.Invoke(bridgeRequest);
                // A null result is sent as "{}". Anything else is serialized with the web options,
                // and that JSON is spliced into the reply script as is.
                var resultJson = resultObj is null ? "{}" : JsonSerializer.Serialize(resultObj, _jsonOptions);

                // 回传成功时带上id
                await ReplyOkByIdAsync(webView, requestId ?? method, resultJson);
            }
            catch (Exception ex)
            {
                // 这里一定要把异常带回去，别让 JS 永远 pending
                Log.Error(ex, "[WebViewJsBridge] Handler error");

                string id;
                // Without an id, the error reply targets an empty id.
                id = query.TryGetValue("id", out var idVal) ? idVal : string.Empty;
                await ReplyErrorByIdAsync(webView, id, "handler_error:" + ex.Message);
            }
            return;
        }

        // 回传失败时带上id
        await ReplyErrorByIdAsync(webView, query.TryGetValue("id", out var failId) ? failId : method, "unknown_method:" + method);
        return;
    }

    /// <summary>
    /// 处理来自 JS 的 postMessage 消息，之所以放在这里是因为可能的 WebView2 桥接兼容性问题，避免 JSON 反序列化错误导致整个桥崩溃
    /// </summary>
    /// <param name="webView">webview</param>
    /// <param name="message">message</param>
    public async Task HandlePostMessageAsync(WebView webView, string? message)
    {
        // With no id to route a reply, empty input is only logged.
        if (string.IsNullOrWhiteSpace(message))
        {
            Log.Warning("[WebViewJsBridge] Empty postMessage received");
            return;
        }

        PostMessage? msg;
        try
        {
            // Only JsonException is caught here. The literal "null" deserializes to null and is
            // rejected by the next check.
            msg = JsonSerializer.Deserialize<PostMessage>(message, _jsonOptions);
        }
        catch (JsonException ex)
        {
            Log.Error(ex, "[WebViewJsBridge] Failed to parse postMessage: {Message}", message);
            return;
        }

        // Both id and method are required; invalid messages get no reply because no id is known to
        // answer.
        if (msg is null || string.IsNullOrWhiteSpace(msg.id) || string.IsNullOrWhiteSpace(msg.method))
        {
            Log.Warning("[WebViewJsBridge] Invalid postMessage format: {Message}", message);
            return;
        }
        // A message passes when t equals the token, or when AllowMessagesWithoutToken is true and
        // t is null or empty. A wrong non-empty token fails even with the flag on.
        if (!(AllowMessagesWithoutToken && string.IsNullOrEmpty(msg.t)) &&
            !string.Equals(msg.t, _token, StringComparison.Ordinal))
        {
            Log.Warning("[WebViewJsBridge] Invalid token in postMessage");
            await ReplyErrorByIdAsync(webView, msg.id, "invalid_token");
            return;
        }

        // A missing payload property leaves the JsonElement Undefined and becomes "{}". Any
        // present value, including null, an array or a string, is passed on as raw JSON text.
        var payload = msg.payload.ValueKind == JsonValueKind.Undefined
            ? "{}"
            : msg.payload.GetRawText();

        Log.Debug("[WebViewJsBridge] PostMessage received: id={Id}, method={Method}", msg.id, msg.method);

        if (_handlers.TryGetValue(msg.method, out var handlerObj))
        {
            try
            {
                Log.Debug("[WebViewJsBridge] Invoking handler for method: {Method}", msg.method);
                var bridgeRequest = new BridgeRequest(msg.method, payload, msg.id);
                var resultObj = await handlerObj.Invoke(bridgeRequest);
                var resultJson = resultObj is null ? "{}" : JsonSerializer.Serialize(resultObj, _jsonOptions);

                await ReplyOkByIdAsync(webView, msg.id, resultJson);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[WebViewJsBridge] Handler error");
                await ReplyErrorByIdAsync(webView, msg.id, "handler_error:" + ex.Message);
            }
            return;
        }

        await ReplyErrorByIdAsync(webView, msg.id, "unknown_method:" + msg.method);
    }
    /// <summary>
    /// Lower-case properties mirror the object built by the injected invoke function.
    /// </summary>
    private sealed class PostMessage
    {
        public string? id { get; set; }
        public string? method { get; set; }
        public JsonElement payload { get; set; }
        public string? t { get; set; }
    }

    /// <summary>
    /// GetPayload without options uses the serializer defaults, which match property names
    /// case-sensitively. Pass options such as web defaults to bind camelCase payloads to PascalCase
    /// properties.
    /// </summary>
    public readonly record struct BridgeRequest(string Method, string PayloadJson, string? Id = null)
    {
        public T? GetPayload<T>() => JsonSerializer.Deserialize<T>(PayloadJson);
        public T? GetPayload<T>(JsonSerializerOptions options) => JsonSerializer.Deserialize<T>(PayloadJson, options);
    }
    /// <summary>
    /// The returned object becomes the JSON result sent back to the page; null sends "{}".
    /// </summary>
    public delegate Task<object?> BridgeRequestHandler(BridgeRequest request);
    /// <summary>
    /// A read-only view over the live dictionary, so later registrations show through it.
    /// </summary>
    public IReadOnlyDictionary<string, BridgeRequestHandler> Handlers => _handlers;

    /// <summary>
    /// The priority makes this overload win when a lambda fits several, so the handler is stored
    /// without a wrapper.
    /// </summary>
    [System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    public void RegisterHandler(string method, BridgeRequestHandler handler)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(method);
        ArgumentNullException.ThrowIfNull(handler);
        _handlers[method] = handler;
        Log.Debug("[WebViewJsBridge] Registered handler: {Method}", method);
    }

    /// <summary>
    /// After the action runs, the page receives "{}". A thrown exception reaches the caller's catch
    /// and becomes handler_error.
    /// </summary>
    public void RegisterHandler(string method, Action<BridgeRequest> handler)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(method);
        ArgumentNullException.ThrowIfNull(handler);
        _handlers[method] = request =>
        {
            handler(request);
            return Task.FromResult<object?>(null);
        };
        Log.Debug("[WebViewJsBridge] Registered sync handler: {Method}", method);
    }

    /// <summary>
    /// The returned value is boxed to object and serialized into the reply.
    /// </summary>
    public void RegisterHandler<TResult>(string method, Func<BridgeRequest, TResult> handler)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(method);
        ArgumentNullException.ThrowIfNull(handler);

        _handlers[method] = request => Task.FromResult<object?>(handler(request));
        Log.Debug("[WebViewJsBridge] Registered sync handler with result: {Method}", method);
    }

    /// <summary>
    /// Awaits the task, then returns null, so the page receives "{}".
    /// </summary>
    public void RegisterHandler(string method, Func<BridgeRequest, Task> handler)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(method);
        ArgumentNullException.ThrowIfNull(handler);

        _handlers[method] = async request =>
        {
            await handler(request);
            return null;
        };
        Log.Debug("[WebViewJsBridge] Registered async handler: {Method}", method);
    }

    /// <summary>
    /// Returns false for a blank name or one that was not registered.
    /// </summary>
    public bool UnregisterHandler(string method)
    {
        if (string.IsNullOrWhiteSpace(method))
        {
            return false;
        }

        var removed = _handlers.TryRemove(method, out _);
        if (removed)
        {
            Log.Debug("[WebViewJsBridge] Unregistered handler: {Method}", method);
        }
        return removed;
    }

    /// <summary>
    /// Afterwards every request is answered with unknown_method.
    /// </summary>
    public void ClearHandlers()
    {
        _handlers.Clear();
        Log.Debug("[WebViewJsBridge] Cleared all handlers");
    }

    /// <summary>
    /// With id "17" and resultJson {"a":1}, the page runs window.__mauiBridge &amp;&amp;
    /// window.__mauiBridge.onResult("17", true, {"a":1}). The guard makes this a no-op on a page
    /// without the bridge. resultJson must be a valid JS expression because it is inserted
    /// unquoted.
    /// </summary>
    public Task ReplyOkByIdAsync(WebView webView, string id, string resultJson)
    {
        // 使用 Id，而不是 Method，结果可精确对上发起的指令
        return webView.EvaluateJavaScriptAsync(
            $"window.__mauiBridge && window.__mauiBridge.onResult(" +
            $"{JsonSerializer.Serialize(id, _jsonOptions)}, true, {resultJson});");
    }

    /// <summary>
    /// The error text is serialized as a JS string, which becomes the Promise rejection value.
    /// </summary>
    public Task ReplyErrorByIdAsync(WebView webView, string id, string error)
    {
        return webView.EvaluateJavaScriptAsync(
            $"window.__mauiBridge && window.__mauiBridge.onResult(" +
            $"{JsonSerializer.Serialize(id, _jsonOptions)}, false, {JsonSerializer.Serialize(error, _jsonOptions)});"
        );
    }

    /// <summary>
    /// The injected onResult looks up pending calls by id, so this settles a Promise only when its
    /// id equals the method name.
    /// </summary>
    [Obsolete("Use ReplyOkByIdAsync with request id instead")]
    public Task ReplyOkAsync(WebView webView, string method, string resultJson)
    {
        return webView.EvaluateJavaScriptAsync(
            $"window.__mauiBridge && window.__mauiBridge.onResult(" +
            $"{JsonSerializer.Serialize(method, _jsonOptions)}, true, {resultJson});");
    }

    /// <summary>
    /// Same lookup as ReplyOkAsync: only a pending id equal to the method name is rejected.
    /// </summary>
    [Obsolete("Use ReplyErrorByIdAsync with request id instead")]
    public Task ReplyErrorAsync(WebView webView, string method, string error)
    {
        return webView.EvaluateJavaScriptAsync(
            $"window.__mauiBridge && window.__mauiBridge.onResult(" +
            $"{JsonSerializer.Serialize(method, _jsonOptions)}, false, {JsonSerializer.Serialize(error, _jsonOptions)});");
    }

    /// <summary>
    /// Returns a completed task without replying when the query has no non-blank id.
    /// </summary>
    public Task ReplyErrorAsync(WebView webView, IReadOnlyDictionary<string, string> query, string error)
    {
        if (!query.TryGetValue("id", out var id) || string.IsNullOrWhiteSpace(id))
        {
            return Task.CompletedTask;
        }
        return ReplyErrorByIdAsync(webView, id, error);
    }

    /// <summary>
    /// Token, platform and version are JSON-serialized so they land as valid JS string literals.
    /// The outer try stores any exception in window.__mauiBridgeInjectError, which the probe
    /// reports.
    /// </summary>
    private string BuildBootstrapJs()
    {
        string tokenJson = JsonSerializer.Serialize(_token, _jsonOptions);
        string platformKeyJson = JsonSerializer.Serialize(ClientPlatformInfo.PlatformKey, _jsonOptions);
        string versionJson = JsonSerializer.Serialize(ClientPlatformInfo.Version, _jsonOptions);

        var sb = new StringBuilder();

        sb.Append("(function(){");
        sb.Append("try{");

        // 先注入桥客户端标识等基础设施，确保即使后续脚本发生异常也能被 H5 读取
        sb.Append("try{window.__sipClient={app:");
        sb.Append(JsonSerializer.Serialize("SipClient", _jsonOptions));
        sb.Append(",platform:").Append(platformKeyJson);
        sb.Append(",version:").Append(versionJson);
        sb.Append("};}catch(e){}");

        // 版本检查：如果已有 v4 则跳过
        sb.Append("if(window.__mauiBridge&&window.__mauiBridgeVersion>=4){console.log('Bridge already v4');return;}");
        // Runs only when no version 4 or higher bridge is present.
        sb.Append("console.log('Injecting MAUI Bridge v4...');");

        // pending map
        sb.Append("var pending=new Map();");

        // ============================================
        // 核心发送函数：按平台选择原生 postMessage 通道
        // ============================================
        sb.Append("var postToNative=function(m){");
        // Channels are tried in order: WebView2, a WebKit handler named maui, then window.maui.
        // With none, only an error is logged, and the caller's Promise stays pending.
        sb.Append("console.log('[Bridge] postToNative:',m);");
        
        // 1. Windows WebView2 转换为 postMessage
        sb.Append("if(window.chrome&&window.chrome.webview){console.log('[Bridge] Using chrome.webview');window.chrome.webview.postMessage(m);return;}");
        
        // 2. iOS/macOS WKWebView
        sb.Append("if(window.webkit&&window.webkit.messageHandlers&&window.webkit.messageHandlers.maui){console.log('[Bridge] Using webkit.messageHandlers.maui');window.webkit.messageHandlers.maui.postMessage(m);return;}");
        
        // 3. Android (通过 addJavascriptInterface 注入后在 C# 实现，这里为了兼容性做一个桥)
        sb.Append("if(window.maui){console.log('[Bridge] Using window.maui');window.maui.postMessage(m);return;}");

        // 不再 fallback 到 location.href = app://...
        // 对于外部网页，我们不应该中断界面的跳转。
        sb.Append("console.error('[Bridge] No native postMessage handler found!');");
        sb.Append("};");

        // ============================================
        // 桥对象：保持与旧版相同的 invoke/onResult API
        // ============================================
        sb.Append("window.__mauiBridge={");

        // invoke(method, payload) -> Promise
        sb.Append("invoke:function(method,payload){");
        // The id is the millisecond timestamp followed by the random fraction's digits. C# replies
        // echo it, so onResult can find the matching entry.
        sb.Append("var id=Date.now().toString()+Math.random().toString().slice(2);");
        // A falsy payload is sent as {}.
        sb.Append("var message={id:id,method:method,payload:payload||{},t:");
        sb.Append(tokenJson);
        sb.Append("};");

        sb.Append("console.log('[Bridge] invoke:',method,payload,'id=',id);");
        sb.Append("return new Promise(function(resolve,reject){");
        sb.Append("pending.set(id,{resolve:resolve,reject:reject});");
        // The message is stringified before posting, so the native side receives the JSON text
        // that HandlePostMessageAsync parses.
        sb.Append("postToNative(JSON.stringify(message));");
        sb.Append("});");
        sb.Append("},");

        // onResult(id, ok, data) -> 由 C# 回调
        sb.Append("onResult:function(id,ok,data){");
        sb.Append("console.log('[Bridge] onResult:',id,ok,data);");
        // Unknown ids are ignored with a warning. Deleting before settling means a second reply
        // for the same id is ignored.
        sb.Append("var p=pending.get(id);");
        sb.Append("if(!p){console.warn('[Bridge] No pending for id:',id);return;}");
        sb.Append("pending.delete(id);");
        sb.Append("if(ok){p.resolve(data);}else{p.reject(data);}");
        sb.Append("}");

        sb.Append("};");

        // Set after __mauiBridge is assigned, so the probe reports "ok:v4" only once the bridge
        // object exists.
        sb.Append("window.__mauiBridgeVersion=4;");
        sb.Append("window.__mauiBridgeInjectError='';");
        sb.Append("console.log('MAUI Bridge v4 Injected (postMessage mode)');");
        
        sb.Append("}catch(e){");
        // Stored as a string so the probe can prepend "inject-error:".
        sb.Append("window.__mauiBridgeInjectError=String(e);");
        sb.Append("console.error('Bridge Injection Error:',e);");
        sb.Append("}");
        sb.Append("})();");

        return sb.ToString();
    }

    /// <summary>
    /// "?t=abc&amp;method=print&amp;x" gives t=abc, method=print and x="". Splitting on the first
    /// '=' only keeps later '=' in the value. Later duplicate keys overwrite earlier ones, keys
    /// ignore case, and '+' is not turned into a space.
    /// </summary>
    internal static Dictionary<string, string> ParseQuery(string? query)
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(query))
        {
            return dict;
        }

        var trimmed = query.StartsWith("?", StringComparison.Ordinal)
            ? query[1..]
            : query;

        foreach (var item in trimmed.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = item.Split('=', 2);
            var key = Uri.UnescapeDataString(kv[0]);
            var value = kv.Length == 2 ? Uri.UnescapeDataString(kv[1]) : string.Empty;
            dict[key] = value;
        }

        return dict;
    }

    /// <summary>
    /// Maps '-' and '_' back to '+' and '/' and restores padding. A remainder of 1 cannot be valid,
    /// so Convert.FromBase64String throws FormatException.
    /// </summary>
    internal static byte[] Base64UrlDecode(string base64Url)
    {
        var padded = base64Url.Replace('-', '+')
            .Replace('_', '/');

        switch (padded.Length % 4)
        {
            case 2:
                padded += "==";
                break;
            case 3:
                padded += "=";
                break;
        }

        return Convert.FromBase64String(padded);
    }

    /// <summary>
    /// Navigation event subscriptions are not removed here; Detach does that.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _handlers.Clear();
        _injectGate.Dispose();
        Log.Debug("[WebViewJsBridge] Disposed");
    }
}
