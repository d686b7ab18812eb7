using Microsoft.Maui.Controls;

namespace SipClient.CustomerDisplay;

/// <summary>
/// 顾客屏承载内容的两种方式：网页内容（<see cref="PushAsync"/> / <see cref="ShowWeb"/>）
/// 与 MAUI 原生内容（<see cref="ShowNative"/>）。
/// </summary>
public interface ICustomerDisplayView
{
    /// <summary>
    /// 被挂到顾客屏窗口里的 MAUI 视图。
    /// </summary>
    View SurfaceContent { get; }

    /// <summary>
    /// 把渲染载荷推给网页内容。
    /// </summary>
    Task PushAsync(string renderJson);

    /// <summary>切到网页内容。</summary>
    void ShowWeb();

    /// <summary>
    /// 切到 MAUI 原生内容。<paramref name="slideshowImages"/> 是轮播图片句柄。
    /// </summary>
    void ShowNative(CustomerDisplayState state, string? shopName,
        IReadOnlyList<string>? slideshowImages, int intervalSeconds);
}

/// <summary>选一个文件夹（轮播图目录）。</summary>
public interface IFolderPicker
{
    /// <returns>所选目录的绝对路径；用户取消返回 null。</returns>
    Task<string?> PickFolderAsync(CancellationToken ct = default);
}
