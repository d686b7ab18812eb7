// Stand-in for the Windows desktop that shows a MAUI app: a console host. Nothing is drawn; the app runs on one UI thread
// (Dispatching.cs) and is driven by commands, one a line on stdin (EOF = quit):
//   screen      each open window's visible tree: type, x:Name, Text / image file / URL
//   click NAME  raises Clicked on the visible, enabled button with that x:Name (or, lacking one, that Text)
//   wait MS     lets the app run MS milliseconds
//   quit        exits the app
//   other lines JavaScript run in the main window's first web view; its result (JSON) is printed
// In-process use (tests): `var host = ConsoleHost.Start(() => new SipClient.WinUI.App());` starts the app on its own UI
// thread; `await host.CommandAsync("click agreeConsentButton")` runs a command there and returns what it printed;
// `host.InvokeAsync(() => ...)` runs code on the UI thread; `host.Exited` completes when the app quits; Dispose quits it.
// One app at a time per process (Application.Current and friends are static, as in MAUI).
using System.Text;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;

namespace Microsoft.Maui.Hosting;

public sealed class ConsoleHost : IDisposable
{
    readonly TaskCompletionSource _exited = new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal static ConsoleHost? Running { get; private set; }

    public UiThread Ui { get; } = new();

    public Task Exited => _exited.Task;

    internal static void RunConsole(Action<Microsoft.UI.Xaml.ApplicationInitializationCallbackParams> callback)
    {
        var host = new ConsoleHost();
        new Thread(host.ReadStdin) { IsBackground = true, Name = "stdin" }.Start();
        host.Run(callback);
    }

    /// <summary>Starts the app made by <paramref name="create"/> on a new UI thread.</summary>
    public static ConsoleHost Start(Func<Microsoft.UI.Xaml.Application> create)
    {
        var host = new ConsoleHost();
        new Thread(() => host.Run(_ => create())) { IsBackground = true, Name = "UI" }.Start();
        return host;
    }

    void Run(Action<Microsoft.UI.Xaml.ApplicationInitializationCallbackParams> callback)
    {
        Running = this;
        try
        {
            Ui.Run(() =>
            {
                callback(new Microsoft.UI.Xaml.ApplicationInitializationCallbackParams());
                Microsoft.UI.Xaml.Application.Current!.Launch();
            });
        }
        finally
        {
            if (Running == this) Running = null;
            _exited.TrySetResult();
        }
    }

    /// <summary>Closes the windows and ends the UI loop.</summary>
    public void Exit() => Ui.Dispatch(() =>
    {
        try { Application.Current?.CloseAll(); }
        finally { Ui.Stop(); }
    });

    public void Dispose()
    {
        Exit();
        Exited.Wait(TimeSpan.FromSeconds(10));
    }

    public Task<T> InvokeAsync<T>(Func<T> f) => Ui.InvokeAsync(f);

    /// <summary>Runs one console command on the UI thread; returns what it prints.</summary>
    public async Task<string> CommandAsync(string line)
    {
        var run = Ui.InvokeAsync(() => RunAsync(line.Trim()));
        return await Task.WhenAny(run, Exited) == run ? await run : string.Empty;
    }

    void ReadStdin()
    {
        while (Console.ReadLine() is { } line)
        {
            var output = CommandAsync(line).GetAwaiter().GetResult();
            if (output.Length > 0) Console.WriteLine(output);
            if (Exited.IsCompleted) return;
        }
        Exit();
    }

    async Task<string> RunAsync(string line)
    {
        try
        {
            var (cmd, arg) = line.IndexOf(' ') is var i and > 0 ? (line[..i], line[(i + 1)..].Trim()) : (line, "");
            switch (cmd)
            {
                case "": return "";
                case "screen": return Screen();
                case "quit": Exit(); return "";
                case "wait" when int.TryParse(arg, out var ms): await Task.Delay(ms); return "";
                case "click":
                    var button = Visible().OfType<Button>().FirstOrDefault(b => b.StyleId == arg && b.IsEnabled)
                        ?? Visible().OfType<Button>().FirstOrDefault(b => b.Text == arg && b.IsEnabled);
                    if (button == null) return "click: no visible enabled button " + arg;
                    button.SendClicked();
                    return "";
            }
            var main = Application.Current?.Windows.FirstOrDefault();
            var view = main == null ? null : All(main).OfType<WebView>().FirstOrDefault();
            if (view?.Handler is not Microsoft.Maui.Handlers.WebViewHandler handler) return "js: no web view";
            return await handler.ExecuteScriptAsync(line) ?? "js: web view not ready";
        }
        catch (Exception ex)
        {
            return "error: " + ex.Message;
        }
    }

    static IEnumerable<Element> All(Element e) => e.Kids().SelectMany(All).Prepend(e);

    static IEnumerable<Element> Visible() =>
        (Application.Current?.Windows ?? []).SelectMany(VisibleOf);

    static IEnumerable<Element> VisibleOf(Element e) =>
        e is VisualElement { IsVisible: false } ? [] : e.Kids().SelectMany(VisibleOf).Prepend(e);

    static string Screen()
    {
        var sb = new StringBuilder();
        if (Microsoft.Maui.Devices.DeviceDisplay.KeepScreenOn) sb.Append("(screen kept on)\n");
        foreach (var w in Application.Current?.Windows ?? []) Print(sb, w, 0);
        return sb.ToString().TrimEnd();
    }

    static void Print(StringBuilder sb, Element e, int depth)
    {
        if (e is VisualElement { IsVisible: false }) return;
        sb.Append(' ', depth * 2).Append(e is Window ? "window" : e.GetType().Name);
        if (e.StyleId != null) sb.Append(' ').Append(e.StyleId);
        var text = e switch
        {
            Label l => l.Text, Button b => b.Text, Page p => p.Title, Window w => w.Title ?? w.Page?.Title,
            Image i => i.Source?.ToString(), WebView v => v.Source?.ToString(), _ => null
        };
        if (!string.IsNullOrEmpty(text)) sb.Append(" \"").Append(text).Append('"');
        if (e is Window { Width: > 0 } win) sb.Append($" at {win.X},{win.Y} {win.Width}x{win.Height}");
        if (e is VisualElement { IsEnabled: false }) sb.Append(" (disabled)");
        if (e is VisualElement { Opacity: < 1 } o) sb.Append($" (opacity {o.Opacity})");
        sb.Append('\n');
        foreach (var kid in e.Kids()) Print(sb, kid, depth + 1);
    }
}
