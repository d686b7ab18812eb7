// Stand-in for WinUI's Microsoft.UI.Xaml.Controls.WebView2 control: nothing is drawn; it owns a CoreWebView2
// (see CoreWebView2.cs), created on the calling (UI) thread by EnsureCoreWebView2Async or by setting Source.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.UI.Xaml.Controls
{
    public class WebView2
    {
        private Uri? _source;

        public CoreWebView2? CoreWebView2 { get; private set; }
        public Windows.UI.Color DefaultBackgroundColor { get; set; } = Colors.White;

        /// <summary>Raised once the core exists; sender is this WebView2.</summary>
        public event EventHandler<CoreWebView2InitializedEventArgs>? CoreWebView2Initialized;

        /// <summary>The page's address; setting it navigates (creating the core first if need be).</summary>
        public Uri? Source
        {
            get => CoreWebView2 is { Source: not "about:blank" } core && Uri.TryCreate(core.Source, UriKind.Absolute, out var uri)
                ? uri
                : _source;
            set
            {
                _source = value;
                if (value is null) return;
                if (CoreWebView2 is { } core) core.Navigate(value.AbsoluteUri);
                else _ = EnsureCoreWebView2Async();
            }
        }

        public Task EnsureCoreWebView2Async()
        {
            if (CoreWebView2 is null)
            {
                CoreWebView2 = new CoreWebView2();
                CoreWebView2Initialized?.Invoke(this, new CoreWebView2InitializedEventArgs());
                if (_source is not null) CoreWebView2.Navigate(_source.AbsoluteUri);
            }
            return Task.CompletedTask;
        }

        public async Task<string> ExecuteScriptAsync(string javascriptCode)
        {
            await EnsureCoreWebView2Async();
            return await CoreWebView2!.ExecuteScriptAsync(javascriptCode);
        }

        public void Close() => CoreWebView2?.Close();
    }

    public sealed class CoreWebView2InitializedEventArgs : EventArgs
    {
        /// <summary>Why initialisation failed; null on success.</summary>
        public Exception? Exception { get; init; }
    }
}
