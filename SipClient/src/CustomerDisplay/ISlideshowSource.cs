namespace SipClient.CustomerDisplay;

/// <summary>
/// 轮播素材来源。
/// </summary>
public interface ISlideshowSource
{
    /// <summary>枚举 <paramref name="folder"/> 里能显示的图片（原始句柄，不做解析）。</summary>
    Task<IReadOnlyList<string>> EnumerateAsync(string folder, CancellationToken ct = default);
}
