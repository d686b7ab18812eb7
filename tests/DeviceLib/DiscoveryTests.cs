using System.IO.Ports;
using com.maui.devices;
using Plugin.BLE;
using Xunit;

namespace Tests.DeviceLib;

[Collection(DeviceLibEnv.Name)]
public class DiscoveryTests
{
    [Fact]
    public async Task Lists_system_printers_ble_names_and_serial_ports()
    {
        DeviceLibEnv.Set("WINSPOOL_PRINTERS", "POS-80=USB001;pos-80=USB002;Office=LPT1");
        Assert.Equal(["POS-80", "Office"], PrinterDiscovery.EnumerateSystemPrinters());

        DeviceLibEnv.Set("BLE_DEVICES", "PT-210=/dev/null;MTP-II=/dev/null");
        CrossBluetoothLE.Current.Adapter.ScanTimeout = 1000;
        Assert.Equal(["MTP-II", "PT-210"], (await PrinterDiscovery.EnumerateBluetoothDevicesAsync(100)).Order());

        Assert.Equal(SerialPort.GetPortNames(), PrinterDiscovery.EnumerateSerialPorts());
    }
}
