/*
 * Sends ESC/POS byte data to a printer over a serial COM port. ConnectAsync reads the port name
 * from Host and the baud rate from Port, then opens a SerialPort at 8 data bits, no parity, one
 * stop bit and no handshake. A successful open sets Connected through RaiseOnConnected. The
 * PrintAsync overloads require Connected and write through the port's BaseStream. Reconnecting or
 * disposing closes any open port first. Logging goes to the injected ILogger if one was given,
 * otherwise to the static Serilog Log.
 */
using System.IO.Ports;
using System.Threading.Tasks;
using com.maui.devices.models;
using Microsoft.Extensions.Logging;
using Serilog;

namespace com.maui.devices
{
    /// <summary>
    /// Windows 串口打印机实现
    /// </summary>
    /// <remarks>
    /// Host 属性存放 COM 端口名(如 "COM3")；Port 属性存放波特率(默认 9600)。
    /// </remarks>
    public class SerialPosPrinter : IPosPrinter, System.IDisposable
    {
        /// <summary>
        /// Null until the first successful connect attempt and after DisposePlatform. Replaced on
        /// each reconnect.
        /// </summary>
        private SerialPort? _serialPort;
        private const int DefaultBaudRate = 9600;
        /// <summary>
        /// May hold null despite its declared type, because the constructor accepts a null logger.
        /// DebugMessage and ErrorMessage check for that.
        /// </summary>
        private readonly ILogger<SerialPosPrinter> _logger;
        private Printer _config;
        private bool _isDisposed = false;

        /// <summary>
        /// Initialised to an empty delegate, so RaiseOnConnected can invoke it without a null
        /// check.
        /// </summary>
        public event System.Action<object> OnConnected = delegate { };

        public SerialPosPrinter(Printer config, ILogger<SerialPosPrinter>? logger = null)
        {
            _config = config ?? throw new System.ArgumentNullException(nameof(config));
            _logger = logger;
            InitializePlatform();
        }

        /// <summary>打印机配置</summary>
        public Printer Config => _config;

        /// <summary>打印机类型</summary>
        public System.Type PrinterType => typeof(SerialPosPrinter);

        /// <summary>是否已连接</summary>
        public bool Connected { get; protected set; }

        /// <summary>连接断开事件</summary>
        public event System.Action<object, string>? OnDisconnected;

        /// <summary>
        /// 连接串口打印机。Host=COM 端口名，Port=波特率。
        /// </summary>
        public Task<bool> ConnectAsync(CancellationToken token = default)
        {
            return ConnectAsync(_config, token);
        }

        /// <summary>
        /// A non-null cfg replaces the stored config for later parameterless connects. A null cfg
        /// reuses the stored one. The cancellation token is not consulted while opening the port.
        /// </summary>
        public Task<bool> ConnectAsync(Printer cfg, CancellationToken token)
        {
            var effective = cfg ?? _config;
            if (cfg != null)
                _config = cfg;
            return ConnectPlatformAsync(effective, token);
        }

        /// <summary>
        /// Windows 串口实现
        /// </summary>
        private Task<bool> ConnectPlatformAsync(Printer cfg, CancellationToken token)
        {
            try
            {
                var portName = (cfg.Host ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(portName))
                {
                    ErrorMessage("未指定串口号(Host)");
                    return Task.FromResult(false);
                }

                // A positive integer in Port is used as the baud rate. For example, "115200" gives
                // 115200, while "0", "abc" or null fall back to 9600.
                var baud = int.TryParse(cfg.Port, out var p) && p > 0 ? p : DefaultBaudRate;
                // Must run before the new SerialPort is created, so the previous handle to the
                // port is released before reopening.
                DisposePlatform(); // 重连：先关闭之前打开的串口
                _serialPort = new SerialPort(portName, baud, Parity.None, 8, StopBits.One)
                {
                    Handshake = Handshake.None,
                    WriteTimeout = 3000,
                    ReadTimeout = 0
                };
                // Open throws if the port is missing or already in use. That exception is caught
                // below, logged, and turned into false.
                _serialPort.Open();
                DebugMessage($"串口打开成功: {portName} @ {baud}");
                RaiseOnConnected();
                return Task.FromResult(true);
            }
            catch (System.Exception ex)
            {
                ErrorMessage("打开串口失败", ex);
                return Task.FromResult(false);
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
                throw new InvalidOperationException("未连接到串口打印机");

            return PrintPlatformAsync(escposData, token);
        }

        public async Task<bool> PrintAsync(List<byte[]> escposDataList, CancellationToken token)
        {
            if (!Connected)
                throw new InvalidOperationException("未连接到串口打印机");

            // Chunks are sent in order and stop at the first failure or cancellation, and chunks
            // already sent are not undone. An empty list returns true without writing.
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
            if (_serialPort == null || !_serialPort.IsOpen)
            {
                ErrorMessage("串口未打开");
                return false;
            }
            try
            {
                // Writing through BaseStream instead of SerialPort.Write lets the cancellation
                // token apply. Cancellation or a write timeout surfaces as an exception, which
                // becomes false.
                await _serialPort.BaseStream.WriteAsync(data, 0, data.Length, token);
                await _serialPort.BaseStream.FlushAsync(token);
                DebugMessage($"已发送 {data.Length} 字节(Serial)");
                return true;
            }
            catch (System.Exception ex)
            {
                ErrorMessage("串口写入失败", ex);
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
                _logger.LogDebug("[SerialPosPrinter] {Message}", message);
            else
                Log.Debug("[SerialPosPrinter] {Message}", message);
        }

        /// <summary>输出错误日志</summary>
        protected void ErrorMessage(string message, System.Exception? ex = null)
        {
            if (_logger != null)
            {
                if (ex != null)
                    _logger.LogError(ex, "[SerialPosPrinter] {Message}", message);
                else
                    _logger.LogError("[SerialPosPrinter] {Message}", message);
            }
            else
            {
                if (ex != null)
                    Log.Error(ex, "[SerialPosPrinter] {Message}", message);
                else
                    Log.Error("[SerialPosPrinter] {Message}", message);
            }
        }

        public void Dispose()
        {
            // Repeated calls do nothing after the first. Dispose closes the port and clears
            // Connected without raising OnDisconnected.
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
            DebugMessage("Windows Serial initialized");
        }

        /// <summary>释放平台特定资源</summary>
        private void DisposePlatform()
        {
            // Errors while closing are logged, not thrown, and the finally always clears the
            // field. The next connect therefore starts from a null port.
            try
            {
                if (_serialPort != null)
                {
                    if (_serialPort.IsOpen)
                        _serialPort.Close();
                    _serialPort.Dispose();
                }
            }
            catch (System.Exception ex)
            {
                ErrorMessage("释放串口资源失败", ex);
            }
            finally
            {
                _serialPort = null;
            }
        }
    }
}
