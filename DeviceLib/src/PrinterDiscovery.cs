/*
 * Gathers candidate printer names from three sources: installed system printers via
 * RawPrintHelper.EnumerateLocalPrinters, Bluetooth LE device names via the Plugin.BLE adapter, and
 * serial port names via SerialPort. Each method stands alone and swallows exceptions, returning an
 * empty or partial array instead of throwing.
 */
using System.IO.Ports;
using Plugin.BLE;
using static com.maui.devices.RawPrintHelper;

namespace com.maui.devices
{
    /// <summary>
    /// 枚举本机系统打印机名称
    /// </summary>
    public static class PrinterDiscovery
    {
        /// <summary>
        /// 枚举当前系统已安装的本机打印机
        /// </summary>
        public static string[] EnumerateSystemPrinters()
        {
            try
            {
                // Blank names are dropped, and names that differ only in case collapse into one.
                return EnumerateLocalPrinters()
                    .Select(p => p.Name)
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }
            catch
            {
                return [];
            }
        }

        /// <summary>
        /// 枚举已系统配对 + 扫描到的 BLE 设备名称（无 MAC 校验）
        /// </summary>
        public static async Task<string[]> EnumerateBluetoothDevicesAsync(int scanTimeoutMs = 10000)
        {
            // A case-insensitive set, so a device that is both paired and seen in the scan is
            // listed once.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                var adapter = CrossBluetoothLE.Current.Adapter;

                // Each stage catches its own failures, so a failed paired-device query still lets
                // the scan run, and whatever was collected is returned.
                try
                {
                    var connected = adapter.GetSystemConnectedOrPairedDevices();
                    foreach (var d in connected)
                    {
                        if (!string.IsNullOrWhiteSpace(d.Name))
                            names.Add(d.Name);
                    }
                }
                catch
                {
                }

                try
                {
                    void OnDeviceDiscovered(object? sender, Plugin.BLE.Abstractions.EventArgs.DeviceEventArgs args)
                    {
                        if (!string.IsNullOrWhiteSpace(args.Device.Name))
                            names.Add(args.Device.Name);
                    }

                    // The handler is attached before scanning and detached in the finally; the
                    // method waits scanTimeoutMs after the start call returns, then stops the scan
                    // if it is still running.
                    adapter.DeviceDiscovered += OnDeviceDiscovered;
                    try
                    {
                        await adapter.StartScanningForDevicesAsync();
                        await Task.Delay(scanTimeoutMs);

                        if (adapter.IsScanning)
                            await adapter.StopScanningForDevicesAsync();
                    }
                    finally
                    {
                        adapter.DeviceDiscovered -= OnDeviceDiscovered;
                    }
                }
                catch
                {
                }
            }
            catch
            {
            }

            return [.. names];
        }

        /// <summary>
        /// 枚举系统串口名称列表
        /// </summary>
        public static string[] EnumerateSerialPorts()
        {
            try
            {
                // A platform failure gives an empty array, not an exception.
                return SerialPort.GetPortNames();
            }
            catch
            {
                return [];
            }
        }
    }
}
