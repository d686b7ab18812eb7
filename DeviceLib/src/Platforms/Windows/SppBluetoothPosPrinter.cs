/*
 * Connects to a paired classic Bluetooth printer over an RFCOMM serial-port service and streams
 * ESC/POS bytes to it. ConnectAsync finds the device by the name in Host and opens an
 * RfcommDeviceService. It then connects a StreamSocket and wraps the socket's output in a
 * DataWriter. Those three objects live together and are released together by DisposePlatform. The
 * PrintAsync overloads require Connected and push bytes through the writer. Logging goes to the
 * injected ILogger if present, otherwise to the static Serilog Log.
 */
using Microsoft.Extensions.Logging;
using Serilog;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Devices.Enumeration;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;
using System.Linq;
using com.maui.devices.models;

namespace com.maui.devices
{
    /// <summary>
    /// Windows 经典蓝牙(SPP/RFCOMM)打印机实现
    /// </summary>
    /// <remarks>
    /// Host 属性存放设备名(如 "CAPRICE TC58BT")；Port 属性忽略。
    /// 需要设备已配对。
    /// </remarks>
    public class SppBluetoothPosPrinter : IPosPrinter, System.IDisposable
    {
        /// <summary>
        /// The service, socket and writer are set together on a successful connect and cleared
        /// together by DisposePlatform. PrintPlatformAsync only checks _writer.
        /// </summary>
        private RfcommDeviceService? _rfcommService;
        private StreamSocket? _socket;
        private DataWriter? _writer;
        /// <summary>
        /// May hold null despite its declared type, because the constructor accepts a null logger.
        /// </summary>
        private readonly ILogger<SppBluetoothPosPrinter> _logger;
        private Printer _config;
        private bool _isDisposed = false;

        /// <summary>
        /// Initialised to an empty delegate, so RaiseOnConnected can invoke it without a null
        /// check.
        /// </summary>
        public event System.Action<object> OnConnected = delegate { };

        public SppBluetoothPosPrinter(Printer config, ILogger<SppBluetoothPosPrinter>? logger = null)
        {
            _config = config ?? throw new System.ArgumentNullException(nameof(config));
            _logger = logger;
            InitializePlatform();
        }

        /// <summary>打印机配置</summary>
        public Printer Config => _config;

        /// <summary>打印机类型</summary>
        public System.Type PrinterType => typeof(SppBluetoothPosPrinter);

        /// <summary>是否已连接</summary>
        public bool Connected { get; protected set; }

        /// <summary>连接断开事件</summary>
        public event System.Action<object, string>? OnDisconnected;

        /// <summary>
        /// 连接经典蓝牙(SPP/RFCOMM)打印机。
        /// </summary>
        public Task<bool> ConnectAsync(CancellationToken token = default)
        {
            return ConnectAsync(_config, token);
        }

        /// <summary>
        /// A non-null cfg replaces the stored config. A null cfg reuses the stored one. The token
        /// is not passed to any of the connect calls.
        /// </summary>
        public Task<bool> ConnectAsync(Printer cfg, CancellationToken token)
        {
            var effective = cfg ?? _config;
            if (cfg != null)
                _config = cfg;
            return ConnectPlatformAsync(effective, token);
        }

        /// <summary>
        /// Windows 经典蓝牙(RFCOMM)实现
        /// </summary>
        private async Task<bool> ConnectPlatformAsync(Printer cfg, CancellationToken token)
        {
            try
            {
                var targetName = (cfg.Host ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(targetName))
                {
                    ErrorMessage("未指定蓝牙设备名(Host)");
                    return false;
                }

                // Only devices that expose the RFCOMM serial-port service are listed, so a printer
                // that offers only BLE will not appear.
                var devices = await DeviceInformation.FindAllAsync(
                    RfcommDeviceService.GetDeviceSelector(RfcommServiceId.SerialPort));

                DeviceInformation? target = null;
                // An exact, case-insensitive name match is preferred over the substring match
                // below.
                foreach (var d in devices)
                {
                    if (string.Equals(d.Name, targetName, StringComparison.OrdinalIgnoreCase))
                    {
                        target = d;
                        break;
                    }
                }

                if (target == null)
                {
                    // 尝试包含匹配
                    foreach (var d in devices)
                    {
                        if (!string.IsNullOrEmpty(d.Name) &&
                            d.Name.Contains(targetName, StringComparison.OrdinalIgnoreCase))
                        {
                            target = d;
                            break;
                        }
                    }
                }

                if (target == null)
                {
                    ErrorMessage($"未找到已配对的 SPP 蓝牙设备: {targetName}");
                    // Lists every discovered SPP device name at debug level, to help correct the
                    // Host setting.
                    foreach (var d in devices)
                        DebugMessage($"  可用 SPP 设备: {d.Name}");
                    return false;
                }

                DebugMessage($"找到 SPP 设备: {target.Name}，连接中...");
                // Old resources are released only after a target is found. A failed lookup above
                // leaves any existing connection in place.
                DisposePlatform(); // 重连：先释放之前的服务、套接字和写入器
                _rfcommService = await RfcommDeviceService.FromIdAsync(target.Id);
                // FromIdAsync can return null, for example when access to the device is denied.
                // That case is reported separately from thrown errors.
                if (_rfcommService == null)
                {
                    ErrorMessage("无法打开 RFCOMM(SPP) 服务，请确认打印机已配对且为经典蓝牙 SPP");
                    return false;
                }

                _socket = new StreamSocket();
                // Connects using the host and service names taken from the RFCOMM service.
                // Encryption is allowed without requiring authentication.
                await _socket.ConnectAsync(
                    _rfcommService.ConnectionHostName,
                    _rfcommService.ConnectionServiceName,
                    SocketProtectionLevel.BluetoothEncryptionAllowNullAuthentication);

                _writer = new DataWriter(_socket.OutputStream);

                DebugMessage($"SPP 连接成功: {target.Name}");
                RaiseOnConnected();
                return true;
            }
            catch (System.Exception ex)
            {
                ErrorMessage("SPP 连接失败", ex);
                return false;
            }
        }

        /// <summary>
        /// 打印 ESC/POS 数据
        /// </summary>
        public Task<bool> PrintAsync(byte[] escposData, CancellationToken token)
        {
            // Throws instead of returning false when not connected. Callers must connect first or
            // handle InvalidOperationException.
            if (!Connected)
                throw new InvalidOperationException("未连接到蓝牙(SPP)打印机");

            return PrintPlatformAsync(escposData, token);
        }

        public async Task<bool> PrintAsync(List<byte[]> escposDataList, CancellationToken token)
        {
            if (!Connected)
                throw new InvalidOperationException("未连接到蓝牙(SPP)打印机");

            // Chunks are sent in order and stop at the first failure or cancellation, and earlier
            // chunks stay sent. An empty list returns true.
            foreach (var data in escposDataList)
            {
                if (token.IsCancellationRequested)
                    return false;

                if (!await PrintPlatformAsync(data, token))
                    return false;
            }
            return true;
        }

        private async Task<bool> PrintPlatformAsync(byte[] data, CancellationToken token)
        {
            if (_writer == null)
            {
                ErrorMessage("SPP 未连接");
                return false;
            }
            try
            {
                // WriteBytes only buffers the data in the writer. StoreAsync commits the buffer to
                // the socket stream, and FlushAsync pushes it out. Skipping StoreAsync would send
                // nothing.
                _writer.WriteBytes(data);
                // AsTask(token) lets cancellation abort the wait. The resulting exception is
                // caught below and turned into false.
                await _writer.StoreAsync().AsTask(token);
                await _writer.FlushAsync().AsTask(token);
                DebugMessage($"已发送 {data.Length} 字节(Spp)");
                return true;
            }
            catch (System.Exception ex)
            {
                ErrorMessage("SPP 打印失败", ex);
                return false;
            }
        }

        /// <summary>
        /// 引发连接成功事件
        /// </summary>
        protected void RaiseOnConnected()
        {
            Connected = true;
            OnConnected(this);
        }

        /// <summary>
        /// 引发连接断开事件
        /// </summary>
        protected void RaiseOnDisconnected(string reason)
        {
            // Clears Connected before invoking handlers, so a handler sees the printer as
            // disconnected.
            Connected = false;
            OnDisconnected?.Invoke(this, reason);
        }

        /// <summary>输出调试日志</summary>
        protected void DebugMessage(string message)
        {
            if (_logger != null)
                _logger.LogDebug("[SppBluetoothPosPrinter] {Message}", message);
            else
                Log.Debug("[SppBluetoothPosPrinter] {Message}", message);
        }

        /// <summary>输出错误日志</summary>
        protected void ErrorMessage(string message, System.Exception? ex = null)
        {
            if (_logger != null)
            {
                if (ex != null)
                    _logger.LogError(ex, "[SppBluetoothPosPrinter] {Message}", message);
                else
                    _logger.LogError("[SppBluetoothPosPrinter] {Message}", message);
            }
            else
            {
                if (ex != null)
                    Log.Error(ex, "[SppBluetoothPosPrinter] {Message}", message);
                else
                    Log.Error("[SppBluetoothPosPrinter] {Message}", message);
            }
        }

        public void Dispose()
        {
            // Repeated calls do nothing after the first. Dispose releases the connection and
            // clears Connected without raising OnDisconnected.
            if (_isDisposed)
                return;

            _isDisposed = true;
            DisposePlatform();
            Connected = false;
            System.GC.SuppressFinalize(this);
        }

        /// <summary>初始化平台特定的连接管理</summary>
        private void InitializePlatform()
        {
            DebugMessage("Windows SPP initialized");
        }

        /// <summary>释放平台特定资源</summary>
        private void DisposePlatform()
        {
            try
            {
                // DetachStream runs before the writer is disposed, so disposing the writer does
                // not also close the socket's output stream. The socket is then disposed
                // explicitly, before the service it was opened from.
                _writer?.DetachStream();
                _writer?.Dispose();
                _writer = null;

                _socket?.Dispose();
                _socket = null;

                _rfcommService?.Dispose();
                _rfcommService = null;
            }
            catch (System.Exception ex)
            {
                // Errors are logged, not thrown. A failure partway through leaves the remaining
                // fields as they were.
                ErrorMessage("释放 SPP 资源失败", ex);
            }
        }
    }
}
