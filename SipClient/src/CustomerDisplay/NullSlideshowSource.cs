/*
 * A slideshow source that ignores the folder and the token and completes at once with an empty
 * handle list.
 */
namespace SipClient.CustomerDisplay;

/// <summary>
/// 默认轮播图源：始终返回空列表。
/// </summary>
internal sealed class NullSlideshowSource : ISlideshowSource
{
    public Task<IReadOnlyList<string>> EnumerateAsync(string folder, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
}
