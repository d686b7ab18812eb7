/*
 * Sends raw ESC/POS bytes to a Windows spooler printer through RawPrintHelper. Connecting only
 * looks up a printer name with RawPrintHelper.FindUsbPrinterName and keeps it in _printerName.
 * When a name is found, it sets Connected and raises OnConnected; the configured vendor and
 * product IDs are only written to the log. Both PrintAsync overloads require Connected and throw
 * InvalidOperationException otherwise. They pass one byte array to PrintPlatformAsync, which runs
 * RawPrintHelper.SendRaw on the thread pool and reports lookup and print failures as a logged
 * false instead of an exception. Logs go to the injected ILogger when one is given, else to
 * Serilog's static Log.
 */
using System.Threading.Tasks;
using com.maui.devices.models;
using Microsoft.Extensions.Logging;
using Serilog;

namespace com.maui.devices
{
    /// <summary>
    /// Windows USB 打印机实现（经系统打印后台 winspool 发送 RAW 数据）
    /// </summary>
    /// <remarks>
    /// Host 属性存放厂商ID(VID)；Port 属性存放产品ID(PID)，仅用于日志。
    /// 连接时选取 USB 端口上的打印机（或唯一的一台打印机）。
    /// </remarks>
    public class UsbPosPrinter : IPosPrinter, System.IDisposable
    {
        /// <summary>
        /// Spooler printer name from the last lookup: null before any connect and after Dispose,
        /// and null or empty after a failed lookup.
        /// </summary>
        private string? _printerName;
        private readonly ILogger<UsbPosPrinter>? _logger;
        /// <summary>
        /// Replaced by any non-null config passed to ConnectAsync, so Config returns the one last
        /// used to connect.
        /// </summary>
        private Printer _config;
        private bool _isDisposed = false;

        /// <summary>
        /// Starts with an empty delegate, so RaiseOnConnected can invoke it without a null check.
        /// </summary>
        public event System.Action<object> OnConnected = delegate { };

        public UsbPosPrinter(Printer config, ILogger<UsbPosPrinter>? logger = null)
        {
            _config = config ?? throw new System.ArgumentNullException(nameof(config));
            _logger = logger;
            InitializePlatform();
        }

        /// <summary>打印机配置</summary>
        public Printer Config => _config;

        /// <summary>打印机类型</summary>
        public System.Type PrinterType => typeof(UsbPosPrinter);

        /// <summary>是否已连接</summary>
        public bool Connected { get; protected set; }

        /// <summary>连接断开事件</summary>
        public event System.Action<object, string>? OnDisconnected;

        /// <summary>
        /// 连接 USB 打印机。Host=VID，Port=PID。
        /// </summary>
        public Task<bool> ConnectAsync(CancellationToken token = default)
        {
            return ConnectAsync(_config, token);
        }

        public Task<bool> ConnectAsync(Printer cfg, CancellationToken token)
        {
            // A null cfg connects with the stored config; a non-null one also replaces it.
            var effective = cfg ?? _config;
            if (cfg != null)
                _config = cfg;
            return ConnectPlatformAsync(effective, token);
        }

        /// <summary>
        /// Windows 打印后台实现：查找 USB 端口上的打印机
        /// </summary>
        private Task<bool> ConnectPlatformAsync(Printer cfg, CancellationToken token)
        {
            try
            {
                // IDs are printed as four uppercase hex digits, e.g. a vendor ID of 255 gives
                // 0x00FF; cfg is not passed to the lookup below.
                DebugMessage($"查找 USB 打印机 VID=0x{cfg.GetUsbVendorId():X4} PID=0x{cfg.GetUsbProductId():X4}");
                _printerName = RawPrintHelper.FindUsbPrinterName();
                // A null or empty name means no printer was found: returns false without raising
                // OnConnected.
                if (string.IsNullOrEmpty(_printerName))
                {
                    ErrorMessage("未找到 USB 打印机");
                    return Task.FromResult(false);
                }

                DebugMessage($"USB 打印机: {_printerName}");
                RaiseOnConnected();
                return Task.FromResult(true);
            }
            catch (System.Exception ex)
            {
                ErrorMessage("查找 USB 打印机失败", ex);
                return Task.FromResult(false);
            }
        }

        /// <summary>
        /// 打印 ESC/POS 数据
        /// </summary>
        public Task<bool> PrintAsync(byte[] escposData, CancellationToken token)
        {
            if (!Connected)
                throw new InvalidOperationException("未连接到 USB 打印机");

            return PrintPlatformAsync(escposData, token);
        }

        /// <summary>
        /// A null list throws from SelectMany; segments are joined in list order, e.g. [1B 40] and
        /// [41 0A] become one 4-byte job.
        /// </summary>
        public Task<bool> PrintAsync(List<byte[]> escposDataList, CancellationToken token)
        {
            if (!Connected)
                throw new InvalidOperationException("未连接到 USB 打印机");

            // 多段数据合并为一个 RAW 打印作业
            return PrintPlatformAsync(escposDataList.SelectMany(d => d).ToArray(), token);
        }

        private async Task<bool> PrintPlatformAsync(byte[] data, CancellationToken token)
        {
            // Read once into a local so the send uses one name even if Dispose clears the field
            // meanwhile.
            var name = _printerName;
            if (string.IsNullOrEmpty(name))
            {
                ErrorMessage("USB 打印机未连接");
                return false;
            }
            try
            {
                // The token is only checked before the thread-pool task starts; if it is already
                // cancelled, the await throws and the catch below turns that into false.
                if (!await Task.Run(() => RawPrintHelper.SendRaw(name, data), token))
                {
                    ErrorMessage($"USB 打印失败: {name}");
                    return false;
                }
                DebugMessage($"已发送 {data.Length} 字节(Usb)");
                return true;
            }
            catch (System.Exception ex)
            {
                ErrorMessage("USB 打印失败", ex);
                return false;
            }
        }

        /// <summary>
        /// 引发连接成功事件
        /// </summary>
        protected void RaiseOnConnected()
        {
            // Set before the event so handlers already see the printer as connected.
            Connected = true;
            OnConnected(this);
        }

        /// <summary>输出调试日志</summary>
        protected void DebugMessage(string message)
        {
            if (_logger != null)
                _logger.LogDebug("[UsbPosPrinter] {Message}", message);
            else
                Log.Debug("[UsbPosPrinter] {Message}", message);
        }

        /// <summary>输出错误日志</summary>
        protected void ErrorMessage(string message, System.Exception? ex = null)
        {
            if (_logger != null)
            {
                if (ex != null)
                    _logger.LogError(ex, "[UsbPosPrinter] {Message}", message);
                else
                    _logger.LogError("[UsbPosPrinter] {Message}", message);
            }
            else
            {
                if (ex != null)
                    Log.Error(ex, "[UsbPosPrinter] {Message}", message);
                else
                    Log.Error("[UsbPosPrinter] {Message}", message);
            }
        }

        public void Dispose()
        {
            // Second and later calls return at once.
            if (_isDisposed)
                return;

            _isDisposed = true;
            // Only the stored name is released; this class holds no connection object between
            // prints.
            DisposePlatform();
            Connected = false;
            System.GC.SuppressFinalize(this);
        }

        /// <summary>初始化平台特定的连接管理</summary>
        private void InitializePlatform()
        {
            DebugMessage("Windows USB initialized");
        }

        /// <summary>释放平台特定资源（打印后台无常驻连接）</summary>
        private void DisposePlatform()
        {
            _printerName = null;
        }
    }
}
