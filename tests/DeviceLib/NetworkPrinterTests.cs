using System.Net;
using System.Net.Sockets;
using com.maui.devices.models;
using com.maui.devices.printer;
using Xunit;

namespace Tests.DeviceLib;

[Collection(DeviceLibEnv.Name)]
public class NetworkPrinterTests
{
    private static (TcpListener, Printer) Listen(string host = "127.0.0.1")
    {
        // 监听打印机将解析到的地址（DNS 名取第一个地址）
        var listener = new TcpListener(IPAddress.TryParse(host, out var ip) ? ip : Dns.GetHostAddresses(host)[0], 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        return (listener, new Printer { Category = (int)DeviceCategory.Network, Host = host, Port = port.ToString() });
    }

    private static async Task<byte[]> ReadAsync(Stream stream, int count)
    {
        var buffer = new byte[count];
        await stream.ReadExactlyAsync(buffer).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
        return buffer;
    }

    [Fact]
    public async Task Prints_receives_and_disconnects()
    {
        var (listener, cfg) = Listen();
        using var printer = new NetworkPosPrinter(cfg);
        var events = new List<string>();
        printer.OnConnected += _ => events.Add("connected");
        printer.OnDisconnected += (_, reason) => events.Add("disconnected");
        var received = new TaskCompletionSource<byte[]>();
        printer.OnReceived += (_, data) => received.TrySetResult(data);

        Assert.True(await printer.ConnectAsync());
        using var far = await listener.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(5));
        var stream = far.GetStream();

        Assert.True(await printer.PrintAsync([1, 2, 3]));
        Assert.True(await printer.PrintAsync([[4, 5], [], [6]]));
        Assert.Equal([1, 2, 3, 4, 5, 6], await ReadAsync(stream, 6));

        await stream.WriteAsync(new byte[] { 0x10, 0x04 }); // 状态回传
        Assert.Equal([0x10, 0x04], await received.Task.WaitAsync(TimeSpan.FromSeconds(5)));

        await printer.DisconnectAsync();
        Assert.False(printer.Connected);
        Assert.Equal(["connected", "disconnected"], events);
        Assert.Equal(0, await stream.ReadAsync(new byte[1]).AsTask().WaitAsync(TimeSpan.FromSeconds(5)));
        listener.Stop();
    }

    [Fact]
    public async Task Connects_by_dns_name_and_fails_on_an_unknown_host()
    {
        var (listener, cfg) = Listen("localhost");
        using var printer = new NetworkPosPrinter(cfg);
        Assert.True(await printer.ConnectAsync());
        listener.Stop();

        using var unknown = new NetworkPosPrinter(new Printer { Host = "no-such-host.invalid" });
        Assert.False(await unknown.ConnectAsync());
    }

    [Fact]
    public async Task Far_end_close_raises_OnDisconnected()
    {
        var (listener, cfg) = Listen();
        using var printer = new NetworkPosPrinter(cfg);
        var gone = new TaskCompletionSource<string>();
        printer.OnDisconnected += (_, reason) => gone.TrySetResult(reason);
        Assert.True(await printer.ConnectAsync());

        (await listener.AcceptTcpClientAsync()).Dispose();
        await gone.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.False(printer.Connected);
        await Assert.ThrowsAsync<InvalidOperationException>(() => printer.PrintAsync([1]));
        listener.Stop();
    }
}
