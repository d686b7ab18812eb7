using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace Tests.SipClient;

/// <summary>
/// The customer display through the app: the main page's bridge (console lines calling <c>__mauiBridge.invoke</c>) → CustomerDisplayService →
/// its window on the displays of MAUI_DISPLAYS; the display page is stubs/web/pos-display.example.js, whose console
/// lines (captured from stdout) say which renders it received.
/// </summary>
[Collection("SipClient app")]
public class CustomerDisplayTests
{
    /// <summary>
    /// r[m] is reset to null before each call, so an earlier reply to the same method is never read
    /// as this one.
    /// </summary>
    const string MainPageScript = """
        var r = {};
        function call(m, p) { r[m] = null; __mauiBridge.invoke(m, p).then(function (x) { r[m] = JSON.stringify(x); }); }
        """;

    /// <summary>
    /// Captures stdout, where the display page's console lines appear. Dispose restores it.
    /// </summary>
    sealed class DisplayRun : IDisposable
    {
        readonly TextWriter _stdout = Console.Out;
        readonly StringWriter _log = new();
        public readonly AppRun App;
        public readonly string Images = Directory.CreateTempSubdirectory("slides-").FullName;

        public DisplayRun(string displays, bool displayPage)
        {
            // Four files but three images. notes.txt is ignored, hence count 3 later.
            foreach (var f in new[] { "10.png", "2.jpg", "1.png", "notes.txt" }) File.WriteAllText(Path.Combine(Images, f), "");
            // Set before AppRun is created; Dispose clears them so later tests in the collection
            // start without them.
            Environment.SetEnvironmentVariable("MAUI_DISPLAYS", displays);
            Environment.SetEnvironmentVariable("MAUI_PICKED_FOLDER", Images);
            // Redirected before the app starts so its first page lines land in the capture.
            Console.SetOut(_log);
            App = new AppRun();
            App.Page("sipapp.example", MainPageScript);
            if (displayPage) App.Page("pos-display.example", File.ReadAllText(Path.Combine(RepoRoot(), "stubs/web/pos-display.example.js")));
        }

        /// <summary>
        /// Walks up from the test output folder. If no ancestor holds stubs/web, dir becomes null
        /// and the loop fails.
        /// </summary>
        static string RepoRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir!.FullName, "stubs", "web"))) dir = dir.Parent;
            return dir.FullName;
        }

        public async Task Start()
        {
            // Consent must be agreed before the main page's web view appears.
            await App.Screen(s => s.Contains("agreeConsentButton"));
            await App.Run("click agreeConsentButton");
            await App.Screen(s => s.Contains("BridgeWebView webView \"https://sipapp"));
        }

        /// <summary>Invokes a bridge method from the main page; its reply (10 s at most).</summary>
        public async Task<JsonNode> Call(string method, string payload = "{}")
        {
            await App.Run($"call('{method}', {payload})");
            // Polls every 50 ms for 10 s. A pending call reads as null.
            for (var end = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < end; await Task.Delay(50))
                if (JsonSerializer.Deserialize<string?>(await App.Run($"r['{method}']")) is { } reply) return JsonNode.Parse(reply)!;
            throw new TimeoutException(method + " never replied");
        }

        /// <summary>
        /// The state arrives as a JSON string inside the reply, so it is parsed a second time.
        /// </summary>
        public async Task<JsonNode> State(string method = "customerDisplay.status") =>
            JsonNode.Parse((string)(await Call(method))["state"]!)!;

        string Logged() { lock (Console.Out) return _log.ToString(); }

        /// <summary>Waits for the display page to log a line holding <paramref name="text"/>.</summary>
        public async Task<string> Rendered(string text)
        {
            // Only the display page's render lines count, not other output.
            for (var end = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < end; await Task.Delay(50))
                if (Logged().Split('\n').FirstOrDefault(l => l.StartsWith("[pos-display.example] render") && l.Contains(text)) is { } line)
                    return line;
            Assert.Fail("the display page never logged " + text + ":\n" + Logged());
            return "";
        }

        public void Dispose()
        {
            // The app is disposed before stdout is restored, so its last lines still go to the
            // capture.
            App.Dispose();
            Console.SetOut(_stdout);
            Environment.SetEnvironmentVariable("MAUI_DISPLAYS", null);
            Environment.SetEnvironmentVariable("MAUI_PICKED_FOLDER", null);
        }
    }

    // Enable → window on the secondary display, page ready → renders; config, order, thanks, slideshow, status, disable.
    [Fact]
    public async Task Customer_display_follows_the_shop_on_the_secondary_display()
    {
        // Two displays side by side, so the second starts at x = 1920: a window at 1920,0 sized
        // 1280x800.
        using var run = new DisplayRun("1920x1080,1280x800", displayPage: true);
        await run.Start();
        var display = "window \"顾客屏\" at 1920,0 1280x800";

        Assert.Equal("welcome", (string?)(await run.State("customerDisplay.enable"))["running"]);
        await run.App.Screen(s => s.Contains(display) && s.Contains("welcomeLayer"));
        await run.Call("customerDisplay.config", "{shopName:'Tea House'}");
        await run.App.Screen(s => s.Contains("welcomeShopLabel \"Tea House\""));
        // One thanks second and a 3 s interval keep the waits below short.
        await run.Call("customerDisplay.set", "{thanksSeconds:1, slideshow:{intervalSeconds:3}}");

        // the user closes the window: the order opens it again
        await run.App.Host.InvokeAsync(() => { var app = Microsoft.Maui.Controls.Application.Current!; app.CloseWindow(app.Windows[1]); return 0; });
        await run.App.Screen(s => !s.Contains("顾客屏"));

        const string order = "orderSn:'A1', items:[{name:'Tea',count:2,price:3,amount:6}], receivable:6, member:{nameMasked:'Z**',level:'Gold'}";
        await run.Call("customerDisplay.snapshot", "{" + order + ", payQr:{methodId:'wx',content:'wx://1',amount:6}}");
        Assert.Contains("shop=Tea House order=A1 items=1 receivable=6 payState=unpaid member={\"nameMasked\":\"Z**\",\"level\":\"Gold\"} payQr=wx://1",
            await run.Rendered("render order"));
        // Once the page renders, the web view replaces the native welcome layer.
        var screen = await run.App.Screen(s => s.Contains("BridgeWebView webView \"https://pos-display.example/customer-display.html"));
        Assert.DoesNotContain("welcomeLayer", screen);

        await run.Call("customerDisplay.snapshot", "{" + order + ", payState:'paid', payQr:{content:'wx://1'}}");
        Assert.Contains("order=A1 items=1 receivable=6 payState=paid", await run.Rendered("render thanks"));
        // ThanksSeconds is 1, so the welcome returns a second after payment.
        await run.App.Screen(s => s.Contains("welcomeLayer")); // back after ThanksSeconds

        // The picked folder comes from MAUI_PICKED_FOLDER.
        var picked = await run.Call("customerDisplay.pickFolder");
        Assert.Equal(3, (int)picked["count"]!);
        // 1.png shows first and 2.jpg next after the 3 s interval; 10.png sorts last by value.
        await run.App.Screen(s => s.Contains($"imageA \"{run.Images}/1.png\""));
        await run.App.Screen(s => s.Contains($"imageB \"{run.Images}/2.jpg\"")); // the slideshow timer advanced

        var state = await run.State();
        // "2" is the second display of MAUI_DISPLAYS.
        Assert.Equal(("idle", "2", 3), ((string?)state["running"], (string?)state["resolvedDisplayId"], (int)state["slideshow"]!["imageCount"]!));

        state = await run.State("customerDisplay.disable");
        Assert.Equal("device-off", (string?)state["reason"]);
        await run.App.Screen(s => !s.Contains("顾客屏"));
    }

    // One display: hidden with no-display, unless forced onto the primary; a missing page leaves the native content up.
    [Fact]
    public async Task One_display_hides_unless_forced_and_a_missing_page_keeps_native_content()
    {
        using var run = new DisplayRun("1920x1080", displayPage: false);
        await run.Start();

        // With one display, enable reports not enabled with no-display and opens no window.
        var state = await run.State("customerDisplay.enable");
        Assert.Equal((false, "no-display"), ((bool)state["enabled"]!, (string?)state["reason"]));
        Assert.DoesNotContain("顾客屏", await run.App.Run("screen"));

        // Serialize quotes and escapes the path for the script. forceSecondary puts the window on
        // the only display at 0,0.
        await run.Call("customerDisplay.set", $"{{forceSecondary:true, slideshow:{{folder:{JsonSerializer.Serialize(run.Images)}}}}}");
        await run.App.Screen(s => s.Contains("window \"顾客屏\" at 0,0 1920x1080") && s.Contains("imageA"));
        // No display page is served, so after 300 ms the native slideshow must still be up.
        await run.App.Run("wait 300");
        var screen = await run.App.Run("screen");
        Assert.Contains($"imageA \"{run.Images}/1.png\"", screen);
        Assert.DoesNotContain("pos-display", screen);

        // An empty folder ends the slideshow; the welcome layer returns.
        await run.Call("customerDisplay.set", "{slideshow:{folder:''}}");
        screen = await run.App.Screen(s => s.Contains("welcomeLayer"));
        Assert.DoesNotContain("pos-display", screen);
    }
}
