using com.maui.devices;
using com.maui.devices.models;
using Xunit;

namespace Tests.DeviceLib;

[Collection(DeviceLibEnv.Name)]
public class UsbPrinterTests
{
    private static UsbPosPrinter Usb() => new(new Printer { Category = (int)DeviceCategory.Usb, Host = "0x0416", Port = "0x5011" });

    [Fact]
    public async Task Prints_raw_to_the_usb_port_printer_through_the_spooler()
    {
        var dir = DeviceLibEnv.TempDir();
        DeviceLibEnv.Set("WINSPOOL_DIR", dir);
        DeviceLibEnv.Set("WINSPOOL_PRINTERS", "Office=LPT1;收银-80=USB001");

        using var printer = Usb();
        Assert.True(await printer.ConnectAsync());
        Assert.True(await printer.PrintAsync([1, 2], default));
        Assert.True(await printer.PrintAsync([[3], [4, 5]], default));
        Assert.Equal([1, 2, 3, 4, 5], DeviceLibEnv.Read($"{dir}/收银-80.prn"));
    }

    [Fact]
    public async Task Without_a_usb_printer_connect_fails_unless_one_printer_is_installed()
    {
        var dir = DeviceLibEnv.TempDir();
        DeviceLibEnv.Set("WINSPOOL_DIR", dir);

        DeviceLibEnv.Set("WINSPOOL_PRINTERS", "");
        using (var none = Usb()) Assert.False(await none.ConnectAsync());

        DeviceLibEnv.Set("WINSPOOL_PRINTERS", "Office=LPT1;PDF=FILE:");
        using (var two = Usb())
        {
            Assert.False(await two.ConnectAsync());
            await Assert.ThrowsAsync<InvalidOperationException>(() => two.PrintAsync([1], default));
        }

        DeviceLibEnv.Set("WINSPOOL_PRINTERS", "Office=LPT1");
        using var only = Usb();
        Assert.True(await only.ConnectAsync());
        Assert.True(await only.PrintAsync([9], default));
        Assert.Equal([9], DeviceLibEnv.Read($"{dir}/Office.prn"));
    }
}
