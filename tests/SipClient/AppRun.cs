using Microsoft.Maui.Hosting;
using Xunit;

namespace Tests.SipClient;

/// <summary>The app's tests share process-wide state (MAUI_* settings, Application.Current): they run alone, in order.</summary>
[CollectionDefinition("SipClient app", DisableParallelization = true)]
public sealed class SipClientAppCollection { }

/// <summary>
/// SipClient started as Windows starts it (WinUI App → MauiProgram → App → AppShell → MainPage) on the stand-in console
/// host, with its own app data folder and web root (page scripts HOST.js); driven by the host's console commands.
/// </summary>
public sealed class AppRun : IDisposable
{
    public string Data { get; }
    public string Web { get; }
    public ConsoleHost Host { get; private set; } = null!;

    public AppRun(AppRun? previous = null)
    {
        var root = previous == null ? Directory.CreateTempSubdirectory("sipclient-").FullName : null;
        Data = previous?.Data ?? Directory.CreateDirectory(Path.Combine(root!, "data")).FullName;
        Web = previous?.Web ?? Directory.CreateDirectory(Path.Combine(root!, "web")).FullName;
        Environment.SetEnvironmentVariable("MAUI_APPDATA", Data);
        Environment.SetEnvironmentVariable("MAUI_WEBROOT", Web);
        Host = ConsoleHost.Start(() => new global::SipClient.WinUI.App());
    }

    public void Page(string host, string script) => File.WriteAllText(Path.Combine(Web, host + ".js"), script);

    public Task<string> Run(string command) => Host.CommandAsync(command);

    /// <summary>Polls <c>screen</c> until it shows what <paramref name="until"/> wants (10 s at most).</summary>
    public async Task<string> Screen(Func<string, bool> until)
    {
        var screen = "";
        for (var end = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < end; await Task.Delay(50))
            if (until(screen = await Run("screen"))) return screen;
        Assert.Fail("screen never showed what was awaited:\n" + screen);
        return screen;
    }

    public void Dispose() => Host.Dispose();
}
