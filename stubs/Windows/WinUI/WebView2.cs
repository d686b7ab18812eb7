// Stand-in for WinUI's Microsoft.UI.Xaml.Controls.WebView2 control: nothing is drawn; it owns a CoreWebView2
// (see CoreWebView2.cs), created on the calling (UI) thread by EnsureCoreWebView2Async.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.UI.Xaml.Controls
{
    public class WebView2
    {
        public CoreWebView2? CoreWebView2 { get; private set; }
        public Windows.UI.Color DefaultBackgroundColor { get; set; } = Colors.White;

        /// <summary>Raised once the core exists; sender is this WebView2.</summary>
        public event EventHandler<CoreWebView2InitializedEventArgs>? CoreWebView2Initialized;

        public Task EnsureCoreWebView2Async()
        {
            if (CoreWebView2 is null)
            {
                CoreWebView2 = new CoreWebView2();
                CoreWebView2Initialized?.Invoke(this, new CoreWebView2InitializedEventArgs());
            }
            return Task.CompletedTask;
        }

        public async Task<string> ExecuteScriptAsync(string javascriptCode)
        {
            await EnsureCoreWebView2Async();
            return await CoreWebView2!.ExecuteScriptAsync(javascriptCode);
        }
    }

    public sealed class CoreWebView2InitializedEventArgs : EventArgs
    {
    }
}
