#if WINDOWS
namespace SipClient;

/// <summary>
/// 客户端平台标识，以及往 UA 追加的品牌后缀。
/// </summary>
internal static class ClientPlatformInfo
{
    public const string AppName = "SipClient";

    /// <summary>client= 参数 / UA 标识里的设备平台名。</summary>
    public static string PlatformKey => "Windows";

    /// <summary>版本号（取自应用清单 &lt;ApplicationDisplayVersion&gt;）。</summary>
    public static string Version
    {
        get
        {
            try
            {
                var v = Microsoft.Maui.ApplicationModel.AppInfo.Current.VersionString;
                return string.IsNullOrWhiteSpace(v) ? "0" : v.Trim();
            }
            catch
            {
                return "0";
            }
        }
    }

    /// <summary>UA 追加的品牌后缀，形如 "SipClient/1.0.6 (Windows)"。</summary>
    public static string UserAgentMarker => $"{AppName}/{Version} ({PlatformKey})";

    /// <summary>
    /// 把品牌后缀追加到基础 UA 后面；若 UA 已含 SipClient/ 标识则原样返回（幂等）。
    /// </summary>
    public static string AppendUserAgentMarker(string? userAgent)
    {
        if (!string.IsNullOrWhiteSpace(userAgent) &&
            userAgent.Contains($"{AppName}/", StringComparison.OrdinalIgnoreCase))
            return userAgent;
        return string.IsNullOrWhiteSpace(userAgent)
            ? UserAgentMarker
            : userAgent.TrimEnd() + " " + UserAgentMarker;
    }
}
#endif
