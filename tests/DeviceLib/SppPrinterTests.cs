using com.maui.devices;
using com.maui.devices.models;
using Xunit;

namespace Tests.DeviceLib;

[Collection(DeviceLibEnv.Name)]
public class SppPrinterTests
{
    private const string SppUuid = "00001101-0000-1000-8000-00805f9b34fb";

    private static async Task<bool> PrintToAsync(string host)
    {
        using var printer = PrinterFactory.Create(new Printer { Category = (int)DeviceCategory.Bluetooth, Host = host, Port = SppUuid })!;
        return await printer.ConnectAsync() && await printer.PrintAsync([[1, 2], [3]]);
    }

    [Fact]
    public async Task Prints_to_the_paired_device_named_exactly_first_then_partly()
    {
        var dir = DeviceLibEnv.TempDir();
        DeviceLibEnv.Set("SPP_DEVICES", $"TC58 Pro={dir}/pro.bin;TC58={dir}/tc58.bin;CAPRICE TC58BT={dir}/bt.bin");

        Assert.True(await PrintToAsync("TC58"));
        Assert.Equal([1, 2, 3], DeviceLibEnv.Read($"{dir}/tc58.bin"));
        Assert.True(await PrintToAsync("58bt")); // 部分匹配（不区分大小写）→ CAPRICE TC58BT
        Assert.Equal([1, 2, 3], DeviceLibEnv.Read($"{dir}/bt.bin"));
        Assert.False(File.Exists($"{dir}/pro.bin"));

        Assert.False(await PrintToAsync("Nope"));

        // 同一实例重连：旧连接先释放，释放后不留句柄
        using (var printer = PrinterFactory.Create(new Printer { Category = (int)DeviceCategory.Bluetooth, Host = "TC58", Port = SppUuid })!)
        {
            Assert.True(await printer.ConnectAsync());
            Assert.True(await printer.ConnectAsync());
        }
        Assert.Equal(0, DeviceLibEnv.OpenHandles($"{dir}/tc58.bin"));
    }
}
