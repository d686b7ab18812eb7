/*
 * Drives the app through AppRun and checks four things: the start sequence (shell, main page,
 * screen kept on, a log file); the privacy consent flow with its document overlay; Agree saving
 * consent to preferences.json, and Reject ending the host without saving it; and the maintenance
 * view with Retry. Each test makes its own AppRun and reads the UI as text snapshots from Screen
 * and Run. A second AppRun built from the first models a later start, which is expected to see the
 * consent the first run saved.
 */
using Microsoft.Maui.Controls;
using Xunit;

namespace Tests.SipClient;

[Collection("SipClient app")]
public class StartTests
{
    // The start joins App → AppShell → MainPage, keeps the screen on and writes the Serilog rolling log.
    [Fact]
    public async Task Start_opens_shell_with_main_page_logs_and_keeps_screen_on()
    {
        // The start time is taken before the run begins, so Logged can tell this start's log files
        // apart from older ones.
        var started = DateTime.Now;
        using var run = new AppRun();
        var screen = await run.Screen(s => s.Contains("MainPage"));
        Assert.Contains("(screen kept on)", screen);
        // The window is read on the host through InvokeAsync. Single fails the test unless exactly
        // one window is open.
        var window = await run.Host.InvokeAsync(() => Application.Current!.Windows.Single());
        var shell = Assert.IsType<global::SipClient.AppShell>(window.Page);
        Assert.IsType<global::SipClient.MainPage>(shell.CurrentPage);

        var logs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SipClient", "logs");
        // Logged joins every app-*.log file last written no earlier than two seconds before the
        // test began. The slack lets a file stamped just before started still count.
        string Logged() => string.Concat(new DirectoryInfo(logs).GetFiles("app-*.log")
            .Where(f => f.LastWriteTime >= started.AddSeconds(-2)).Select(f =>
            {
                // FileShare.ReadWrite lets the file be opened while the logger still holds it open
                // for writing.
                using var s = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                return new StreamReader(s).ReadToEnd();
            }));
        // Polls up to 100 times at 50 ms, about five seconds, for the consent line. If the line
        // never appears, the loop just ends and the assertion below decides.
        for (var i = 0; i < 100 && !Logged().Contains("Privacy consent required"); i++) await Task.Delay(50);
        Assert.Contains("=== Application Starting ===", Logged());
    }

    // Consent on first start; documents overlay; Agree persists and loads the web app; later starts skip it.
    [Fact]
    public async Task Consent_documents_agree_persists_and_next_start_skips_it()
    {
        using (var run = new AppRun())
        {
            var screen = await run.Screen(s => s.Contains("privacyConsentView"));
            Assert.DoesNotContain("BridgeWebView", screen);

            await run.Run("click privacyPolicyButton");
            screen = await run.Screen(s => s.Contains("documentView"));
            Assert.Contains("\"隐私政策\"", screen);
            Assert.Contains("https://sip.example/privacy.html", screen);
            await run.Run("click 关闭");
            Assert.DoesNotContain("documentView", await run.Run("screen"));

            // The page script stores location.href in loaded, and the second start reads it back
            // to show which address it opened.
            run.Page("sipapp.example", "var loaded = location.href;");
            await run.Run("click agreeConsentButton");
            screen = await run.Screen(s => s.Contains("BridgeWebView webView"));
            Assert.DoesNotContain("privacyConsentView", screen);
            Assert.Contains("\"sip.privacy.consent.v1\":true", File.ReadAllText(Path.Combine(run.Data, "preferences.json")));
            run.Dispose();

            using var again = new AppRun(run);
            screen = await again.Screen(s => s.Contains("BridgeWebView webView"));
            Assert.DoesNotContain("privacyConsentView", screen);
            // With consent already saved, the second start loads the web app at once, so loaded
            // comes back as a JSON string holding the address with a v query parameter.
            Assert.StartsWith("\"https://sipapp.example/?v=", await again.Run("loaded"));
        }
    }

    [Fact]
    public async Task Reject_quits_without_persisting_consent()
    {
        using var run = new AppRun();
        await run.Screen(s => s.Contains("rejectConsentButton"));
        await run.Run("click rejectConsentButton");
        await run.Host.Exited.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(File.Exists(Path.Combine(run.Data, "preferences.json")));
    }

    // The web app failing to load shows the maintenance view; Retry loads it again, and a page that loads shows.
    [Fact]
    public async Task Failed_load_shows_maintenance_and_retry_loads_the_web_app()
    {
        using var run = new AppRun();
        await run.Screen(s => s.Contains("agreeConsentButton"));
        await run.Run("click agreeConsentButton");
        // Waits until the maintenance view shows and no control is marked disabled, so Retry can
        // be clicked.
        var screen = await run.Screen(s => s.Contains("maintenanceView") && !s.Contains("(disabled)"));
        Assert.DoesNotContain("BridgeWebView", screen);

        // No page was registered for this host before Agree, and that load ended in the
        // maintenance view. Registering one now lets Retry succeed, and ok proves the page ran.
        run.Page("sipapp.example", "var ok = 1;");
        await run.Run("click retryButton");
        screen = await run.Screen(s => s.Contains("BridgeWebView webView"));
        Assert.DoesNotContain("maintenanceView", screen);
        Assert.Equal("1", await run.Run("ok"));
    }
}
