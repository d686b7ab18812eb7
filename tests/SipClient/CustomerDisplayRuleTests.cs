using System.Text.Json.Nodes;
using Microsoft.Maui.Controls;
using SipClient.CustomerDisplay;
using Xunit;

namespace Tests.SipClient;

/// <summary>The rules the customer display rests on: the state machine's priorities, snapshot parsing, render privacy, the slideshow list.</summary>
[Collection("SipClient app")]
public class CustomerDisplayRuleTests
{
    /// <summary>
    /// Stands in for the display hardware. ShowAsync succeeds when a secondary display exists or
    /// the placement forces it, so "forceSecondary" with no display still reaches Order.
    /// </summary>
    sealed class Surface(bool available) : ICustomerDisplaySurface
    {
        public bool IsAvailable => available;
        public string? CurrentDisplayId => null;
        public IReadOnlyList<CustomerDisplayScreen> Enumerate() => [];
        public Task<bool> ShowAsync(View content, CustomerDisplayPlacement placement, CancellationToken ct = default) =>
            Task.FromResult(available || placement.ForceSecondary);
        public Task HideAsync() => Task.CompletedTask;
    }

    /// <summary>
    /// Does nothing, so each case is judged only by the service's State and Reason.
    /// </summary>
    sealed class FakeView : ICustomerDisplayView
    {
        public View SurfaceContent { get; } = new ContentView();
        public Task PushAsync(string renderJson) => Task.CompletedTask;
        public void ShowWeb() { }
        public void ShowNative(CustomerDisplayState state, string? shopName, IReadOnlyList<string>? slideshowImages, int intervalSeconds) { }
    }

    /// <summary>
    /// All three snapshots share orderSn A1, so Paid and Cleared follow the same order. The one
    /// case using B2 pays a different order.
    /// </summary>
    const string Items = "snap:{\"orderSn\":\"A1\",\"items\":[{\"name\":\"Tea\",\"count\":1}]}";
    const string Paid = "snap:{\"orderSn\":\"A1\",\"items\":[{\"name\":\"Tea\",\"count\":1}],\"payState\":\"paid\"}";
    const string Cleared = "snap:{\"orderSn\":\"A1\",\"items\":[]}";

    // Steps (joined by |): set:/config:/snap: JSON, handed to the service as the bridge hands it.
    [Theory]
    [InlineData(true, Items, "Hidden", "device-off")]
    [InlineData(true, "set:{\"enabled\":true,\"displayId\":\"none\"}|" + Items, "Hidden", "device-off")]
    [InlineData(false, "set:{\"enabled\":true}|" + Items, "Hidden", "no-display")]
    [InlineData(false, "set:{\"enabled\":true,\"forceSecondary\":true}|" + Items, "Order", "")]
    [InlineData(true, "set:{\"enabled\":true}|config:{\"showPayInfo\":false}|" + Items, "Welcome", "shop-payinfo-off")]
    [InlineData(true, "set:{\"enabled\":true}|" + Items + "|" + Paid, "Thanks", "")]
    [InlineData(true, "set:{\"enabled\":true,\"thanksSeconds\":0}|" + Items + "|" + Paid, "Welcome", "")]
    [InlineData(true, "set:{\"enabled\":true}|" + Items + "|snap:{\"orderSn\":\"B2\",\"payState\":\"paid\"}", "Welcome", "")]
    [InlineData(true, "set:{\"enabled\":true}|" + Items + "|" + Cleared, "Order", "")]
    [InlineData(true, "set:{\"enabled\":true,\"idleDelaySeconds\":0}|" + Items + "|" + Cleared, "Welcome", "")]
    public async Task State_machine_priorities(bool secondaryDisplay, string steps, string state, string reason)
    {
        // A fresh temp folder per case keeps one case from reading what another stored.
        Environment.SetEnvironmentVariable("MAUI_APPDATA", Directory.CreateTempSubdirectory("cd-").FullName);
        using var service = new CustomerDisplayService(new Surface(secondaryDisplay)) { Presentation = new FakeView() };
        foreach (var step in steps.Split('|'))
        {
            // Splits at the first ':' only, so the colons inside the JSON stay in the payload.
            var (kind, json) = (step[..step.IndexOf(':')], step[(step.IndexOf(':') + 1)..]);
            await (kind switch
            {
                "set" => service.SetOptionsAsync(json),
                "config" => service.HandleConfigAsync(json),
                _ => service.HandleSnapshotAsync(json)
            });
        }
        // Compared as one tuple so a failure shows both state and reason.
        Assert.Equal((state, reason), (service.State.ToString(), service.Reason));
    }

    [Theory]
    [InlineData("")]
    [InlineData("not json")]
    [InlineData("[{\"name\":\"Tea\"}]")]
    public async Task Bad_snapshot_json_is_refused(string json)
    {
        // Empty text, non-JSON and a top-level array all parse to null. The service then answers
        // ok = False rather than throwing.
        Assert.Null(CustomerDisplaySnapshot.Parse(json));
        Environment.SetEnvironmentVariable("MAUI_APPDATA", Directory.CreateTempSubdirectory("cd-").FullName);
        using var service = new CustomerDisplayService();
        Assert.Contains("ok = False", (await service.HandleSnapshotAsync(json)).ToString());
    }

    [Fact]
    public void Snapshot_skips_unnamed_items_and_reads_loose_values()
    {
        // The empty name and the bare 5 are skipped. "2.5" is read as 2.5 and a null price as 0.
        // "PAID" becomes "paid". A member with only a level is dropped.
        var s = CustomerDisplaySnapshot.Parse(
            "{\"items\":[{\"name\":\"\"},5,{\"name\":\"Tea\",\"count\":\"2.5\",\"price\":null}],\"receivable\":\"7.5\",\"payState\":\"PAID\",\"member\":{\"level\":\"Gold\"}}")!;
        Assert.Equal(("Tea", 2.5m, 0m), (s.Items.Single().Name, s.Items[0].Count, s.Items[0].Price));
        Assert.Equal((7.5m, "paid", true), (s.Receivable, s.PayState, s.IsPaid));
        Assert.Null(s.Member);
    }

    // Privacy: the member only when showMember; the pay QR only while unpaid; no order outside order/thanks.
    [Theory]
    [InlineData(CustomerDisplayState.Order, true, "unpaid", true, true)]
    [InlineData(CustomerDisplayState.Order, false, "paying", false, true)]
    [InlineData(CustomerDisplayState.Thanks, true, "paid", true, false)]
    public void Render_payload_privacy(CustomerDisplayState state, bool showMember, string payState, bool member, bool qr)
    {
        // $$ keeps single braces as JSON text; only {{payState}} is filled in.
        var snapshot = CustomerDisplaySnapshot.Parse($$"""
            {"orderSn":"A1","items":[{"name":"Tea"}],"payState":"{{payState}}","member":{"nameMasked":"Z**","level":"Gold"},
             "payQr":{"methodId":"wx","content":"wx://1","amount":6} }
            """);
        // Member appears only with showMember, the QR only when not paid ("paying" still shows
        // it), and orderSn always.
        var order = JsonNode.Parse(CustomerDisplayRenderWriter.Build(state, "Shop", snapshot, showMember))!["order"]!;
        Assert.Equal((member, qr), (order["member"] is not null, order["payQr"] is not null));
        Assert.Equal("A1", (string?)order["orderSn"]);

        // Idle carries no order even with showMember true.
        var idle = JsonNode.Parse(CustomerDisplayRenderWriter.Build(CustomerDisplayState.Idle, "Shop", snapshot, true))!;
        Assert.Equal("idle", (string?)idle["mode"]);
        Assert.Null(idle["order"]);
    }

    [Fact]
    public void Slideshow_keeps_images_in_natural_order()
    {
        // Only image extensions are kept, in any case and with a query string. Empty, .txt and
        // .mp4 are dropped, and numbers sort by value: img1 < img2 < img10.
        string[] files = ["b/img10.PNG", "b/img2.jpg", "b/notes.txt", "b/img002.webp?v=3", "b/img1.gif", "", "b/a.jpeg", "b/clip.mp4"];
        string[] expected = ["b/a.jpeg", "b/img1.gif", "b/img2.jpg", "b/img002.webp?v=3", "b/img10.PNG"];
        Assert.Equal(expected, SlideshowPlaylist.Build(files, shuffle: false));
        // Sorting both sides checks that a shuffle keeps the same set. Random(1) makes it
        // repeatable.
        Assert.Equal(expected.Order(), SlideshowPlaylist.Build(files, shuffle: true, new Random(1)).Order());
        Assert.Empty(SlideshowPlaylist.Build(null, false));
    }
}
