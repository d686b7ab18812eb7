/*
 * Turns incoming shop config, order snapshots and device options into one display state, then
 * applies that state to a hosting surface and a presentation view. Every entry point updates
 * fields under _gate and then calls ApplyAsync. ApplyAsync runs one call at a time through
 * _applyGate, rescans the slideshow when due, and ranks the state in Compute. On the main thread
 * it then hides or hosts the surface, and either pushes a web render payload (Order/Thanks) or
 * shows a native view (Welcome/Idle). While the state is Order or Thanks, a one-second ticker
 * re-runs ApplyAsync so the thanks and idle timeouts expire without new input.
 */
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Serilog;

namespace SipClient.CustomerDisplay;

/// <summary>客显服务：管理状态机 → 应用实组合表面与承载。</summary>
public sealed class CustomerDisplayService : IDisposable
{
    /// <summary>
    /// Options are changed by SetOptionsAsync and PickFolderAsync outside _gate, while Compute,
    /// PushRenderAsync and BuildStateJson read them inside it.
    /// </summary>
    private readonly CustomerDisplayOptions _options = new();
    private readonly ICustomerDisplaySurface _surface;
    private readonly ISlideshowSource _slideshowSource;
    private readonly IFolderPicker _folderPicker;
    /// <summary>
    /// _applyGate makes whole ApplyAsync runs take turns, including ticker-driven ones. _gate only
    /// covers short field reads and writes, so the State and Reason getters never wait on an apply.
    /// </summary>
    private readonly SemaphoreSlim _applyGate = new(1, 1);
    private readonly object _gate = new();

    private string _shopName = string.Empty;
    private CustomerDisplaySnapshot? _snapshot;
    /// <summary>
    /// Holds the snapshot from the moment the current order first turned paid, so Thanks keeps
    /// showing it even after newer snapshots replace _snapshot.
    /// </summary>
    private CustomerDisplaySnapshot? _paidSnapshot;
    private bool _shopShowPayInfo = true;
    /// <summary>
    /// Lets the status JSON tell the default true apart from a value the shop actually sent.
    /// </summary>
    private bool _shopShowPayInfoReceived;

    private CustomerDisplayState _state = CustomerDisplayState.Hidden;
    private string _reason = CustomerDisplayReasons.DeviceOff;
    /// <summary>
    /// MinValue keeps the thanks window closed and the idle delay already expired until the first
    /// paid or active snapshot arrives.
    /// </summary>
    private DateTimeOffset _paidAt = DateTimeOffset.MinValue;
    private DateTimeOffset _lastActiveAt = DateTimeOffset.MinValue;

    private IReadOnlyList<string> _slideshowImages = Array.Empty<string>();
    /// <summary>
    /// Folder and time of the last scan; RefreshSlideshowAsync uses them to limit unforced rescans
    /// to one per 60 seconds per folder.
    /// </summary>
    private string _slideshowFolderScanned = string.Empty;
    private DateTimeOffset _slideshowScannedAt = DateTimeOffset.MinValue;
    private static readonly TimeSpan SlideshowRescanInterval = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Tracks whether the surface is hosted, so HideSurfaceAsync can skip needless hides and
    /// ApplyAsync hosts it again after a failed or missing show.
    /// </summary>
    private bool _surfaceShown;
    private CancellationTokenSource? _ticker;
    private bool _disposed;

    public CustomerDisplayService(
        ICustomerDisplaySurface? surface = null,
        ISlideshowSource? slideshowSource = null,
        IFolderPicker? folderPicker = null)
    {
        // Missing collaborators get the Null* implementations, so the fields are never null.
        _surface = surface ?? new NullCustomerDisplaySurface();
        _slideshowSource = slideshowSource ?? new NullSlideshowSource();
        _folderPicker = folderPicker ?? new NullFolderPicker();
    }

    /// <summary>副屏宿主；可在创建时注入宿主，也可由页面/承载方在之后挂接。</summary>
    public ICustomerDisplayView? Presentation { get; set; }

    public async Task StartAsync()
    {
        Log.Information(
            "[CustomerDisplay] 启动：enabled={Enabled}（调试强制={Debug}）displayId={DisplayId} 幻灯={Slideshow} 文件夹={Folder}",
            _options.Enabled, _options.DebugForceEnabled, _options.DisplayId,
            _options.SlideshowEnabled, string.IsNullOrWhiteSpace(_options.SlideshowFolder) ? "(未设置)" : _options.SlideshowFolder);
        // A forced scan comes first so that the first Compute can already pick Idle over Welcome
        // when images exist.
        await RefreshSlideshowAsync(force: true);
        await ApplyAsync();
    }

    public CustomerDisplayState State { get { lock (_gate) return _state; } }
    public string Reason { get { lock (_gate) return _reason; } }

    public async Task<object> HandleConfigAsync(string? payloadJson)
    {
        try
        {
            // A blank payload is parsed as "{}", and malformed JSON is only logged; in both cases
            // nothing changes, but ApplyAsync still runs.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(payloadJson) ? "{}" : payloadJson);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                if (root.TryGetProperty("shopName", out var n) && n.ValueKind == JsonValueKind.String)
                {
                    var s = n.GetString();
                    // A blank shopName is ignored, so an earlier name survives.
                    if (!string.IsNullOrWhiteSpace(s)) { lock (_gate) _shopName = s.Trim(); }
                }
                // Only JSON true/false are taken here; a string such as "false" is ignored, unlike
                // in TryReadBool.
                if (root.TryGetProperty("showPayInfo", out var p)
                    && (p.ValueKind == JsonValueKind.True || p.ValueKind == JsonValueKind.False))
                {
                    lock (_gate)
                    {
                        _shopShowPayInfo = p.GetBoolean();
                        _shopShowPayInfoReceived = true;
                    }
                }
            }
        }
        catch (Exception ex) { Log.Warning(ex, "[CustomerDisplay] 解析 customerDisplay.config 失败，本次忽略"); }
        await ApplyAsync();
        return new { ok = true };
    }

    public async Task<object> HandleSnapshotAsync(string? payloadJson)
    {
        var snapshot = CustomerDisplaySnapshot.Parse(payloadJson);
        // An unparsable snapshot changes no state and triggers no apply.
        if (snapshot is null) return new { ok = false, error = "快照无效" };
        var now = DateTimeOffset.Now;
        lock (_gate)
        {
            // Order numbers are compared ordinally, with null treated as empty. A paid snapshot
            // starts the thanks window only if it matches the order already held, and only on the
            // first unpaid→paid step. Example: held A unpaid, then A paid gives _paidAt=now; a
            // second A paid does not restart the window.
            var sameOrder = string.Equals(_snapshot?.OrderSn ?? string.Empty, snapshot.OrderSn ?? string.Empty, StringComparison.Ordinal);
            if (snapshot.IsPaid && sameOrder)
            {
                if (_snapshot?.IsPaid != true) { _paidAt = now; _paidSnapshot = snapshot; }
            }
            // Only snapshots with items or a payment count as activity, so the idle delay runs
            // from the last non-empty snapshot.
            if (snapshot.HasItems || snapshot.IsPaid) _lastActiveAt = now;
            // A shop name from a snapshot is used only as a fallback when config has not set one.
            if (string.IsNullOrWhiteSpace(_shopName) && !string.IsNullOrWhiteSpace(snapshot.ShopName))
                _shopName = snapshot.ShopName;
            _snapshot = snapshot;
        }
        await ApplyAsync();
        return new { ok = true };
    }

    public Task<object> GetStatusAsync()
    {
        // Reports the last applied state without running an apply.
        var json = BuildStateJson();
        return Task.FromResult<object>(new { ok = true, state = json });
    }

    public async Task<object> SetOptionsAsync(string? payloadJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(payloadJson) ? "{}" : payloadJson);
            var root = doc.RootElement;
            // A non-object root returns an error and does not apply.
            if (root.ValueKind != JsonValueKind.Object) return new { ok = false, error = "载荷无效" };

            if (TryReadBool(root, "enabled", out var enabled)) _options.Enabled = enabled;
            // A blank displayId resets to DisplayAuto.
            if (TryReadString(root, "displayId", out var displayId)) _options.DisplayId = string.IsNullOrWhiteSpace(displayId) ? CustomerDisplayOptions.DisplayAuto : displayId.Trim();
            // Clamping keeps idle at 0–600, thanks at 0–60 and the slideshow interval at 3–60
            // seconds. For example, interval 1 becomes 3, and idle "900" (string) becomes 600.
            if (TryReadInt(root, "idleDelaySeconds", out var idle)) _options.IdleDelaySeconds = Math.Clamp(idle, 0, 600);
            if (TryReadInt(root, "thanksSeconds", out var thanks)) _options.ThanksSeconds = Math.Clamp(thanks, 0, 60);
            if (TryReadBool(root, "showMember", out var showMember)) _options.ShowMember = showMember;
            if (TryReadBool(root, "forceSecondary", out var forceSecondary)) _options.ForceSecondary = forceSecondary;

            if (root.TryGetProperty("slideshow", out var slideshow) && slideshow.ValueKind == JsonValueKind.Object)
            {
                if (TryReadBool(slideshow, "enabled", out var ssEnabled)) _options.SlideshowEnabled = ssEnabled;
                // An empty folder is allowed; the next refresh then clears the image list.
                if (TryReadString(slideshow, "folder", out var folder)) _options.SlideshowFolder = folder.Trim();
                if (TryReadInt(slideshow, "intervalSeconds", out var interval)) _options.SlideshowIntervalSeconds = Math.Clamp(interval, 3, 60);
                if (TryReadBool(slideshow, "shuffle", out var shuffle)) _options.SlideshowShuffle = shuffle;
            }

            Log.Information(
                "[CustomerDisplay] 设备级设置已更新：enabled={Enabled} displayId={DisplayId} 幻灯={Slideshow}/{Interval}s/{Shuffle} 闲时={Idle}s",
                _options.Enabled, _options.DisplayId, _options.SlideshowEnabled,
                _options.SlideshowIntervalSeconds, _options.SlideshowShuffle, _options.IdleDelaySeconds);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[CustomerDisplay] 解析 customerDisplay.set 失败");
            return new { ok = false, error = "载荷解析失败" };
        }
        // A forced scan is needed because folder, enabled or shuffle may have changed, and shuffle
        // only takes effect when the playlist is rebuilt.
        await RefreshSlideshowAsync(force: true);
        await ApplyAsync();
        return new { ok = true, state = BuildStateJson() };
    }

    /// <summary>设置里「选择文件夹」按钮：唤起文件夹选取器 → 写入设置。</summary>
    public async Task<object> PickFolderAsync()
    {
        string? folder;
        // The default token means this call never cancels the picker itself.
        try { folder = await _folderPicker.PickFolderAsync(default); }
        catch (Exception ex)
        {
            Log.Error(ex, "[CustomerDisplay] 选择图片文件夹失败");
            return new { ok = false, error = "选择文件夹失败" };
        }
        // A null or blank result is treated as a user cancel, and the options stay untouched.
        if (string.IsNullOrWhiteSpace(folder))
            return new { ok = false, canceled = true };
        _options.SlideshowFolder = folder.Trim();
        Log.Information("[CustomerDisplay] 图片文件夹已设为 {Folder}", _options.SlideshowFolder);
        await RefreshSlideshowAsync(force: true);
        await ApplyAsync();
        // The count is read after the forced refresh, so it reflects the new folder.
        return new { ok = true, folder = _options.SlideshowFolder, count = _slideshowImages.Count, state = BuildStateJson() };
    }

    public async Task<object> TestAsync()
    {
        await RefreshSlideshowAsync(force: true);
        await ApplyAsync();
        // State is read after the apply, so it can be Hidden if hosting just failed.
        return new { ok = true, state = BuildStateJson(), debugMode = CustomerDisplayRenderWriter.ModeOf(State), reason = Reason };
    }

    public async Task OnViewReadyAsync()
    {
        Log.Information("[CustomerDisplay] 副屏页已就绪，冲刷渲染载荷");
        await ApplyAsync();
    }

    public void OnViewError(string message)
    {
        Log.Warning("[CustomerDisplay] 副屏页报错：{Message}", message);
    }

    /// <summary>
    /// Re-running the apply lets Compute re-check surface availability.
    /// </summary>
    public Task OnDisplayTopologyChangedAsync() => ApplyAsync();

    /// <summary>响应显示链路更新：按当前状态决定呈现模式并应用实组合表面；幂等、串行执行。</summary>
    private async Task ApplyAsync()
    {
        // After Dispose the semaphore is disposed, so this check must come before WaitAsync.
        if (_disposed) return;
        await _applyGate.WaitAsync();
        try
        {
            // This refresh is unforced, so per-tick applies rescan at most every 60 seconds unless
            // the folder changed.
            await RefreshSlideshowAsync(force: false);
            var (state, reason) = Compute();
            bool stateChanged;
            lock (_gate)
            {
                // stateChanged drives both the log line and whether the surface is hosted again.
                stateChanged = state != _state;
                _state = state;
                _reason = reason;
            }
            if (stateChanged) Log.Information("[CustomerDisplay] 状态切换 → {State}（原因={Reason}）", state, string.IsNullOrEmpty(reason) ? "-" : reason);

            // Surface and view calls are moved onto the main thread.
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                if (state == CustomerDisplayState.Hidden)
                {
                    await HideSurfaceAsync();
                    return;
                }

                // The surface is hosted again on every state change (for example Order→Thanks) or
                // when it is not shown. An unchanged state only refreshes the content.
                if (stateChanged || !_surfaceShown)
                {
                    if (!await ShowSurfaceAsync())
                    {
                        // 承载失败：回到隐藏，避免状态显示与实际不符。
                        lock (_gate) { _state = CustomerDisplayState.Hidden; _reason = CustomerDisplayReasons.NoDisplay; }
                        return;
                    }
                }

                // Only Idle passes images to the native view; Welcome gets an empty list.
                if (state is CustomerDisplayState.Order or CustomerDisplayState.Thanks)
                {
                    Presentation?.ShowWeb();
                    await PushRenderAsync(state);
                }
                else
                {
                    IReadOnlyList<string> images;
                    string name;
                    lock (_gate) { images = state == CustomerDisplayState.Idle ? _slideshowImages : Array.Empty<string>(); name = _shopName; }
                    Presentation?.ShowNative(state, name, images, _options.SlideshowIntervalSeconds);
                }
            });

            bool needTicker;
            // _state is read again here because a failed show may have reset it to Hidden, which
            // must stop the ticker.
            lock (_gate) needTicker = _state is CustomerDisplayState.Order or CustomerDisplayState.Thanks;
            EnsureTicker(needTicker);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[CustomerDisplay] 应用副屏状态失败");
        }
        finally
        {
            // The release is skipped after Dispose because releasing a disposed semaphore throws.
            if (!_disposed) _applyGate.Release();
        }
    }

    /// <summary>按优先级求出副屏应呈现的状态和原因。</summary>
    private (CustomerDisplayState state, string reason) Compute()
    {
        var now = DateTimeOffset.Now;
        lock (_gate)
        {
            // Checks run in priority order: device off, no surface unless forced, shop pay info
            // off, no snapshot, thanks window, paid, items, idle delay. The first match wins.
            if (!_options.EffectiveEnabled || _options.IsDisplayDisabled)
                return (CustomerDisplayState.Hidden, CustomerDisplayReasons.DeviceOff);
            if (!_surface.IsAvailable && !_options.EffectiveForceSecondary)
                return (CustomerDisplayState.Hidden, CustomerDisplayReasons.NoDisplay);

            // Idle needs the slideshow enabled and at least one image; otherwise the fallback is
            // Welcome.
            var idleFallback = _options.SlideshowEnabled && _slideshowImages.Count > 0
                ? CustomerDisplayState.Idle : CustomerDisplayState.Welcome;

            if (!_shopShowPayInfo)
                return (idleFallback, CustomerDisplayReasons.ShopPayInfoOff);

            if (_snapshot is null) return (idleFallback, CustomerDisplayReasons.None);

            // Example: ThanksSeconds 5 and paid at t=0 gives Thanks at t=3. At t=5 the paid
            // snapshot falls through to the fallback. ThanksSeconds 0 never shows Thanks.
            if (_paidSnapshot is not null && now - _paidAt < TimeSpan.FromSeconds(Math.Max(0, _options.ThanksSeconds)))
                return (CustomerDisplayState.Thanks, CustomerDisplayReasons.None);
            if (_snapshot.IsPaid) return (idleFallback, CustomerDisplayReasons.None);
            if (_snapshot.HasItems) return (CustomerDisplayState.Order, CustomerDisplayReasons.None);
            // An empty, unpaid snapshot inside the idle delay keeps an Order or Thanks screen. For
            // example, a cart cleared at t=0 with IdleDelaySeconds 10 stays on Order until t=10,
            // when a ticker-driven apply falls back.
            if (now - _lastActiveAt < TimeSpan.FromSeconds(Math.Max(0, _options.IdleDelaySeconds)))
                return _state is CustomerDisplayState.Thanks or CustomerDisplayState.Order
                    ? (_state, CustomerDisplayReasons.None) : (idleFallback, CustomerDisplayReasons.None);
            return (idleFallback, CustomerDisplayReasons.None);
        }
    }

    /// <summary>把副屏宿主承载到对应显示器并按挑屏策略定位。返回是否实际承载成功。</summary>
    private async Task<bool> ShowSurfaceAsync()
    {
        var view = Presentation;
        if (view is null)
        {
            Log.Warning("[CustomerDisplay] 副屏呈现层尚未接入（Presentation 为 null），按无可用屏处理");
            return false;
        }
        try
        {
            // The configured display and force flag go in; the display actually used is read back
            // via CurrentDisplayId.
            var placement = new CustomerDisplayPlacement(_options.DisplayId, _options.EffectiveForceSecondary);
            var ok = await _surface.ShowAsync(view.SurfaceContent, placement, default);
            // The result is recorded whether it succeeded or failed, so the next apply tries again
            // after a failure.
            _surfaceShown = ok;
            if (ok)
                Log.Information("[CustomerDisplay] 副屏宿主已承载，实际屏={DisplayId}", _surface.CurrentDisplayId ?? "(未知)");
            else
                Log.Warning("[CustomerDisplay] 副屏宿主承载失败（选屏={DisplayId}）", _options.DisplayId);
            return ok;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[CustomerDisplay] 承载副屏宿主异常");
            _surfaceShown = false;
            return false;
        }
    }

    private async Task HideSurfaceAsync()
    {
        // The finally marks the surface as not shown even if HideAsync throws, so a later show is
        // not skipped.
        if (!_surfaceShown) return;
        try { await _surface.HideAsync(); }
        catch (Exception ex) { Log.Warning(ex, "[CustomerDisplay] 关闭副屏宿主失败"); }
        finally { _surfaceShown = false; }
    }

    /// <summary>按状态把当前快照写入副屏渲染载荷（隐私政策见 <see cref="CustomerDisplayRenderWriter"/>）。</summary>
    private async Task PushRenderAsync(CustomerDisplayState state)
    {
        var view = Presentation;
        if (view is null)
            return;

        string payload;
        lock (_gate)
        {
            // Thanks shows the snapshot captured at payment when there is one. The payload is
            // built under the lock so the name, snapshot and ShowMember all come from the same
            // moment.
            var snapshot = state == CustomerDisplayState.Thanks && _paidSnapshot is not null ? _paidSnapshot : _snapshot;
            payload = CustomerDisplayRenderWriter.Build(state, _shopName, snapshot, _options.ShowMember);
        }

        // A push failure is only logged, and the state stays as computed.
        try { await view.PushAsync(payload); }
        catch (Exception ex) { Log.Warning(ex, "[CustomerDisplay] 推送渲染载荷失败"); }
    }

    /// <summary>刷新幻灯素材清单；默认限频 60 秒，强制刷新（设置变更/选择文件夹/测试）不受限。</summary>
    private async Task RefreshSlideshowAsync(bool force)
    {
        var folder = _options.SlideshowFolder ?? string.Empty;
        var now = DateTimeOffset.Now;
        var folderChanged = !string.Equals(folder, _slideshowFolderScanned, StringComparison.Ordinal);
        // Example: after a scan at t=0 with the same folder, unforced calls at t=30 return early
        // and one at t=61 rescans.
        if (!force && !folderChanged && now - _slideshowScannedAt < SlideshowRescanInterval) return;

        // The time is stamped before scanning, so a failing scan also waits 60 seconds before it
        // is retried.
        _slideshowFolderScanned = folder;
        _slideshowScannedAt = now;

        // No folder or a disabled slideshow empties the list, which sends Compute to Welcome.
        if (string.IsNullOrWhiteSpace(folder) || !_options.SlideshowEnabled)
        {
            lock (_gate) _slideshowImages = Array.Empty<string>();
            return;
        }

        try
        {
            var paths = await _slideshowSource.EnumerateAsync(folder);
            var list = SlideshowPlaylist.Build(paths, _options.SlideshowShuffle);
            // Logging only on a forced scan or a count change keeps the repeated unforced rescans
            // quiet.
            if (force || list.Count != _slideshowImages.Count)
                Log.Information("[CustomerDisplay] 幻灯片已扫描 {Count} 张可播图片（文件夹 {Folder}）", list.Count, folder);
            lock (_gate) _slideshowImages = list;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[CustomerDisplay] 扫描幻灯片文件夹失败，按空处理");
            // A scan failure leaves an empty list instead of stale images.
            lock (_gate) _slideshowImages = Array.Empty<string>();
        }
    }

    /// <summary>启停状态机定时器：Thanks 倒计时结束后自动回落。</summary>
    private void EnsureTicker(bool needed)
    {
        if (needed && !_disposed)
        {
            // Only one ticker runs; a repeated request while it runs does nothing.
            if (_ticker is not null) return;
            var cts = new CancellationTokenSource();
            _ticker = cts;
            _ = Task.Run(async () =>
            {
                try
                {
                    using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
                    // Each tick re-runs ApplyAsync. That apply may call EnsureTicker(false), which
                    // cancels this token and ends the loop through OperationCanceledException.
                    while (await timer.WaitForNextTickAsync(cts.Token))
                    {
                        await ApplyAsync();
                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception ex) { Log.Warning(ex, "[CustomerDisplay] 状态机定时器异常"); }
                finally
                {
                    // _ticker is cleared only if it still points to this source, so a newer ticker
                    // started after cancellation is not lost. The loop owns the disposal of its
                    // source.
                    lock (_gate) { if (ReferenceEquals(_ticker, cts)) _ticker = null; }
                    cts.Dispose();
                }
            });
        }
        else if (_ticker is not null)
        {
            var cts = _ticker;
            _ticker = null;
            // Here the source is only cancelled; the task's finally disposes it.
            try { cts.Cancel(); }
            catch (Exception ex) { Log.Debug(ex, "[CustomerDisplay] 取消状态机定时器失败"); }
        }
    }

    /// <summary>状态查询结果载荷。</summary>
    private string BuildStateJson()
    {
        CustomerDisplayStateInput input;
        lock (_gate)
        {
            // All fields are captured under the lock and serialized outside it.
            input = new CustomerDisplayStateInput(
                Available: _surface.IsAvailable,
                DeviceEnabled: _options.EffectiveEnabled,
                DebugOverride: _options.DebugForceEnabled,
                DeviceDisplayId: _options.DisplayId,
                ShopShowPayInfo: _shopShowPayInfo,
                ShopShowPayInfoReceived: _shopShowPayInfoReceived,
                State: _state,
                Reason: _reason,
                Displays: _surface.Enumerate(),
                ResolvedDisplayId: _surface.CurrentDisplayId,
                SlideshowFolder: _options.SlideshowFolder,
                SlideshowEnabled: _options.SlideshowEnabled,
                SlideshowImageCount: _slideshowImages.Count,
                SlideshowIntervalSeconds: _options.SlideshowIntervalSeconds,
                SlideshowShuffle: _options.SlideshowShuffle,
                IdleDelaySeconds: _options.IdleDelaySeconds,
                ThanksSeconds: _options.ThanksSeconds,
                ShowMember: _options.ShowMember);
        }
        return CustomerDisplayStateBuilder.Build(input);
    }

    // ====================================================================
    // JSON 读取
    // ====================================================================

    private static bool TryReadBool(JsonElement obj, string name, out bool value)
    {
        value = false;
        if (!obj.TryGetProperty(name, out var el)) return false;
        switch (el.ValueKind)
        {
            case JsonValueKind.True: value = true; return true;
            case JsonValueKind.False: value = false; return true;
            // Strings are accepted when bool.TryParse accepts them (e.g. "True"); numbers such as
            // 1 are rejected.
            case JsonValueKind.String when bool.TryParse(el.GetString(), out var b): value = b; return true;
            default: return false;
        }
    }

    private static bool TryReadInt(JsonElement obj, string name, out int value)
    {
        value = 0;
        if (!obj.TryGetProperty(name, out var el)) return false;
        switch (el.ValueKind)
        {
            // TryGetInt32 fails for 2.5 or 3000000000, so the option stays unchanged.
            case JsonValueKind.Number when el.TryGetInt32(out var i): value = i; return true;
            case JsonValueKind.String when int.TryParse(el.GetString(), out var s): value = s; return true;
            default: return false;
        }
    }

    private static bool TryReadString(JsonElement obj, string name, out string value)
    {
        value = string.Empty;
        // A non-string value, including JSON null, counts as absent.
        if (!obj.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.String) return false;
        value = el.GetString() ?? string.Empty;
        return true;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set first so that later ApplyAsync calls return early; then the ticker is
        // cancelled and the semaphore disposed.
        _disposed = true;
        var cts = _ticker;
        _ticker = null;
        try { cts?.Cancel(); }
        catch (Exception ex) { Log.Debug(ex, "[CustomerDisplay] 释放状态机定时器失败"); }
        _applyGate.Dispose();
    }
}
