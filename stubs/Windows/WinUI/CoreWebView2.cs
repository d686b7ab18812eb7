// Stand-in for WebView2's Microsoft.Web.WebView2.Core.CoreWebView2: no browser here; each document is a fresh Jint
// engine (realm). A page for http(s)://HOST/... is the script $MAUI_WEBROOT/HOST.js; no such file = the host can't
// be reached. about: gives an empty page; other schemes (app://...) only raise NavigationStarting. The realm has window, console (printed as "[HOST] ..."), location.href, setTimeout
// and window.chrome.webview (postMessage, addEventListener('message')).
// Threading: the SynchronizationContext current when the core is created is its UI thread: events, timers and
// messages are posted there (no context = the thread pool); script calls from other threads are marshalled there.
using System.Text.RegularExpressions;
using Jint;
using Jint.Native;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2
    {
        private const string Bootstrap = """
            (function (log, href, go, post, timer) {
              function text(a) {
                if (typeof a === 'string') return a;
                if (a instanceof Error) return String(a);
                if (a !== null && typeof a === 'object') { try { return JSON.stringify(a); } catch (e) { } }
                return String(a);
              }
              function out(level) { return function () { log(level, Array.prototype.map.call(arguments, text).join(' ')); }; }
              window.console = { log: out('log'), warn: out('warn'), error: out('error') };
              window.location = { toString: function () { return href(); } };
              Object.defineProperty(window.location, 'href',
                { get: function () { return href(); }, set: function (v) { go(String(v)); }, enumerable: true });
              var listeners = [], timers = {}, seq = 0;
              window.chrome = { webview: {
                postMessage: function (m) { post(typeof m === 'string' ? m : JSON.stringify(m === undefined ? null : m)); },
                addEventListener: function (t, f) { if (t === 'message' && typeof f === 'function' && listeners.indexOf(f) < 0) listeners.push(f); }
              } };
              window.setTimeout = function (f, ms) {
                var id = ++seq, args = Array.prototype.slice.call(arguments, 2);
                timers[id] = function () { f.apply(window, args); };
                timer(id, Number(ms) || 0);
                return id;
              };
              return {
                fire: function (id) { var f = timers[id]; delete timers[id]; if (f) f(); },
                deliver: function (data) {
                  var e = { type: 'message', data: data };
                  listeners.slice().forEach(function (f) {
                    try { f.call(window.chrome.webview, e); } catch (x) { console.error('Uncaught', String(x)); }
                  });
                },
                json: function (v) { var s = JSON.stringify(v); return s === undefined ? 'null' : s; }
              };
            })
            """;

        private readonly SynchronizationContext _ui;
        private readonly bool _hasContext;
        private readonly int _uiThread = Environment.CurrentManagedThreadId;
        private readonly object _gate = new();
        private Page _page;

        internal CoreWebView2()
        {
            _hasContext = SynchronizationContext.Current is not null;
            _ui = SynchronizationContext.Current ?? new SynchronizationContext();
            _page = new Page(this, "about:blank", null);
        }

        public CoreWebView2Settings Settings { get; } = new();
        public string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

        public void Navigate(string uri)
        {
            if (!HasScheme(uri) || !Uri.TryCreate(uri, UriKind.Absolute, out var parsed))
                throw new ArgumentException("Value does not fall within the expected range.", nameof(uri));
            Post(() => Load(uri, parsed));
        }

        /// <summary>Runs the script in the current document; the JSON of its completion value ("null" for undefined or an error).</summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            // Real WebView2 throws InvalidOperationException when this is called off its UI thread
            // and finishes the script later; here a call on the UI thread, or with no context,
            // evaluates at once and returns an already completed task.
            if (!_hasContext || Environment.CurrentManagedThreadId == _uiThread)
                return Task.FromResult(_page.Evaluate(javaScript));
            var done = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            _ui.Post(_ => done.SetResult(_page.Evaluate(javaScript)), null);
            return done.Task;
        }

        public void PostWebMessageAsString(string webMessageAsString)
        {
            if (!Settings.IsWebMessageEnabled) return;
            var page = _page;
            Post(() => { if (_page == page) page.Deliver(webMessageAsString); });
        }

        private static bool HasScheme(string uri) => Regex.IsMatch(uri, "^[A-Za-z][A-Za-z0-9+.-]*:");

        private void Post(Action action) => _ui.Post(_ => action(), null);

        private void Load(string uri, Uri parsed)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            var scheme = parsed.Scheme.ToLowerInvariant();
            if (starting.Cancel || scheme is not ("http" or "https" or "about")) return;

            var root = Environment.GetEnvironmentVariable("MAUI_WEBROOT");
            var file = scheme.StartsWith("http") && !string.IsNullOrEmpty(root) ? Path.Combine(root, parsed.Host + ".js") : null;
            var ok = scheme is "about" || File.Exists(file);
            Source = uri;
            _page = new Page(this, scheme.StartsWith("http") ? parsed.Host : "about:blank", ok ? file : null);
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(ok));
        }

        /// <summary>One document: its own Jint realm, its timers and message listeners.</summary>
        private sealed class Page
        {
            private readonly CoreWebView2 _core;
            private readonly string _name;
            private readonly Engine _engine = new();
            private readonly JsValue _api;

            public Page(CoreWebView2 core, string name, string? scriptFile)
            {
                _core = core;
                _name = name;
                lock (core._gate)
                {
                    _engine.SetValue("window", _engine.Global);
                    _api = _engine.Invoke(_engine.Evaluate(Bootstrap),
                        new Action<string, string>(Print), new Func<string>(() => core.Source), new Action<string>(Go),
                        new Action<string>(Posted), new Action<double, double>(Timer));
                    if (scriptFile is not null)
                        Run(() => _engine.Evaluate(File.ReadAllText(scriptFile), Path.GetFileName(scriptFile)));
                }
            }

            public string Evaluate(string script)
            {
                lock (_core._gate)
                {
                    var result = "null";
                    Run(() =>
                    {
                        var value = _engine.Evaluate(script);
                        result = _engine.Invoke(_api.Get("json"), value).AsString();
                    });
                    return result;
                }
            }

            public void Deliver(string message)
            {
                lock (_core._gate) Run(() => _engine.Invoke(_api.Get("deliver"), message));
            }

            private void Run(Action action)
            {
                try
                {
                    action();
                    _engine.Advanced.ProcessTasks();
                }
                catch (Exception e)
                {
                    Print("error", "Uncaught " + e.Message);
                }
            }

            private void Print(string level, string text) =>
                Console.WriteLine(level is "warn" or "error" ? $"[{_name}] {level}: {text}" : $"[{_name}] {text}");

            private void Go(string href) => _core.Navigate(HasScheme(href)
                ? href
                : new Uri(new Uri(_core.Source), href).AbsoluteUri);

            private void Posted(string message)
            {
                if (!_core.Settings.IsWebMessageEnabled) return;
                var args = new CoreWebView2WebMessageReceivedEventArgs(message);
                _core.Post(() => _core.WebMessageReceived?.Invoke(_core, args));
            }

            private void Timer(double id, double ms) =>
                Task.Delay(TimeSpan.FromMilliseconds(Math.Clamp(ms, 0, int.MaxValue))).ContinueWith(_ => _core.Post(() =>
                {
                    if (_core._page == this) lock (_core._gate) Run(() => _engine.Invoke(_api.Get("fire"), id));
                }));
        }
    }

    /// <summary>
    /// Only IsWebMessageEnabled exists here; the real settings class has many more options, and
    /// none of them can be set on this stub.
    /// </summary>
    public sealed class CoreWebView2Settings
    {
        public bool IsWebMessageEnabled { get; set; } = true;
    }

    /// <summary>
    /// Only Uri and Cancel are offered; the real args also carry members such as IsUserInitiated,
    /// IsRedirected and NavigationId, which are absent here.
    /// </summary>
    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;

        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    /// <summary>
    /// Only IsSuccess is offered; the real args also give WebErrorStatus and NavigationId.
    /// </summary>
    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) => IsSuccess = isSuccess;

        public bool IsSuccess { get; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// For a posted object this holds its JSON, which TryGetWebMessageAsString returns; the
        /// real WebView2 throws ArgumentException there, and this stub has no WebMessageAsJson.
        /// </summary>
        private readonly string _message;

        internal CoreWebView2WebMessageReceivedEventArgs(string message) => _message = message;

        /// <summary>The posted string; for a posted object, its JSON.</summary>
        public string TryGetWebMessageAsString() => _message;
    }
}
