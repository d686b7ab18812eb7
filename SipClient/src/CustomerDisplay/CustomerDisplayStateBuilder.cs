/*
 * Serializes window and settings state into a customerDisplay.state JSON event. The host fills a
 * CustomerDisplayStateInput record with availability, device and shop flags, the current state,
 * the list of screens, the resolved target screen, and slideshow and timing settings. Build copies
 * these into one object with nested displays and slideshow sections. Null string fields fall back
 * to empty text or the automatic display constant, so the output keeps a fixed shape.
 */
using System.Text;
using System.Text.Json;

namespace SipClient.CustomerDisplay;

/// <summary>运行屏窗口状态输入，由宿主按当前 UI/设备/设置组装。</summary>
public sealed record CustomerDisplayStateInput(
    bool Available,
    bool DeviceEnabled,
    bool DebugOverride,
    string DeviceDisplayId,
    bool ShopShowPayInfo,
    bool ShopShowPayInfoReceived,
    CustomerDisplayState State,
    string Reason,
    IReadOnlyList<CustomerDisplayScreen> Displays,
    string ResolvedDisplayId,
    string SlideshowFolder,
    bool SlideshowEnabled,
    int SlideshowImageCount,
    int SlideshowIntervalSeconds,
    bool SlideshowShuffle,
    int IdleDelaySeconds,
    int ThanksSeconds,
    bool ShowMember);

/// <summary>拼装 `customerDisplay.state` 事件。</summary>
public static class CustomerDisplayStateBuilder
{
    /// <summary>拼装 <c>customerDisplay.state</c> 事件 JSON。</summary>
    public static string Build(CustomerDisplayStateInput input)
    {
        // A null record is rejected at once rather than failing partway through the writes.
        ArgumentNullException.ThrowIfNull(input);

        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteString("type", "customerDisplay.state");
            writer.WriteBoolean("available", input.Available);
            writer.WriteBoolean("deviceEnabled", input.DeviceEnabled);
            writer.WriteBoolean("debugOverride", input.DebugOverride);
            // A null device display id is reported as CustomerDisplayOptions.DisplayAuto, unlike
            // the other strings, which become empty.
            writer.WriteString("deviceDisplayId", input.DeviceDisplayId ?? CustomerDisplayOptions.DisplayAuto);
            writer.WriteBoolean("shopShowPayInfo", input.ShopShowPayInfo);
            writer.WriteBoolean("shopShowPayInfoReceived", input.ShopShowPayInfoReceived);
            // Derived from the state rather than from DeviceEnabled: only Hidden gives false.
            writer.WriteBoolean("enabled", input.State != CustomerDisplayState.Hidden);
            writer.WriteString("reason", input.Reason ?? string.Empty);
            // Reuses the render writer's mapping; Hidden has no case there, so it reports
            // "welcome" while enabled is false.
            writer.WriteString("running", CustomerDisplayRenderWriter.ModeOf(input.State));
            writer.WriteStartArray("displays");
            // Displays has no null fallback, so the input must carry a list; an empty one gives
            // "displays": [].
            foreach (var display in input.Displays)
            {
                writer.WriteStartObject();
                writer.WriteString("id", display.Id);
                writer.WriteString("name", display.Name);
                writer.WriteNumber("width", display.Width);
                writer.WriteNumber("height", display.Height);
                writer.WriteBoolean("primary", display.IsPrimary);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteString("resolvedDisplayId", input.ResolvedDisplayId ?? string.Empty);
            writer.WriteStartObject("slideshow");
            writer.WriteString("folder", input.SlideshowFolder ?? string.Empty);
            writer.WriteBoolean("enabled", input.SlideshowEnabled);
            writer.WriteNumber("imageCount", input.SlideshowImageCount);
            writer.WriteNumber("intervalSeconds", input.SlideshowIntervalSeconds);
            writer.WriteBoolean("shuffle", input.SlideshowShuffle);
            writer.WriteEndObject();
            writer.WriteNumber("idleDelaySeconds", input.IdleDelaySeconds);
            writer.WriteNumber("thanksSeconds", input.ThanksSeconds);
            writer.WriteBoolean("showMember", input.ShowMember);
            writer.WriteEndObject();
        }
        // The buffer is read after the writer's using block so that the writer's pending output
        // has been flushed into it.
        return Encoding.UTF8.GetString(buffer.ToArray());
    }
}
