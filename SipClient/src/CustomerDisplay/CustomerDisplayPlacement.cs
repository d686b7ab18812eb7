namespace SipClient.CustomerDisplay;

/// <summary>顾客屏放在哪块屏幕上：指定屏幕 ID，或强制放到副屏。</summary>
public sealed record CustomerDisplayPlacement(string? DisplayId, bool ForceSecondary);
