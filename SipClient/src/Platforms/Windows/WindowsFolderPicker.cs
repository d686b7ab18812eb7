/*
 * Lets the user pick a folder with the WinRT FolderPicker, parented to the app's first window
 * through its native handle. Returns the path, or null when cancelled. Throws
 * InvalidOperationException when no WinUI window exists.
 */
using SipClient.CustomerDisplay;

namespace SipClient.Platforms.Windows;

/// <summary>
/// Windows 文件夹选择：WinRT FolderPicker，按 WinUI 3 桌面要求先用应用窗口句柄初始化。
/// </summary>
public sealed class WindowsFolderPicker : IFolderPicker
{
    public async Task<string?> PickFolderAsync(CancellationToken ct = default)
    {
        var window = Application.Current?.Windows.FirstOrDefault()?.Handler?.PlatformView as Microsoft.UI.Xaml.Window
            ?? throw new InvalidOperationException("没有可作为选择器父窗口的应用窗口");
        var picker = new global::Windows.Storage.Pickers.FolderPicker();
        // FolderPicker requires at least one file type filter.
        picker.FileTypeFilter.Add("*");
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(window));
        var folder = await picker.PickSingleFolderAsync();
        return folder?.Path;
    }
}
