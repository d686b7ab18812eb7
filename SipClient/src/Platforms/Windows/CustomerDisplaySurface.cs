/*
 * Shows MAUI content for the customer in a window placed over one monitor, using WinUI's
 * DisplayArea list of monitors. ShowAsync picks the target screen and creates the window once. On
 * later calls it reuses the window, moves it, and reopens it if it was closed. CurrentDisplayId
 * tracks the screen last used, and HideAsync closes the window and clears it.
 */
using Microsoft.UI.Windowing;
using SipClient.CustomerDisplay;

namespace SipClient.Platforms.Windows;

/// <summary>
/// Windows 顾客屏窗口：用 WinUI DisplayArea 列出显示器，在选中的屏幕上打开（一次）一个 MAUI 窗口承载内容。
/// </summary>
public sealed class CustomerDisplaySurface : ICustomerDisplaySurface
{
    private Window? _window;

    /// <summary>有副屏才算可用。</summary>
    public bool IsAvailable => Enumerate().Any(s => !s.IsPrimary);

    public string? CurrentDisplayId { get; private set; }

    /// <summary>
    /// IDs are DisplayId values as decimal strings; names count from 1 in FindAll order, e.g. the
    /// second area found is "Display 2".
    /// </summary>
    public IReadOnlyList<CustomerDisplayScreen> Enumerate() =>
        DisplayArea.FindAll()
            .Select((d, i) => new CustomerDisplayScreen(d.DisplayId.Value.ToString(), $"Display {i + 1}",
                d.OuterBounds.X, d.OuterBounds.Y, d.OuterBounds.Width, d.OuterBounds.Height, d.IsPrimary))
            .ToList();

    /// <summary>选屏：指定 ID → 第一块副屏 → 强制时退回主屏；都没有则返回 false。</summary>
    public Task<bool> ShowAsync(View content, CustomerDisplayPlacement placement, CancellationToken ct = default)
    {
        var screens = Enumerate();
        // Example: no matching ID and only a primary screen gives null unless ForceSecondary is
        // set, so ShowAsync returns false.
        var target = screens.FirstOrDefault(s => s.Id == placement.DisplayId)
            ?? screens.FirstOrDefault(s => !s.IsPrimary)
            ?? (placement.ForceSecondary ? screens.FirstOrDefault(s => s.IsPrimary) : null);
        var app = Application.Current;
        if (target is null || app is null)
        {
            Serilog.Log.Warning("[CustomerDisplaySurface] 没有可承载顾客屏的显示器（选屏={DisplayId}）", placement.DisplayId);
            return Task.FromResult(false);
        }

        if (_window is not null && !app.Windows.Contains(_window)) _window = null; // 窗口已被用户或系统关闭：重新打开
        var open = _window is not null;
        _window ??= new Window(new ContentPage { Content = content }) { Title = "顾客屏" };
        (_window.X, _window.Y, _window.Width, _window.Height) = (target.X, target.Y, target.Width, target.Height);
        // Only a new window is opened; an already open one is just moved.
        if (!open) app.OpenWindow(_window);
        CurrentDisplayId = target.Id;
        Serilog.Log.Information("[CustomerDisplaySurface] 顾客屏窗口位于 {Screen}", target.Describe());
        return Task.FromResult(true);
    }

    public Task HideAsync()
    {
        if (_window is not null)
        {
            Application.Current?.CloseWindow(_window);
            _window = null;
        }
        CurrentDisplayId = null;
        return Task.CompletedTask;
    }
}
