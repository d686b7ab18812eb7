/*
 * A surface that never shows anything. It reports no screens and no display id, completes every
 * show request with false without touching the content, and finishes hiding at once.
 */
namespace SipClient.CustomerDisplay;

/// <summary>
/// 默认面：没有可用的顾客屏。<see cref="IsAvailable"/> 恒为 false，显示请求一律返回 false。
/// </summary>
public sealed class NullCustomerDisplaySurface : ICustomerDisplaySurface
{
    public bool IsAvailable => false;
    public string? CurrentDisplayId => null;

    public IReadOnlyList<CustomerDisplayScreen> Enumerate() => Array.Empty<CustomerDisplayScreen>();

    public Task<bool> ShowAsync(View content, CustomerDisplayPlacement placement, CancellationToken ct = default)
        => Task.FromResult(false);

    public Task HideAsync() => Task.CompletedTask;
}
