using System;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;

namespace SipClient.WebViewBridge;

/// <summary>
/// 桥接式 WebView - 在原生宿主与网页之间传递消息
/// </summary>
public sealed class BridgeWebView : WebView
{
    private static readonly JsonSerializerOptions _unicodeJsonOptions = new JsonSerializerOptions
    {
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All)
    };

    /// <summary>
    /// 消息接收事件 - 当 JS 调用 __mauiBridge.invoke() 时触发
    /// </summary>
    public event EventHandler<string>? MessageReceived;

    // 原生 WebView 实例（平台无关）
    private object? _nativeWebView;
    private readonly object _nativeWebViewLock = new object();

    /// <summary>
    /// 设置原生 WebView 实例（由 Handler 调用）
    /// </summary>
    public void SetNativeWebView(object? nativeWebView)
    {
        lock (_nativeWebViewLock)
        {
            _nativeWebView = nativeWebView;
            var platform = GetPlatformName(nativeWebView);
            Serilog.Log.Debug("[BridgeWebView] NativeWebView set: {Platform} {IsNull}",
                platform, nativeWebView == null ? "null" : "ready");
        }
    }

    /// <summary>
    /// 设置 CoreWebView2 实例（向后兼容，Windows 专用）
    /// </summary>
    [Obsolete("Use SetNativeWebView instead")]
    public void SetCoreWebView2(object? coreWebView2)
    {
        SetNativeWebView(coreWebView2);
    }

    /// <summary>
    /// 获取平台名
    /// </summary>
    private static string GetPlatformName(object? nativeWebView)
    {
        if (nativeWebView is Microsoft.Web.WebView2.Core.CoreWebView2) return "Windows/WebView2";
        return nativeWebView?.GetType().Name ?? "Unknown";
    }

    /// <summary>
    /// 检查原生 WebView 是否就绪
    /// </summary>
    public bool IsNativeWebViewReady
    {
        get
        {
            lock (_nativeWebViewLock)
            {
                return _nativeWebView != null;
            }
        }
    }

    internal void RaiseMessageReceived(string message)
    {
        MessageReceived?.Invoke(this, message);
    }

    private static string NormalizeJsString(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return string.Empty;
        s = s.Trim();
        // Android String input often wraps JS return value with quotes
        if (s.Length >= 2 && s[0] == '"' && s[^1] == '"') s = s[1..^1];
        return s;
    }

    // 先做 native postMessage 快速推送，不可用时再在 JS 中自我探测是否成功入队。
    public async Task<string> PostMessageWithResultAsync(string message)
    {
        var token = Guid.NewGuid().ToString("N");

        // ✅ 先做原生 postMessage（0延迟）
        if (TryPostWebMessageNative(message, token))
        {
            return "ok:native:" + token;
        }

        // 原生通道不可用时，回退到 EvaluateJavaScriptAsync
        return await PostMessageViaEvaluateAsync(message, token);
    }

    // ✅ Native 快速通道：直接调用原生 PostWebMessageAsString（0延迟）
    private bool TryPostWebMessageNative(string message, string token)
    {
        object? nativeWebView;
        lock (_nativeWebViewLock)
        {
            nativeWebView = _nativeWebView;
        }

        if (nativeWebView == null)
        {
            Serilog.Log.Debug("[BridgeWebView] Native WebView not ready, fallback to EvaluateJavaScriptAsync");
            return false;
        }

        try
        {
            // === Windows (WebView2) ===
            if (nativeWebView is Microsoft.Web.WebView2.Core.CoreWebView2 cwv2)
            {
                cwv2.PostWebMessageAsString(message);
                Serilog.Log.Debug("[BridgeWebView] Windows/PostWebMessageAsString sent, token={Token}", token);
                return true;
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[BridgeWebView] Windows/PostWebMessageAsString failed, token={Token}", token);
        }

        return false;
    }

    // ✅ 回退：使用 EvaluateJavaScriptAsync
    private async Task<string> PostMessageViaEvaluateAsync(string message, string token)
    {
        // 使用 "{...}" 字符串字面量作为 JSON.parse 的输入，比 double-parse message 字符串更可靠。
        var payloadLit = System.Text.Json.JsonSerializer.Serialize(message, _unicodeJsonOptions);
        var tokenLit = System.Text.Json.JsonSerializer.Serialize(token, _unicodeJsonOptions);

        var script =
            $"(function(){{" +
            $"  var token={tokenLit};" +
            $"  var res='';" +
            $"  try{{ window.__mauiLastHostMessageToken = token; }}catch(e){{}}" +
            $"  try{{ window.__mauiLastHostMessageResult = 'pending:' + token; }}catch(e){{}}" +
            $"  try{{" +
            $"    var raw={payloadLit};" +
            $"    var payload=raw;" +
            $"    try{{ payload=JSON.parse(raw); if(typeof payload==='string'){{ try{{ payload=JSON.parse(payload); }}catch(e2){{}} }} }}catch(e){{ payload=raw; }}" +
            $"    try{{ window.__mauiLastHostMessage = payload; window.__mauiLastHostMessageAt = Date.now(); }}catch(e){{}}" +
            $"    try{{ console.log('[MAUI->WEB] HostMessage', payload); }}catch(e){{}}" +
            $"    try{{" +
            $"      if(typeof window.__mauiOnHostMessage==='function'){{" +
            $"        try{{ window.__mauiOnHostMessage(payload); res='ok:handler:' + token; }}catch(e){{ res='err:handler:' + String(e) + ':' + token; }}" +
            $"      }}" +
            $"    }}catch(e){{ res='err:probe:' + String(e) + ':' + token; }}" +
            $"    if(!res){{ try{{ window.dispatchEvent(new MessageEvent('message',{{data:payload}})); res='ok:messageevent:' + token; }}catch(e){{}} }}" +
            $"    if(!res){{ try{{ window.postMessage(payload,'*'); res='ok:postmessage:' + token; }}catch(e){{}} }}" +
            $"    if(!res){{ res='err:nopath:' + token; }}" + 
            $"  }}catch(e){{ res='err:script:' + String(e) + ':' + token; }}" +
            $"  try{{ window.__mauiLastHostMessageResult = res; }}catch(e){{}}" +
            $"  try{{ if(res && res.indexOf('err:')===0 && window.__mauiBridge && typeof window.__mauiBridge.invoke==='function'){{" +
            $"    window.__mauiBridge.invoke('echo',{{type:'maui.hostpush.ack', token:token, result:res, hasOnHostMessage:(typeof window.__mauiOnHostMessage==='function'), href:String(location && location.href || '')}});" +
            $"  }} }}catch(e){{}}" +
            $"  return String(res||'') + '|token=' + String(token||'');" +
            $"}})();";

        var result = await EvaluateJavaScriptAsync(script);
        return NormalizeJsString(result);
    }

    // Backward-compatible method
    public Task PostMessageAsync(string message)
    {
        return PostMessageWithResultAsync(message);
    }
}
