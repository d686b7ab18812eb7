/*
 * Holds the fixed web addresses the app uses: the web app and its customer display page, the
 * privacy policy and user agreement links carrying one shared version query, and a list of
 * permitted origins with a matcher for them.
 */
namespace SipClient;

/// <summary>
/// External business endpoints and the allowed web origins.
/// </summary>
internal static class AppEndpoints
{
    public const string WebAppBaseUrl = "https://webapp.example";

    public static readonly string[] AllowedOrigins =
    {
        "https://webapp.example",
        "https://webapp.example",
        "http://192.168.0.112:5088",
        "http://localhost",
    };

    /// <summary>Bundled H5 customer display page URL.</summary>
    public const string CustomerDisplayUrl = $"{WebAppBaseUrl}/customer-display.html";

    // ─── 官网法务文档 ────────────────
    public const string LegalDocsBaseUrl = "https://legal.example";

    /// <summary>两份协议当前统一版本号。</summary>
    public const string LegalDocsVersion = "1.0";

    /// <summary>隐私政策地址。</summary>
    public const string PrivacyPolicyUrl = $"{LegalDocsBaseUrl}/privacy.html?v={LegalDocsVersion}";

    /// <summary>用户协议地址。</summary>
    public const string UserAgreementUrl = $"{LegalDocsBaseUrl}/user-agreement.html?v={LegalDocsVersion}";

    /// <summary>
    /// An origin passes if, once trimmed, it equals a listed entry ignoring case, or extends an
    /// entry with a port or path; blank input is refused.
    /// </summary>
    public static bool IsAllowedOrigin(string origin)
    {
        if (string.IsNullOrWhiteSpace(origin)) return false;
        var trimmed = origin.Trim();
        foreach (var allowed in AllowedOrigins)
        {
            if (trimmed.Equals(allowed, StringComparison.OrdinalIgnoreCase)) return true;
            if (trimmed.Length > allowed.Length
                && trimmed.StartsWith(allowed, StringComparison.OrdinalIgnoreCase)
                && (trimmed[allowed.Length] == ':' || trimmed[allowed.Length] == '/'))
                return true;
        }
        return false;
    }
}
