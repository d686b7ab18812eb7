/*
 * Declares the shared vocabulary of the customer display: an enum for what its window currently
 * holds, and lowercase string constants for payment states and reasons, which any comparison must
 * match in exact spelling.
 */
using System.Text.Json.Serialization;

namespace SipClient.CustomerDisplay;

/// <summary>
/// 顾客屏当前承载的内容。
/// </summary>
public enum CustomerDisplayState
{
    /// <summary>顾客屏窗口没显示。</summary>
    Hidden,
    /// <summary>欢迎页。</summary>
    Welcome,
    /// <summary>订单页（购物车）。</summary>
    Order,
    /// <summary>致谢页。</summary>
    Thanks,
    /// <summary>其它情况。</summary>
    Idle
}

/// <summary>
/// 顾客屏的支付状态词表。
/// </summary>
public static class CustomerDisplayPayStates
{
    public const string Unpaid = "unpaid";
    public const string Paying = "paying";
    public const string Paid = "paid";
}

/// <summary>
/// 顾客屏的原因词表。
/// </summary>
public static class CustomerDisplayReasons
{
    public const string None = "";
    public const string DeviceOff = "device-off";
    public const string NoDisplay = "no-display";
    public const string ShopPayInfoOff = "shop-payinfo-off";
}
