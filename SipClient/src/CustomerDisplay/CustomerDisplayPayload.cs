/*
 * Plain init-only data holders for the customer display: a cart line, a member entry, a payment
 * entry and a payment QR code. String properties start as empty rather than null, and decimal
 * amounts start at zero when they are not set.
 */
namespace SipClient.CustomerDisplay;

/// <summary>购物车单行。</summary>
public sealed class CustomerDisplayItem
{
    public string Name { get; init; } = string.Empty;
    public string Unit { get; init; } = string.Empty;
    public decimal Count { get; init; }
    public decimal Price { get; init; }
    public decimal Amount { get; init; }
    public string Memo { get; init; } = string.Empty;
}

/// <summary>会员信息。</summary>
public sealed class CustomerDisplayMember
{
    public string NameMasked { get; init; } = string.Empty;
    public string Level { get; init; } = string.Empty;
}

/// <summary>支付明细。</summary>
public sealed class CustomerDisplayPayment
{
    public string Name { get; init; } = string.Empty;
    public decimal Amount { get; init; }
    public decimal Change { get; init; }
}

/// <summary>支付二维码。</summary>
public sealed class CustomerDisplayPayQr
{
    public string MethodId { get; init; } = string.Empty;
    public string MethodName { get; init; } = string.Empty;
    public string Content { get; init; } = string.Empty;
    public decimal Amount { get; init; }
}
