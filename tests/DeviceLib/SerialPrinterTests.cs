using System.Diagnostics;
using com.maui.devices;
using com.maui.devices.models;
using Xunit;

namespace Tests.DeviceLib;

[Collection(DeviceLibEnv.Name)]
public class SerialPrinterTests
{
    [Fact]
    public async Task Prints_to_a_pty_named_by_host_at_the_default_baud()
    {
        var dir = DeviceLibEnv.TempDir();
        // pty 的另一端写入文件，充当打印机
        using var socat = Process.Start(new ProcessStartInfo("socat", ["-u", $"pty,raw,echo=0,link={dir}/tty", $"CREATE:{dir}/out.bin"]))!;
        try
        {
            await DeviceLibEnv.Until(() => File.Exists($"{dir}/tty"));
            using var printer = new SerialPosPrinter(new Printer { Category = (int)DeviceCategory.Serial, Host = $"{dir}/tty" });
            Assert.True(await printer.ConnectAsync());
            Assert.True(await printer.PrintAsync([[0x1b, 0x40], [0x41, 0x0a]], default));
            await DeviceLibEnv.Until(() => DeviceLibEnv.Read($"{dir}/out.bin").Length == 4);
            Assert.Equal([0x1b, 0x40, 0x41, 0x0a], DeviceLibEnv.Read($"{dir}/out.bin"));

            // 同一实例重连：旧串口先关闭，释放后不留句柄
            Assert.True(await printer.ConnectAsync());
            Assert.True(await printer.PrintAsync([[0x42]], default));
            await DeviceLibEnv.Until(() => DeviceLibEnv.Read($"{dir}/out.bin").Length == 5);
            Assert.Equal(0x42, DeviceLibEnv.Read($"{dir}/out.bin")[^1]);
            printer.Dispose();
            Assert.Equal(0, DeviceLibEnv.OpenHandles($"{dir}/tty"));
        }
        finally
        {
            socat.Kill();
        }
    }

    [Fact]
    public async Task Bad_port_name_fails_to_connect()
    {
        using var missing = new SerialPosPrinter(new Printer { Host = "/dev/no-such-tty", Port = "9600" });
        Assert.False(await missing.ConnectAsync());
        using var empty = new SerialPosPrinter(new Printer { Host = " " });
        Assert.False(await empty.ConnectAsync());
        await Assert.ThrowsAsync<InvalidOperationException>(() => empty.PrintAsync([1], default));
    }
}
