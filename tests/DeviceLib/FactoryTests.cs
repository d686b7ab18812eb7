/*
 * Checks PrinterFactory: Create maps a Printer's Category to a driver type, and for Bluetooth the
 * Port decides between the SPP and BLE drivers; the IServiceProvider overloads choose the same
 * way. CreateAndConnectAsync must hand back only a connected printer, giving null on a refused
 * connection or an unknown category. A printer it gave up on must leave no handler reacting to
 * later connections and no scan running.
 */
using com.maui.devices;
using com.maui.devices.models;
using com.maui.devices.printer;
using Microsoft.Extensions.Logging;
using Plugin.BLE;
using Xunit;

namespace Tests.DeviceLib;

[Collection(DeviceLibEnv.Name)]
public class FactoryTests
{
    /// <summary>
    /// Resolves a service type only when the given logger is an instance of it: a
    /// ListLogger&lt;SppBluetoothPosPrinter&gt; answers ILogger&lt;SppBluetoothPosPrinter&gt; or
    /// ILogger, and every other request gets null.
    /// </summary>
    private sealed class Services(object logger) : IServiceProvider
    {
        public object? GetService(Type serviceType) => serviceType.IsInstanceOfType(logger) ? logger : null;
    }

    [Fact]
    public void Create_picks_the_driver_by_category_and_spp_by_port()
    {
        // The Serial Port Profile UUID, short id 1101, on the Bluetooth base UUID.
        const string spp = "00001101-0000-1000-8000-00805f9b34fb";
        // Builds and disposes a printer and reports its driver type, using the static factory
        // unless a provider is given; gives null when no driver was made.
        Type? Made(int category, string port = "", IServiceProvider? sp = null)
        {
            var cfg = new Printer { Category = category, Host = "127.0.0.1", Port = port };
            using var printer = sp == null ? PrinterFactory.Create(cfg) : sp.Create(cfg);
            return printer?.PrinterType;
        }

        Assert.Equal(typeof(NetworkPosPrinter), Made((int)DeviceCategory.Network));
        // Only the SPP UUID in Port selects the SPP driver; any other UUID, or an empty Port,
        // gives the BLE driver.
        Assert.Equal(typeof(SppBluetoothPosPrinter), Made((int)DeviceCategory.Bluetooth, spp));
        Assert.Equal(typeof(BluetoothPosPrinter), Made((int)DeviceCategory.Bluetooth, "0000ff02-0000-1000-8000-00805f9b34fb"));
        Assert.Equal(typeof(BluetoothPosPrinter), Made((int)DeviceCategory.Bluetooth));
        Assert.Equal(typeof(UsbPosPrinter), Made((int)DeviceCategory.Usb));
        Assert.Equal(typeof(SerialPosPrinter), Made((int)DeviceCategory.Serial));
        // Category 0 and an unknown 99 give no printer rather than an exception.
        Assert.Null(Made(0));
        Assert.Null(Made(99));

        // Going through a provider that holds a logger does not change the choice.
        var sp = new Services(new ListLogger<SppBluetoothPosPrinter>());
        Assert.Equal(typeof(SppBluetoothPosPrinter), Made((int)DeviceCategory.Bluetooth, spp, sp));
        Assert.Null(Made(99, "", sp));
    }

    [Fact]
    public async Task CreateAndConnect_returns_a_connected_printer_or_null()
    {
        // Port 0 lets the system choose a free port, which is read back from LocalEndpoint.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        var cfg = new Printer { Category = (int)DeviceCategory.Network, Host = "127.0.0.1", Port = port.ToString() };

        using (var printer = await PrinterFactory.CreateAndConnectAsync(cfg))
            Assert.True(printer is { Connected: true });
        // With the listener stopped, the connection fails and the factory returns null rather than
        // throwing.
        listener.Stop();
        Assert.Null(await PrinterFactory.CreateAndConnectAsync(cfg));
        Assert.Null(await PrinterFactory.CreateAndConnectAsync(new Printer { Category = 99 }));
    }

    [Fact]
    public async Task CreateAndConnect_disposes_the_printer_that_failed()
    {
        var dir = DeviceLibEnv.TempDir();
        DeviceLibEnv.Set("MAUI_APPDATA", dir);
        DeviceLibEnv.Set("BLE_DEVICES", $"PT-210={dir}/ble.bin");
        var failedLog = new ListLogger<BluetoothPosPrinter>();
        // Cancels after 300 ms, ending the scan for Nope, which BLE_DEVICES does not list.
        using var cts = new CancellationTokenSource(300);

        // 扫描不到 "Nope"：取消后返回 null；其事件处理若未解绑，会对之后别的连接作出反应
        Assert.Null(await new Services(failedLog).CreateAndConnectAsync(
            new Printer { Category = (int)DeviceCategory.Bluetooth, Host = "Nope" }, cts.Token));
        // Drops whatever the failed attempt logged, so the check below sees only what came later.
        failedLog.Lines.Clear();

        using var other = await PrinterFactory.CreateAndConnectAsync(
            new Printer { Category = (int)DeviceCategory.Bluetooth, Host = "PT-210" }, new CancellationTokenSource(5000).Token);
        Assert.True(other is { Connected: true });
        // failedLog was given only to the failed printer, so any line here would come from that
        // printer reacting after it was disposed.
        Assert.Empty(failedLog.Lines);
        // Neither the cancelled scan nor the successful connect leaves the adapter scanning.
        Assert.False(CrossBluetoothLE.Current.Adapter.IsScanning);
    }
}
