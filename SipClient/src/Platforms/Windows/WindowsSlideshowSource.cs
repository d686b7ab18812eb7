/*
 * Lists the files directly inside a folder on a thread-pool task, without subfolders; a folder
 * that does not exist gives an empty list.
 */
using SipClient.CustomerDisplay;

namespace SipClient.Platforms.Windows;

/// <summary>
/// Windows 轮播图源：文件夹顶层的文件（图片过滤与排序由 SlideshowPlaylist 负责）。
/// </summary>
public sealed class WindowsSlideshowSource : ISlideshowSource
{
    public Task<IReadOnlyList<string>> EnumerateAsync(string folder, CancellationToken ct = default) =>
        Task.Run<IReadOnlyList<string>>(
            () => Directory.Exists(folder) ? Directory.GetFiles(folder) : Array.Empty<string>(), ct);
}
