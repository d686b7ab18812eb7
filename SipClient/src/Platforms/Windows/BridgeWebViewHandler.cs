/*
 * Creates the Windows WebView2 behind BridgeWebView. Once its core is initialized, web messaging
 * is enabled, the core is handed to the BridgeWebView, and every incoming web message string is
 * forwarded to it.
 */
using Microsoft.Maui.Handlers;
using Microsoft.UI.Xaml.Controls;
using SipClient.WebViewBridge;

namespace SipClient.Platforms.Windows;

public class BridgeWebViewHandler : WebViewHandler
{
    /// <summary>
    /// Windows 端使用 WinUI WebView2
    /// Windows 原生控件类型，不依赖其它端的包
    /// </summary>
    protected override WebView2 CreatePlatformView()
    {
        var webView = new WebView2
        {
            DefaultBackgroundColor = Microsoft.UI.Colors.White
        };

        //EnsureCoreWebView2Async 方法只会在未初始化时创建内核
        webView.CoreWebView2Initialized += (s, args) =>
        {
            Serilog.Log.Information($"[BridgeWebViewHandler] CoreWebView2 Initialization Completed args.{args}");
            // If initialization left no core, the bridge is never connected and the page cannot
            // send or receive messages.
            if (webView.CoreWebView2 is null)
            {
                Serilog.Log.Error("[BridgeWebViewHandler] CoreWebView2 初始化失败，桥不可用");
                return;
            }
            // Messaging is enabled before the handler is subscribed and before the BridgeWebView
            // gets the core.
            webView.CoreWebView2.Settings.IsWebMessageEnabled = true;
            (VirtualView as BridgeWebView)?.SetNativeWebView(webView.CoreWebView2);
            webView.CoreWebView2.WebMessageReceived += (sender, message) =>
            {
                // The message is taken as a string and passed on unparsed; the bridge does the
                // JSON handling.
                var json = message.TryGetWebMessageAsString();
                Serilog.Log.Debug($"[BridgeWebViewHandler] WebMessageReceived: {json}");
                (VirtualView as BridgeWebView)?.RaiseMessageReceived(json);
            };
        };

        return webView;
    }
}
