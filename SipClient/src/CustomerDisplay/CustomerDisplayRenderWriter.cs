/*
 * Serializes the current display state, plus a checkout snapshot in order and thanks modes, into a
 * customerDisplay.render JSON event string. Build writes the envelope: type, mode, shop name,
 * order, config and timestamp. It hands the order body to WriteOrder, which writes items, totals,
 * an optional member, payments and an optional payment QR. ModeOf maps each state to its mode
 * string, and the state event builder reuses it. Optional sections are written as JSON null rather
 * than left out, so every event carries the same set of keys.
 */
using System.Text;
using System.Text.Json;

namespace SipClient.CustomerDisplay;

/// <summary>
/// 拼装发往运行屏的 render 事件。
/// 模式（welcome/order/thanks/idle）决定展示哪个视图。
/// </summary>
public static class CustomerDisplayRenderWriter
{
    /// <summary>状态机状态 → 运行屏模式字符串。</summary>
    public static string ModeOf(CustomerDisplayState state) => state switch
    {
        CustomerDisplayState.Order => "order",
        CustomerDisplayState.Thanks => "thanks",
        CustomerDisplayState.Idle => "idle",
        _ => "welcome"
    };

    /// <summary>
    /// 组装 <c>customerDisplay.render</c> 事件 JSON。
    /// idle/welcome 不携带订单快照，只刷新店名与模式；order/thanks 附带结账快照。
    /// </summary>
    public static string Build(CustomerDisplayState state, string shopName, CustomerDisplaySnapshot? snapshot, bool showMember)
    {
        using var buffer = new MemoryStream();
        // The writer lives in an inner using block so that disposing it flushes its buffered bytes
        // into the stream before ToArray reads them; reading inside the block could return
        // incomplete JSON.
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteString("type", "customerDisplay.render");
            writer.WriteString("mode", ModeOf(state));
            writer.WriteStartObject("shop"); writer.WriteString("name", shopName ?? string.Empty); writer.WriteEndObject();

            // The pattern binds as state is (Order or Thanks), so the order body needs both a
            // non-null snapshot and one of these two modes; a snapshot passed with Idle or Welcome
            // is not written.
            if (snapshot != null && state is CustomerDisplayState.Order or CustomerDisplayState.Thanks)
            {
                writer.WritePropertyName("order");
                WriteOrder(writer, snapshot, showMember);
            }
            else
            {
                writer.WriteNull("order");
            }

            writer.WriteStartObject("config");
            writer.WriteBoolean("showMember", showMember);
            // The currency symbol is fixed here rather than taken from the snapshot or the
            // settings.
            writer.WriteString("currency", "¥");
            writer.WriteEndObject();
            // Unix milliseconds in UTC at the moment the event is built, independent of the
            // snapshot's ReceivedAt.
            writer.WriteNumber("ts", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    /// <summary>
    /// Writes a bare object at the writer's current position, so the caller must write the property
    /// name first, as Build does with "order".
    /// </summary>
    private static void WriteOrder(Utf8JsonWriter writer, CustomerDisplaySnapshot snapshot, bool showMember)
    {
        writer.WriteStartObject();
        writer.WriteString("orderSn", snapshot.OrderSn);
        writer.WriteStartArray("items");
        foreach (var item in snapshot.Items)
        {
            writer.WriteStartObject();
            writer.WriteString("name", item.Name);
            writer.WriteNumber("count", item.Count);
            writer.WriteNumber("price", item.Price);
            writer.WriteNumber("amount", item.Amount);
            writer.WriteString("unit", item.Unit);
            writer.WriteString("memo", item.Memo);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        writer.WriteNumber("totalCount", snapshot.TotalCount);
        writer.WriteNumber("totalPrice", snapshot.TotalPrice);
        writer.WriteNumber("totalDiscount", snapshot.TotalDiscount);
        writer.WriteString("discountName", snapshot.DiscountName);
        writer.WriteNumber("receivable", snapshot.Receivable);

        // The member is written only when showMember is on and the masked name is non-blank; a
        // member that has just a level is written as null.
        if (showMember && snapshot.Member is { } member && !string.IsNullOrWhiteSpace(member.NameMasked))
        {
            writer.WriteStartObject("member");
            writer.WriteString("nameMasked", member.NameMasked);
            writer.WriteString("level", member.Level);
            writer.WriteEndObject();
        }
        else
        {
            writer.WriteNull("member");
        }

        writer.WriteStartArray("payments");
        foreach (var p in snapshot.Payments)
        {
            writer.WriteStartObject();
            writer.WriteString("name", p.Name);
            writer.WriteNumber("amount", p.Amount);
            writer.WriteNumber("change", p.Change);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        writer.WriteString("payState", snapshot.PayState);
        // The QR is written only while the snapshot is not paid and has non-blank content; once
        // PayState matches Paid, the QR is written as null even if the snapshot still holds one.
        if (!snapshot.IsPaid && snapshot.PayQr is { } qr && !string.IsNullOrWhiteSpace(qr.Content))
        {
            writer.WriteStartObject("payQr");
            writer.WriteString("methodId", qr.MethodId);
            writer.WriteString("methodName", qr.MethodName);
            writer.WriteString("content", qr.Content);
            writer.WriteNumber("amount", qr.Amount);
            writer.WriteEndObject();
        }
        else
        {
            writer.WriteNull("payQr");
        }
        writer.WriteEndObject();
    }
}
