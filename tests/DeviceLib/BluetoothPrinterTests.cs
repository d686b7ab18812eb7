using com.maui.devices;
using com.maui.devices.models;
using Plugin.BLE;
using Xunit;

namespace Tests.DeviceLib;

[Collection(DeviceLibEnv.Name)]
public class BluetoothPrinterTests
{
    /// <summary>
    /// Puts a 16-bit id into the Bluetooth base UUID: Sig("ff02") gives
    /// 0000ff02-0000-1000-8000-00805f9b34fb.
    /// </summary>
    private static Guid Sig(string shortId) => Guid.Parse($"0000{shortId}-0000-1000-8000-00805f9b34fb");

    /// <summary>A BLE printer connected (or not) to a stand-in device with the given GATT layout.</summary>
    private static async Task<(BluetoothPosPrinter, string file)> ConnectAsync(string name, string gatt, string port = "")
    {
        var dir = DeviceLibEnv.TempDir();
        DeviceLibEnv.Set("MAUI_APPDATA", dir);
        // Other is listed before the target, so a printer that took the first device found would
        // write to /dev/null and the file checks would fail.
        DeviceLibEnv.Set("BLE_DEVICES", $"Other=/dev/null;{name}={dir}/out.bin@{gatt}");
        var printer = new BluetoothPosPrinter(new Printer { Category = (int)DeviceCategory.Bluetooth, Host = name, Port = port });
        // The result is ignored so that tests of failed connections still get a printer back;
        // those tests check Connected themselves.
        await printer.ConnectAsync(new CancellationTokenSource(5000).Token);
        return (printer, $"{dir}/out.bin");
    }

    [Fact]
    public async Task Scans_connects_prints_in_mtu_chunks_and_disconnects()
    {
        var (printer, file) = await ConnectAsync("PT-210", "ff00/ff02");
        using var _ = printer;
        var gone = new List<string>();
        printer.OnDisconnected += (_, reason) => gone.Add(reason);

        Assert.True(printer.Connected);
        Assert.Equal(509, printer.Mtu); // 请求 512 - 3 字节 ATT 开销
        // Scanning has stopped once the device is connected.
        Assert.False(CrossBluetoothLE.Current.Adapter.IsScanning);

        var data = Enumerable.Range(0, 1200).Select(i => (byte)i).ToArray(); // 3 包；替身拒收超过 MTU 的包
        // The parts of 100 and 1100 bytes must arrive joined in order; at 509 bytes per write, the
        // 1200 bytes go as 509, 509 and 182.
        Assert.True(await printer.PrintAsync([data[..100], data[100..]]));
        Assert.Equal(data, DeviceLibEnv.Read(file));

        await printer.DisconnectAsync();
        Assert.False(printer.Connected);
        // DisconnectAsync raises OnDisconnected exactly once.
        Assert.Single(gone);
        // After a disconnect, printing throws rather than returning false.
        await Assert.ThrowsAsync<InvalidOperationException>(() => printer.PrintAsync([1]));
    }

    // Printers sharing the adapter keep their own devices; a printer of a device already connected takes it over
    // (the adapter raises nothing for a device already connected).
    [Fact]
    public async Task Printers_sharing_the_adapter_keep_their_own_devices()
    {
        var dir = DeviceLibEnv.TempDir();
        DeviceLibEnv.Set("MAUI_APPDATA", dir);
        DeviceLibEnv.Set("BLE_DEVICES", $"PT-210={dir}/a.bin;PT-300={dir}/b.bin");
        BluetoothPosPrinter Printer(string name) => new(new Printer { Category = (int)DeviceCategory.Bluetooth, Host = name });
        using var a = Printer("PT-210");
        using var b = Printer("PT-300");
        Assert.True(await a.ConnectAsync(new CancellationTokenSource(5000).Token));
        Assert.True(await b.ConnectAsync(new CancellationTokenSource(5000).Token));
        Assert.True(await a.PrintAsync([1]));
        Assert.Equal([1], DeviceLibEnv.Read($"{dir}/a.bin"));

        // Disconnecting b must not be taken by a as its own disconnect.
        await b.DisconnectAsync();
        Assert.True(a.Connected);

        using var again = Printer("PT-210");
        Assert.True(await again.ConnectAsync(new CancellationTokenSource(5000).Token));
        Assert.True(await again.PrintAsync([2]));
        // The 2 lands after a's 1 in the same a.bin, so both printers reached the one device file.
        Assert.Equal([1, 2], DeviceLibEnv.Read($"{dir}/a.bin"));
    }

    [Fact]
    public async Task Port_names_the_characteristic_by_uuid_or_name()
    {
        const string gatt = "1800/2a00,abcd/1234,ff00/ff02";
        // A full UUID string in Port selects that characteristic.
        var (byId, _) = await ConnectAsync("ById", gatt, Sig("1234").ToString());
        using (byId) Assert.Equal(Sig("1234").ToString(), byId.CharacteristicId);

        // A bare 1234 resolves to the same UUID, Sig("1234").
        var (byName, _) = await ConnectAsync("ByName", gatt, "1234");
        using (byName) Assert.Equal(Sig("1234").ToString(), byName.CharacteristicId);

        // A UUID that is not in the layout leaves the printer unconnected instead of falling back
        // to another characteristic.
        var (missing, _) = await ConnectAsync("Missing", gatt, Sig("9999").ToString());
        using (missing) Assert.False(missing.Connected);
    }

    [Fact]
    public async Task Picks_private_service_first_then_non_standard_else_fails()
    {
        // With ff00/ff02 present, it is chosen over abcd/1234, and 1800/2a00 is never taken.
        var (privateFirst, file) = await ConnectAsync("Private", "1800/2a00,abcd/1234,ff00/ff02");
        using (privateFirst)
        {
            Assert.Equal(Sig("ff02").ToString(), privateFirst.CharacteristicId);
            Assert.True(await privateFirst.PrintAsync([7]));
            Assert.Equal([7], DeviceLibEnv.Read(file));
        }

        // Without ff00, abcd/1234 is chosen; 1800 is the standard Generic Access service and is
        // passed over.
        var (fallback, _) = await ConnectAsync("Fallback", "1800/2a00,abcd/1234");
        using (fallback) Assert.Equal(Sig("1234").ToString(), fallback.CharacteristicId);

        // Here the only candidate besides 1800/2a00 is marked with !, and the printer stays
        // unconnected.
        var (none, _) = await ConnectAsync("ReadOnly", "1800/2a00,ff00/ff02!");
        using (none) Assert.False(none.Connected);
    }
}
