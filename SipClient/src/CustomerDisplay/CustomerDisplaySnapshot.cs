/*
 * Turns a pushed JSON checkout message into an immutable CustomerDisplaySnapshot, tolerating
 * missing or mistyped fields instead of failing. Parse walks the root object with small readers.
 * ReadString and ReadDecimal fall back to an empty string or zero, TryGetObjectArray accepts only
 * arrays, and NormalizePayState reduces the pay state to one of three constants. Items without a
 * name are skipped, and a member without a masked name or a QR without content is left null. Blank
 * input, a non-object root or any exception during parsing yields null, and only the exception
 * case is logged.
 */
using System.Text.Json;
using Serilog;

namespace SipClient.CustomerDisplay;

/// <summary>
/// 运行屏收到的一笔订单快照。
/// 解析失败返回 null —— 数据一旦损坏就忽略本次推送，不崩屏。
/// </summary>
public sealed class CustomerDisplaySnapshot
{
    public string OrderSn { get; init; } = string.Empty;
    public string ShopName { get; init; } = string.Empty;
    public IReadOnlyList<CustomerDisplayItem> Items { get; init; } = Array.Empty<CustomerDisplayItem>();
    public decimal TotalCount { get; init; }
    public decimal TotalPrice { get; init; }
    public decimal TotalDiscount { get; init; }
    public string DiscountName { get; init; } = string.Empty;
    public decimal Receivable { get; init; }
    public CustomerDisplayMember? Member { get; init; }
    public IReadOnlyList<CustomerDisplayPayment> Payments { get; init; } = Array.Empty<CustomerDisplayPayment>();
    /// <summary>
    /// Defaults to unpaid, and Parse also maps any unrecognised value to unpaid.
    /// </summary>
    public string PayState { get; init; } = CustomerDisplayPayStates.Unpaid;      // unpaid / paying / paid
    public CustomerDisplayPayQr? PayQr { get; init; }
    /// <summary>
    /// Set to local time when the object is created; Parse assigns it explicitly at the moment of
    /// parsing.
    /// </summary>
    public DateTimeOffset ReceivedAt { get; init; } = DateTimeOffset.Now;

    public bool HasItems => Items.Count > 0;
    /// <summary>
    /// The comparison ignores case, so it also holds for snapshots built outside Parse that spell
    /// the state in a different case.
    /// </summary>
    public bool IsPaid => string.Equals(PayState, CustomerDisplayPayStates.Paid, StringComparison.OrdinalIgnoreCase);

    public static CustomerDisplaySnapshot? Parse(string json)
    {
        // Blank input is rejected before JsonDocument.Parse, which would otherwise throw and log a
        // warning.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A root that is an array or a scalar, such as [] or 42, returns null without a log
            // entry.
            if (root.ValueKind != JsonValueKind.Object) return null;

            var items = new List<CustomerDisplayItem>();
            if (TryGetObjectArray(root, "items", out var itemsEl))
            {
                foreach (var el in itemsEl.EnumerateArray())
                {
                    // Non-object entries and nameless items are skipped one by one, so one bad
                    // line does not discard the order; [{"name":""},{"name":"Tea","count":2}]
                    // keeps only Tea.
                    if (el.ValueKind != JsonValueKind.Object) continue;
                    var name = ReadString(el, "name");
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    items.Add(new CustomerDisplayItem
                    {
                        Name = name,
                        Count = ReadDecimal(el, "count"),
                        Price = ReadDecimal(el, "price"),
                        Amount = ReadDecimal(el, "amount"),
                        Unit = ReadString(el, "unit"),
                        Memo = ReadString(el, "memo")
                    });
                }
            }

            CustomerDisplayMember? member = null;
            // A member object whose nameMasked is blank is dropped entirely, even if level is
            // present.
            if (root.TryGetProperty("member", out var memberEl) && memberEl.ValueKind == JsonValueKind.Object)
            {
                var nameMasked = ReadString(memberEl, "nameMasked");
                if (!string.IsNullOrWhiteSpace(nameMasked))
                    member = new CustomerDisplayMember { NameMasked = nameMasked, Level = ReadString(memberEl, "level") };
            }

            var payments = new List<CustomerDisplayPayment>();
            if (TryGetObjectArray(root, "payments", out var paymentsEl))
            {
                foreach (var el in paymentsEl.EnumerateArray())
                {
                    if (el.ValueKind != JsonValueKind.Object) continue;
                    payments.Add(new CustomerDisplayPayment
                    {
                        Name = ReadString(el, "name"),
                        Amount = ReadDecimal(el, "amount"),
                        Change = ReadDecimal(el, "change")
                    });
                }
            }

            CustomerDisplayPayQr? payQr = null;
            if (root.TryGetProperty("payQr", out var payQrEl) && payQrEl.ValueKind == JsonValueKind.Object)
            {
                var content = ReadString(payQrEl, "content");
                // Without non-blank content the QR cannot be shown, so payQr stays null.
                if (!string.IsNullOrWhiteSpace(content))
                    payQr = new CustomerDisplayPayQr
                    {
                        MethodId = ReadString(payQrEl, "methodId"),
                        MethodName = ReadString(payQrEl, "methodName"),
                        Content = content,
                        Amount = ReadDecimal(payQrEl, "amount")
                    };
            }

            // Every root field has a default, so {} parses into an empty snapshot with zero totals
            // and the unpaid state rather than null.
            return new CustomerDisplaySnapshot
            {
                OrderSn = ReadString(root, "orderSn"),
                ShopName = ReadString(root, "shopName"),
                Items = items,
                TotalCount = ReadDecimal(root, "totalCount"),
                TotalPrice = ReadDecimal(root, "totalPrice"),
                TotalDiscount = ReadDecimal(root, "totalDiscount"),
                DiscountName = ReadString(root, "discountName"),
                Receivable = ReadDecimal(root, "receivable"),
                Member = member,
                Payments = payments,
                PayState = NormalizePayState(ReadString(root, "payState")),
                PayQr = payQr,
                ReceivedAt = DateTimeOffset.Now
            };
        }
        catch (Exception ex)
        {
            // Catches anything thrown while parsing, including malformed JSON from
            // JsonDocument.Parse and a failed number cast in ReadDecimal, and reports it at
            // warning level.
            Log.Warning(ex, "[CustomerDisplay] 快照解析失败，本次忽略");
            return null;
        }
    }

    /// <summary>
    /// Matching ignores case, and every other value, including an empty string, maps to Unpaid:
    /// "PAID" gives Paid, "refunded" gives Unpaid.
    /// </summary>
    private static string NormalizePayState(string raw) =>
        string.Equals(raw, CustomerDisplayPayStates.Paid, StringComparison.OrdinalIgnoreCase) ? CustomerDisplayPayStates.Paid
        : string.Equals(raw, CustomerDisplayPayStates.Paying, StringComparison.OrdinalIgnoreCase) ? CustomerDisplayPayStates.Paying : CustomerDisplayPayStates.Unpaid;

    /// <summary>
    /// Checks only that the property is an array; the loops in Parse check the type of each
    /// element.
    /// </summary>
    private static bool TryGetObjectArray(JsonElement obj, string name, out JsonElement array)
    {
        array = default;
        if (obj.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Array)
        {
            array = el;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Non-string values come back as their raw JSON text, so "orderSn": 1001 reads as "1001";
    /// missing or null properties give an empty string.
    /// </summary>
    private static string ReadString(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var el)) return string.Empty;
        return el.ValueKind switch
        {
            JsonValueKind.String => el.GetString() ?? string.Empty,
            JsonValueKind.Undefined or JsonValueKind.Null => string.Empty,
            _ => el.ToString()
        };
    }

    /// <summary>
    /// Strings are parsed with the invariant culture and NumberStyles.Any, so "1,234.5" gives
    /// 1234.5 and "abc" gives 0. Numbers try TryGetDecimal first and fall back to a cast from
    /// double. A number outside the decimal range makes that cast throw, which Parse catches, so
    /// the whole snapshot becomes null. Booleans, objects and missing keys give 0.
    /// </summary>
    private static decimal ReadDecimal(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var el)) return 0m;
        return el.ValueKind switch
        {
            JsonValueKind.String => decimal.TryParse(el.GetString(), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0m,
            JsonValueKind.Number => el.TryGetDecimal(out var dc) ? dc : (decimal)el.GetDouble(),
            _ => 0m
        };
    }
}
