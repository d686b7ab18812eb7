/*
 * Drives a Bluetooth LE receipt printer: ConnectAsync checks permission and adapter state, then
 * connects either to a system-paired device found by name or to the first matching device found by
 * scanning, and waits on a TaskCompletionSource that the adapter event handlers complete. Once a
 * connection is taken over, OnDeviceConnected negotiates the MTU and picks a writable
 * characteristic, caching its id in Preferences per printer name. PrintAsync splits data into
 * MTU-sized chunks and writes them one at a time under a semaphore on the main thread, trying
 * WithResponse first and then WithoutResponse. Disconnects, connection loss, Bluetooth turning off
 * and Dispose all funnel through CleanupConnection, which resets Device, Service and
 * Characteristic.
 */
using com.maui.devices.models;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Serilog;

namespace com.maui.devices
{
    /// <summary>
    /// 蓝牙打印机实现类
    /// </summary>
    public class BluetoothPosPrinter : IPosPrinter, IDisposable
    {
        /// <summary>
        /// Optional; when null, the Log* helpers write through the static Serilog logger instead.
        /// </summary>
        private readonly ILogger<BluetoothPosPrinter>? _logger;
        /// <summary>
        /// Taken from CrossBluetoothLE.Current, so the adapter is shared with every other instance
        /// in the process, which is why each event handler filters by target or by Device.
        /// </summary>
        private readonly IBluetoothLE _ble;
        private readonly IAdapter _adapter;

        /// <summary>
        /// One per ConnectAsync attempt; the handlers only act while it exists and is not
        /// completed, and the first TrySetResult decides what ConnectAsync returns.
        /// </summary>
        private TaskCompletionSource<bool>? _connectionTcs;
        /// <summary>
        /// Linked to the caller's token for the scan; ConnectAsync disposes and clears it in its
        /// outer finally.
        /// </summary>
        private CancellationTokenSource? _scanCts;
        private Printer _config;

        /// <summary>
        /// Payload floor in bytes: the initial chunk size, the minimum after negotiation and the
        /// value used when negotiation fails.
        /// </summary>
        private const int DefaultMtu = 20;
        /// <summary>
        /// Pause after every chunk, applied only when the data was split into more than one chunk.
        /// </summary>
        private const int WriteDelayMs = 20;

        // 连接缓存 key 前缀（SetCachedCharacteristicId/GetCachedCharacteristicId 共用，避免构造格式不一致）
        private const string CharCacheKeyPrefix = "ble.print.char.";
        /// <summary>
        /// Set once by Dispose; also stops PrintAsync from releasing the semaphore after Dispose
        /// has disposed it.
        /// </summary>
        private bool _isDisposed;
        public event Action<object> OnConnected = _ => { };

        // 构造时的目标（名称/地址 + 可选强制特征），仅作回退
        private string _targetPrinter = string.Empty;
        /// <summary>
        /// Filled from Printer.Port and read by FindCharacteristicAsync as a full UUID, a
        /// characteristic name, or, when blank, a request for automatic selection.
        /// </summary>
        private string _targetCharacteristic = string.Empty;

        // 写入锁
        private readonly SemaphoreSlim _writeLock = new(1, 1);

        /// <summary>
        /// Throws ArgumentNullException on a null config; wires the adapter events immediately, so
        /// handlers exist before any connect call.
        /// </summary>
        public BluetoothPosPrinter(Printer config, ILogger<BluetoothPosPrinter> logger = null)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _logger = logger;

            _ble = CrossBluetoothLE.Current;
            _adapter = _ble.Adapter;

            // 遵循 Config 注入；
            // 避免在构造期显式读取 Preferences —— 未初始化单例/非 MAUI 宿主环境会直接崩溃
            ConfigureBluetoothAdapter();
        }

        // MTU（协商后赋值）
        public int Mtu { get; private set; } = DefaultMtu;

        // 配置好蓝牙适配器对象
        private void ConfigureBluetoothAdapter()
        {
            LogDebug("配置 BLE...");

            // Handlers are added once here and removed only in Dispose.
            _ble.StateChanged += OnBluetoothStateChanged;
            _adapter.ScanMode = ScanMode.LowLatency;
            // When the 30 s scan ends without a match, OnScanTimeoutElapsed completes the pending
            // connect with false.
            _adapter.ScanTimeout = 30000;  // 30秒扫描超时

            _adapter.ScanTimeoutElapsed += OnScanTimeoutElapsed;
            // 事件注册
            _adapter.DeviceDiscovered += OnDeviceDiscovered;
            _adapter.DeviceConnected += OnDeviceConnected;
            _adapter.DeviceDisconnected += OnDeviceDisconnected;
            _adapter.DeviceConnectionLost += OnDeviceConnectionLost;

            LogDebug("配置 BLE 完成");
        }

        // 存储当前配置的属性
        public Printer Config => _config;
        /// <summary>
        /// Assigned in OnDeviceConnected and cleared by CleanupConnection; the disconnect handlers
        /// compare against it to ignore other devices.
        /// </summary>
        public IDevice Device { get; private set; }
        public IService Service { get; private set; }
        private ICharacteristic Characteristic { get; set; }
        public string CharacteristicId => Characteristic?.Id.ToString();
        public bool Connected { get; private set; }
        /// <summary>
        /// True only when both the connection flag is set and the selected characteristic reports
        /// it can be written.
        /// </summary>
        public bool CanWrite => Connected && (Characteristic?.CanWrite ?? false);
        public Type PrinterType => typeof(BluetoothPosPrinter);
        // 连接状态变化事件（由内部监听 DeviceConnectionLost / DeviceDisconnected 触发）
        public event Action<object, string>? OnDisconnected;

        #region 连接管理

        /// <summary>
        /// Reuses the stored config, so Host and Port from the constructor or the last non-null
        /// ConnectAsync call decide the target.
        /// </summary>
        public Task<bool> ConnectAsync(CancellationToken token = default)
        {
            return ConnectAsync(_config, token);
        }

        /// <summary>
        /// 连接到指定蓝牙打印机（推荐统一使用此接口）
        /// </summary>
        /// <param name="cfg">打印机配置（包含 Model/Host/Port 等）</param>
        /// <param name="token"></param>
        /// <returns></returns>
        public async Task<bool> ConnectAsync(Printer cfg, CancellationToken token = default)
        {
            // 保存配置（如果传入新配置则更新）
            var effectiveCfg = cfg ?? _config;
            // A null cfg keeps the previous config, so the stored config is only replaced, never
            // cleared.
            if (cfg != null)
                _config = cfg;

            // Short-circuits only when Host and Port both equal the current targets; for example
            // Host "P1" with Port "" while connected to P1 with no forced characteristic returns
            // true at once.
            if (Connected && effectiveCfg.Host == _targetPrinter && effectiveCfg.Port == _targetCharacteristic)
            {
                LogDebug("已连接，无需重复连接");
                return true;
            }

            // 已连接的是另一台打印机：先断开，再连接新目标
            if (Connected)
                await DisconnectAsync();

            // 提取连接参数
            _targetPrinter = effectiveCfg.Host;
            // Port carries the characteristic selector, not a numeric port.
            _targetCharacteristic = effectiveCfg.Port;

            try
            {
                // 权限检查
                if (!await CheckBluetoothPermissionsAsync())
                    return false;

                // 检查蓝牙状态
                if (_ble.State != BluetoothState.On)
                {
                    LogWarning($"蓝牙未开启，当前状态: {_ble.State}");
                    return false;
                }

                // Both the paired-device path and the scan path finish through this source,
                // completed by OnDeviceConnected, OnDeviceDiscovered errors, the scan timeout,
                // cancellation or Dispose.
                _connectionTcs = new TaskCompletionSource<bool>();
                // Scanning stops when the caller cancels because the scan token is linked to it.
                _scanCts = CancellationTokenSource.CreateLinkedTokenSource(token);

                // 取消时结束等待并停止扫描
                var registration = token.Register(() =>
                {
                    // Cancellation completes the wait with false instead of throwing, and also
                    // stops any scan in progress.
                    _connectionTcs?.TrySetResult(false);
                    _ = StopScanningAsync();
                });

                try
                {
                    // 已配对/已连接的设备一般不出现在对 adapter.ScanMode 扫描结果中。
                    // 先按名称在 GetSystemConnectedOrPairedDevices 中查找（平台实现即可返回已配对设备，
                    // 未实现/无权限时可能抛出或返回空，均忽略后继续走扫描）。
                    var knownDevice = FindKnownDevice();
                    // A known device skips scanning entirely; a null result (no name, no match, or
                    // platform error) falls through to the scan.
                    if (knownDevice != null)
                    {
                        LogDebug($"从已知/已配对设备中找到目标: {knownDevice.Name}，直接连接...");
                        // The connect call uses its own default token, so caller cancellation ends
                        // only the wait, not the connection attempt; the DeviceConnected event
                        // then runs OnDeviceConnected, which completes the source.
                        try
                        {
                            // 设备已在系统层连接时，适配器立即返回且不触发 DeviceConnected，由本实例直接接管
                            if (knownDevice.State == DeviceState.Connected)
                                OnDeviceConnected(_adapter, new DeviceEventArgs { Device = knownDevice });
                            else
                                await _adapter.ConnectToDeviceAsync(knownDevice, new ConnectParameters(autoConnect: false, forceBleTransport: true), cancellationToken: default);
                        }
                        catch (Exception ex)
                        {
                            LogError($"连接已知设备 {knownDevice.Name} 失败", ex);
                            // A failed connect to the known device completes the wait with false;
                            // there is no fallback to scanning here.
                            _connectionTcs.TrySetResult(false);
                        }
                    }
                    else
                    {
                        LogDebug($"开始扫描蓝牙设备，目标: {_targetPrinter}");
                        // Matching, connecting and timeout are handled in the event handlers; the
                        // result is read from the completion source below.
                        await _adapter.StartScanningForDevicesAsync(cancellationToken: _scanCts.Token);
                    }

                    // 等待连接成功/失败/超时
                    return await _connectionTcs.Task;
                }
                finally
                {
                    // Removes the cancellation callback so it cannot fire into a later attempt's
                    // completion source after this call returns.
                    await registration.DisposeAsync();
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation surfacing as an exception, for example from the scan with a
                // cancelled token, is reported as a plain false.
                LogDebug("连接操作已取消");
                return false;
            }
            catch (Exception ex)
            {
                LogError("连接蓝牙打印机失败", ex);
                return false;
            }
            finally
            {
                // Runs on every exit path, so a later attempt always creates a fresh scan token
                // source.
                _scanCts?.Dispose();
                _scanCts = null;
            }
        }

        /// <summary>
        /// 在系统已连接/已配对设备中按名称查找目标设备。
        /// 部分设备（如已 bond 过的打印机）不会出现在 ScanMode 扫描结果中，
        /// 此处作为补充查找路径。
        /// </summary>
        private IDevice? FindKnownDevice()
        {
            // With no target name nothing is looked up, and the scan path then accepts the first
            // device it discovers.
            if (string.IsNullOrWhiteSpace(_targetPrinter))
                return null;

            try
            {
                var known = _adapter.GetSystemConnectedOrPairedDevices();
                foreach (var device in known)
                {
                    // Case-sensitive ordinal match on the advertised name; the first match in the
                    // platform's list wins.
                    if (string.Equals(device.Name, _targetPrinter, StringComparison.Ordinal))
                        return device;
                }
            }
            catch (Exception ex)
            {
                // Android/iOS 实现可能不支持或需要权限，忽略并继续走扫描
                LogDebug($"获取系统已配对/已连接设备失败（平台可能不支持）: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// 发送打印数据
        /// </summary>
        public async Task<bool> PrintAsync(byte[] data, CancellationToken token = default)
        {
            // Not being connected throws, while a missing or non-writable characteristic only
            // returns false.
            if (!Connected)
                throw new InvalidOperationException("未连接蓝牙打印机");

            if (Characteristic == null || !CanWrite)
            {
                LogWarning("蓝牙特征不可写");
                return false;
            }

            // Serializes concurrent PrintAsync calls so chunks from different jobs never
            // interleave; a cancellation while waiting here is thrown to the caller because it
            // happens before the try block, so no lock is released that was not taken.
            await _writeLock.WaitAsync(token);
            try
            {
                // 按 MTU 分包
                var chunks = SplitData(data, Mtu);
                // Example: 1000 bytes with Mtu 182 gives six chunks, five of 182 bytes and one of
                // 90; empty data gives zero chunks and the method reports success.
                LogDebug($"准备发送 {data.Length} 字节，分 {chunks.Count} 包");

                foreach (var chunk in chunks)
                {
                    token.ThrowIfCancellationRequested();

                    // The first failed chunk ends the job with false; chunks already written are
                    // not retracted.
                    if (!await WriteChunkAsync(chunk, token))
                        return false;

                    // 包间延迟
                    if (chunks.Count > 1)
                        await Task.Delay(WriteDelayMs, token);
                }

                LogDebug($"成功发送 {data.Length} 字节到 {Device?.Name}");
                return true;
            }
            catch (OperationCanceledException)
            {
                LogDebug("打印操作已取消");
                return false;
            }
            catch (Exception ex)
            {
                LogError("打印数据失败", ex);
                return false;
            }
            finally
            {
                // Skipped after Dispose because the semaphore has already been disposed there.
                if (!_isDisposed)
                    _writeLock.Release();
            }
        }
        // 批量打印任务
        public async Task<bool> PrintAsync(List<byte[]> dataList, CancellationToken token = default)
        {
            // Sends each buffer as its own PrintAsync call and stops at the first failure; an
            // empty list returns true.
            foreach (byte[] data in dataList)
            {
                if(!await PrintAsync(data, token))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// 按指定类型写入特征，统一封装 MainThread 调度与异常-> TaskCompletionSource 通道。
        /// BLE 操作作为异步状态机在上下文中执行，避免在 MainThread 上 .Wait()/.GetResult() 阻塞。
        /// </summary>
        private Task<int> WriteToCharacteristicAsync(
            byte[] data, CharacteristicWriteType writeType, CancellationToken token)
        {
            // BeginInvokeOnMainThread does not return the lambda's outcome, so this source carries
            // the write result or exception back to the awaiting caller.
            var tcs = new TaskCompletionSource<int>();

            MainThread.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    // WriteType is set on the shared characteristic immediately before each write;
                    // the write lock in PrintAsync keeps two writes from racing on this setting.
                    Characteristic.WriteType = writeType;
                    int result = await Characteristic.WriteAsync(data, token);
                    tcs.TrySetResult(result);
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            });

            return tcs.Task;
        }

        private async Task<bool> WriteChunkAsync(byte[] chunk, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();

            // 优先WithResponse
            try
            {
                int result = await WriteToCharacteristicAsync(chunk,
                    CharacteristicWriteType.WithResponse, token);
                // A result of 0 counts as success; any other value or an exception sends the same
                // chunk again WithoutResponse.
                if (result == 0) return true;
                LogDebug($"WithResponse 写入返回 {result}，回退 WithoutResponse");
            }
            catch (Exception ex)
            {
                LogDebug($"WithResponse 写入失败，回退 WithoutResponse: {ex.Message}");
            }

            // 回退WithoutResponse
            try
            {
                int result = await WriteToCharacteristicAsync(chunk,
                    CharacteristicWriteType.WithoutResponse, token);
                // The fallback is the last attempt for this chunk: a non-zero result or an
                // exception returns false.
                if (result == 0) return true;
                LogWarning($"WithoutResponse 写入返回 {result}");
                return false;
            }
            catch (Exception ex)
            {
                LogError("写入蓝牙特征失败", ex);
                return false;
            }
        }

        /// <summary>
        /// Copies data into consecutive blocks of chunkSize bytes, with only the last one shorter;
        /// for example 45 bytes at size 20 give 20, 20 and 5. chunkSize must be positive, which Mtu
        /// keeps by never dropping below 20.
        /// </summary>
        private static List<byte[]> SplitData(byte[] data, int chunkSize)
        {
            var chunks = new List<byte[]>();
            for (int i = 0; i < data.Length; i += chunkSize)
            {
                int length = Math.Min(chunkSize, data.Length - i);
                var chunk = new byte[length];
                Array.Copy(data, i, chunk, 0, length);
                chunks.Add(chunk);
            }
            return chunks;
        }

        #endregion

        #region 断开管理

        /// <summary>
        /// Adapter errors are only logged; CleanupConnection always runs, so local state is reset
        /// even when the disconnect call fails, and OnDisconnected fires with "手动断开" if a
        /// connection existed.
        /// </summary>
        public async Task DisconnectAsync()
        {
            if (Device != null)
            {
                try
                {
                    await _adapter.DisconnectDeviceAsync(Device);
                }
                catch (Exception ex)
                {
                    LogError("断开连接失败", ex);
                }
            }

            CleanupConnection("手动断开");
        }

        private async Task StopScanningAsync()
        {
            // Stopping is skipped when no scan is running, so cancellation and discovery can both
            // call this.
            if (_adapter.IsScanning)
            {
                await _adapter.StopScanningForDevicesAsync();
            }
        }

        #endregion

        #region 蓝牙事件处理

        private void OnBluetoothStateChanged(object sender, BluetoothStateChangedArgs e)
        {
            LogDebug($"蓝牙适配器状态: {e.OldState} --> {e.NewState}");

            // Only the Off state tears down the connection; other transitions are logged and
            // ignored.
            if (e.NewState == BluetoothState.Off)
            {
                if (Connected)
                    CleanupConnection("蓝牙已关闭");
            }
        }

        private void OnScanTimeoutElapsed(object sender, EventArgs e)
        {
            LogDebug("蓝牙扫描超时");
            // Has no effect when the attempt already completed, since TrySetResult ignores later
            // results.
            _connectionTcs?.TrySetResult(false);
        }

        /// <summary>
        /// async void event handler, so every failure is caught inside and turned into a false
        /// result.
        /// </summary>
        private async void OnDeviceDiscovered(object sender, DeviceEventArgs args)
        {
            // 不在等待连接时，扫描结果来自共享适配器上其他实例的扫描，不响应
            if (_connectionTcs?.Task.IsCompleted != false)
                return;

            string deviceName = args.Device.Name ?? "Unknown";

            // A blank target accepts any device; otherwise the name must match exactly, with an
            // unnamed device compared as "Unknown".
            if (!string.IsNullOrWhiteSpace(_targetPrinter) && deviceName != _targetPrinter)
                return;

            LogDebug($"发现目标设备: {deviceName}，开始连接...");

            try
            {
                // Scanning stops before connecting; success is reported later by OnDeviceConnected
                // via the DeviceConnected event.
                await StopScanningAsync();
                await _adapter.ConnectToDeviceAsync(args.Device, new ConnectParameters(autoConnect: false, forceBleTransport: true), cancellationToken: default);
            }
            catch (Exception ex)
            {
                LogError($"连接设备 {deviceName} 失败", ex);
                _connectionTcs?.TrySetResult(false);
            }
        }

        /// <summary>
        /// Also called directly by ConnectAsync when a known device is already connected at system
        /// level.
        /// </summary>
        private async void OnDeviceConnected(object sender, DeviceEventArgs e)
        {
            // 只在本实例等待连接时接管，且只接管目标设备：共享适配器上其他组件/实例连接的设备与本打印机无关
            if (_connectionTcs?.Task.IsCompleted != false ||
                (!string.IsNullOrWhiteSpace(_targetPrinter) && e.Device.Name != _targetPrinter))
                return;

            LogDebug($"已连接到设备: {e.Device.Name}");
            // Device is set before negotiation because NegotiateMtuAsync and
            // FindCharacteristicAsync both read it.
            Device = e.Device;

            try
            {
                // 1. MTU 协商
                await NegotiateMtuAsync();

                // 2. 查找打印特征
                bool success = await FindCharacteristicAsync();

                if (success)
                {
                    // Connected is set before OnConnected and the completion source, so
                    // subscribers and the awaiting ConnectAsync both observe a ready printer.
                    Connected = true;
                    LogDebug($"蓝牙打印机连接成功，MTU: {Mtu}");

                    // 通知外部：Connected = true 已铺设完毕
                    OnConnected?.Invoke(this);
                    _connectionTcs?.TrySetResult(true);
                }
                else
                {
                    LogWarning("未找到可用的打印特征");
                    // A device without a usable characteristic is disconnected before the attempt
                    // is reported as failed.
                    await _adapter.DisconnectDeviceAsync(e.Device);
                    _connectionTcs?.TrySetResult(false);
                }
            }
            catch (Exception ex)
            {
                LogError("处理设备连接失败", ex);
                _connectionTcs?.TrySetResult(false);
            }
        }

        /// <summary>
        /// Reacts only to the current Device, so disconnects of other devices on the shared adapter
        /// are ignored.
        /// </summary>
        private void OnDeviceDisconnected(object sender, DeviceEventArgs e)
        {
            // 共享适配器上其他设备的断开与本实例无关
            if (!Equals(e.Device, Device))
                return;

            // 设备主动断开连接
            LogDebug($"设备已断开: {e.Device.Name}");
            CleanupConnection("设备断开连接");
        }

        /// <summary>
        /// Same filter as OnDeviceDisconnected; the platform error text is passed on as the
        /// disconnect reason.
        /// </summary>
        private void OnDeviceConnectionLost(object sender, DeviceErrorEventArgs e)
        {
            if (!Equals(e.Device, Device))
                return;

            LogWarning($"连接丢失: {e.Device.Name}, 错误: {e.ErrorMessage}");
            CleanupConnection($"连接丢失: {e.ErrorMessage}");
        }

        // MTU 协商
        private async Task NegotiateMtuAsync()
        {
            if (Device == null)
                return;
            // Asks for 512 and subtracts the 3-byte ATT header: a granted 185 gives a payload of
            // 182, while 23 gives max(20, 20) = 20.
            try
            {
                // 对于Android系统:
                var mtu = await Device.RequestMtuAsync(512);
                // 有效载荷 = 协商 MTU - 3 字节 ATT 开销，至少 20 字节
                Mtu = Math.Max(mtu - 3, DefaultMtu);
                LogDebug($"MTU 协商结果: {mtu}, 有效载荷: {Mtu}");
            }
            catch (Exception ex)
            {
                LogDebug($"MTU 协商失败，使用默认值 {DefaultMtu}: {ex.Message}");
                // Any negotiation error leaves chunks at the 20-byte default.
                Mtu = DefaultMtu;
            }
        }

        /// <summary>
        /// 发现目标设备后，找到可用于写入打印数据的特征。
        /// 自动选择策略优先挑选打印机自有的私有服务，
        /// 其次兜底选择任意可写的非标准特征；选中的特征 ID 会缓存以加速后续连接。
        /// </summary>
        private async Task<bool> FindCharacteristicAsync()
        {
            if (Device == null)
                return false;

            var services = await Device.GetServicesAsync();
            // Selection order is forced UUID, then forced name, then cached id, then automatic
            // choice; a forced UUID or name that is not found returns false without trying the
            // later steps.
            LogDebug($"共发现 {services.Count} 个服务");

            // 按特征 ID 强制指定（完整 UUID）
            if (Guid.TryParse(_targetCharacteristic, out var characteristicId))
            {
                foreach (var service in services)
                {
                    var ch = await service.GetCharacteristicAsync(characteristicId);
                    if (ch != null && ch.CanWrite)
                    {
                        Service = service;
                        Characteristic = ch;
                        LogDebug($"找到指定特征: {characteristicId}");
                        return true;
                    }
                }
                // The forced UUID was absent or not writable in every service.
                LogWarning($"未找到指定特征: {characteristicId}");
                return false;
            }

            // 按特征名称在所有服务中搜索
            if (!string.IsNullOrWhiteSpace(_targetCharacteristic))
            {
                // Name matching is exact and takes the first writable match in service order.
                foreach (var service in services)
                {
                    foreach (var ch in await service.GetCharacteristicsAsync())
                    {
                        if (ch.CanWrite && ch.Name == _targetCharacteristic)
                        {
                            Service = service;
                            Characteristic = ch;
                            LogDebug($"找到指定名称特征: {ch.Name} ({ch.Id})");
                            return true;
                        }
                    }
                }
                LogWarning($"未找到指定名称的特征: {_targetCharacteristic}");
                return false;
            }

            // 有缓存的特征 ID 时优先直接使用
            var cachedId = GetCachedCharacteristicId(_targetPrinter);
            // The cache is keyed by printer name and is only consulted when Port is blank; a stale
            // id falls through to automatic selection.
            if (cachedId.HasValue)
            {
                foreach (var service in services)
                {
                    var ch = await service.GetCharacteristicAsync(cachedId.Value);
                    if (ch != null && ch.CanWrite)
                    {
                        Service = service;
                        Characteristic = ch;
                        LogDebug($"使用缓存的特征: {cachedId}");
                        return true;
                    }
                }
                LogDebug("缓存特征不可用，回退自动选择");
            }

            // Holds the first writable characteristic outside the SIG 0x2Axx range, in discovery
            // order, used only if no private service offers a writable one.
            ICharacteristic? fallback = null;
            IService? fallbackService = null;

            foreach (var service in services)
            {
                // Services are examined in the order the device reports them, so the first private
                // service with any writable characteristic wins.
                bool isPrivate = IsPrivateService(service.Id);
                LogDebug($"服务: {service.Name} ({service.Id})，私有={isPrivate}");

                foreach (var ch in await service.GetCharacteristicsAsync())
                {
                    LogDebug($"  特征: {ch.Name} ({ch.Id})，CanWrite={ch.CanWrite}");

                    if (!ch.CanWrite)
                        continue;

                    // 策略1：优先私有服务的特征（通常是打印机自有）
                    if (isPrivate)
                    {
                        // Selection ends here and the choice is cached so the next connection to
                        // the same name can skip the search.
                        Service = service;
                        Characteristic = ch;
                        // 缓存目标设备对应的特征 ID
                        SetCachedCharacteristicId(_targetPrinter, ch.Id);
                        LogDebug($"选中私有服务可写特征: {ch.Name} ({ch.Id})");
                        return true;
                    }

                    // 策略2：记录第一个可写的非标准特征作为兜底
                    if (!IsStandardCharacteristic(ch.Id))
                    {
                        // ??= keeps the earliest candidate; both fields are assigned together on
                        // the first hit since both start null.
                        fallback ??= ch;
                        fallbackService ??= service;
                    }
                }
            }

            // 策略2：没有私有服务的特征时，使用兜底的非标准特征
            if (fallback != null && fallbackService != null)
            {
                // The fallback is cached as well, so later connections reuse it through the cache
                // step.
                Service = fallbackService;
                Characteristic = fallback;
                SetCachedCharacteristicId(_targetPrinter, fallback.Id);
                LogWarning($"未找到私有服务特征，兜底使用: {fallback.Name} ({fallback.Id})");
                return true;
            }

            LogWarning("未找到任何可用的可写特征");
            return false;
        }

        // 读取缓存
        private static Guid? GetCachedCharacteristicId(string host)
        {
            // 直接使用 Preferences.Default，不依赖 IPreferences
            // DI 注入，避免 BluetoothPosPrinter 必须通过 DI 构造的耦合。
            // 非 MAUI 宿主（测试/WinForms）读 preferences 会抛出 PlatformNotSupportedException/
            // InvalidOperationException 等异常；这里统一按"无缓存"处理。
            try
            {
                // Key is the prefix plus the trimmed host, so " P1 " and "P1" share an entry; a
                // null host yields the bare prefix.
                var key = CharCacheKeyPrefix + host?.Trim();
                // A missing entry returns the empty default, which fails to parse and becomes
                // null.
                return Guid.TryParse(Preferences.Default.Get(key, string.Empty), out var id)
                    ? id
                    : null;
            }
            catch
            {
                // Any Preferences failure, such as a host without MAUI storage, is treated as no
                // cached id.
                return null;
            }
        }
        // 写入缓存
        private static void SetCachedCharacteristicId(string host, Guid characteristicId)
        {
            // 同上：静默失败，不破坏非 MAUI 宿主或预览模式下的正常连接
            try
            {
                var key = CharCacheKeyPrefix + host?.Trim();
                // Stored as text and parsed back by GetCachedCharacteristicId.
                Preferences.Default.Set(key, characteristicId.ToString());
            }
            catch
            {
                // Preferences 环境/宿主限制导致失败时，忽略，连接流程继续走自动选择特征路线
            }
        }

        // 私有服务判定：非 SIG 基础 UUID 的服务，或短 UUID >= 0xF000 的服务
        private static bool IsPrivateService(Guid serviceId)
        {
            // A UUID not built on the SIG base suffix counts as private.
            if (!TryGetShortUuid(serviceId, out var shortUuid))
                return true;  // 128位非BT SIG服务，按私有服务

            // Example: 0xFFF0 is private, 0x180A is not.
            return shortUuid >= 0xF000;
        }

        private static bool IsStandardCharacteristic(Guid characteristicId)
        {
            // Only short UUIDs are considered standard; a full custom UUID never is.
            if (!TryGetShortUuid(characteristicId, out var shortUuid))
                return false;

            // 0x2A00~0x2AFF：SIG 标准 GATT 特征
            return shortUuid >= 0x2A00 && shortUuid <= 0x2AFF;
        }

        // 从 SIG 基础 UUID 形式的 128 位 UUID 中提取短 UUID
        private static bool TryGetShortUuid(Guid uuid, out ushort shortUuid)
        {
            // Example: 0000180a-0000-1000-8000-00805f9b34fb ends with the base suffix and its
            // first eight hex digits parse to 0x180A; a value above 0xFFFF fails ushort parsing
            // and returns false.
            var text = uuid.ToString("D").ToLowerInvariant();
            const string blueBaseSuffix = "-0000-1000-8000-00805f9b34fb";

            if (text.EndsWith(blueBaseSuffix, StringComparison.Ordinal) &&
                ushort.TryParse(text[..8], System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out shortUuid))
            {
                return true;
            }

            // The out value must be assigned on the failure path too.
            shortUuid = 0;
            return false;
        }

        #endregion

        #region 清理和权限

        /// <summary>
        /// wasConnected is captured before the flag is cleared so the disconnect notice goes out
        /// only after a real connection; Mtu is kept and renegotiated on the next connection.
        /// </summary>
        private void CleanupConnection(string reason)
        {
            bool wasConnected = Connected;

            Connected = false;
            Characteristic = null;
            Service?.Dispose();
            Service = null;
            Device = null;

            if (wasConnected)
            {
                LogDebug($"连接已清理: {reason}");
                // 仅在曾经连接过的情况下对外通知断开事件，避免初次连接前误触发
                OnDisconnected?.Invoke(this, reason);
            }
        }

        /// <summary>
        /// Asks the user only when the permission is not already granted; any status other than
        /// Granted ends the connect with false.
        /// </summary>
        private async Task<bool> CheckBluetoothPermissionsAsync()
        {
            LogDebug("检查蓝牙权限...");

            var status = await Permissions.CheckStatusAsync<Permissions.Bluetooth>();
            if (status != PermissionStatus.Granted)
                status = await Permissions.RequestAsync<Permissions.Bluetooth>();

            if (status == PermissionStatus.Granted)
                return true;

            LogWarning("蓝牙权限未授予");
            return false;
        }

        #endregion

        #region 日志

        /// <summary>
        /// Every log line gets the same class prefix, whichever logger receives it.
        /// </summary>
        private void LogDebug(string message)
        {
            if (_logger != null)
                _logger.LogDebug("[BluetoothPosPrinter] {Message}", message);
            else
                Log.Debug("[BluetoothPosPrinter] {Message}", message);
        }
        private void LogWarning(string message)
        {
            if (_logger != null)
                _logger.LogWarning("[BluetoothPosPrinter] {Message}", message);
            else
                Log.Warning("[BluetoothPosPrinter] {Message}", message);
        }
        /// <summary>
        /// The exception, when given, is passed as the structured exception argument rather than
        /// placed in the message text.
        /// </summary>
        private void LogError(string message, Exception? ex = null)
        {
            if (_logger != null)
            {
                if (ex != null)
                    _logger.LogError(ex, "[BluetoothPosPrinter] {Message}", message);
                else
                    _logger.LogError("[BluetoothPosPrinter] {Message}", message);
            }
            else
            {
                if (ex != null)
                    Log.Error(ex, "[BluetoothPosPrinter] {Message}", message);
                else
                    Log.Error("[BluetoothPosPrinter] {Message}", message);
            }
        }

        #endregion


        #region 资源释放 -事件解绑

        /// <summary>
        /// Guarded by _isDisposed, so repeated calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed) return;
            _isDisposed = true;

            try
            {
                // Cancels any running scan before its token source is disposed.
                _scanCts?.Cancel();
                _scanCts?.Dispose();
                // 结束仍在等待的 ConnectAsync（事件即将解绑，不会再有结果）
                _connectionTcs?.TrySetResult(false);

                if (Device != null && Connected)
                {
                    // The disconnect is started but not awaited; local cleanup proceeds
                    // immediately.
                    _adapter.DisconnectDeviceAsync(Device).ConfigureAwait(false);
                }

                // Raises OnDisconnected with "Disposed" if the printer was connected.
                CleanupConnection("Disposed");

                // 移除事件
                _ble.StateChanged -= OnBluetoothStateChanged;
                // Handlers are detached so the shared adapter no longer calls into this instance.
                _adapter.ScanTimeoutElapsed -= OnScanTimeoutElapsed;
                _adapter.DeviceDiscovered -= OnDeviceDiscovered;
                _adapter.DeviceConnected -= OnDeviceConnected;
                _adapter.DeviceDisconnected -= OnDeviceDisconnected;
                _adapter.DeviceConnectionLost -= OnDeviceConnectionLost;

                // After this, PrintAsync's finally skips Release because _isDisposed is already
                // set.
                _writeLock.Dispose();
            }
            catch (Exception ex)
            {
                LogError("Dispose 时发生错误", ex);
            }

            // Called after the try block so it runs even when cleanup logged an error.
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
