namespace SipClient.CustomerDisplay;

/// <summary>
/// 顾客屏窗口：把内容挂到目标屏幕上显示。
/// </summary>
public interface ICustomerDisplaySurface
{
    /// <summary>当前能力：只有真的能挂上顾客屏才返回 true。</summary>
    bool IsAvailable { get; }

    /// <summary>当前所在屏幕的 ID；拿不到则 null。</summary>
    string? CurrentDisplayId { get; }

    /// <summary>列出可用屏幕。无真实多屏实现时返回空集合。</summary>
    IReadOnlyList<CustomerDisplayScreen> Enumerate();

    /// <summary>
    /// 把 <paramref name="content"/> 挂到目标屏上显示。面负责创建 / 显示 / 隐藏，
    /// 不负责 Dispose。
    /// </summary>
    Task<bool> ShowAsync(View content, CustomerDisplayPlacement placement, CancellationToken ct = default);

    /// <summary>藏起顾客屏窗口；没显示过时是 no-op。</summary>
    Task HideAsync();
}
