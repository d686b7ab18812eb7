using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using com.maui.devices.models;
using global::SipClient.Models;
using global::SipClient.Printing;
using global::SipClient.WebViewBridge;
using Xunit;

namespace Tests.SipClient;

[Collection("SipClient app")]
public class PrintQueueTests
{
    static Printer At(int port) => new() { Name = "P" + port, Category = 1, Host = "127.0.0.1", Port = port.ToString() };

    static (TcpListener, int) Listen(int receiveBuffer = 0)
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        if (receiveBuffer > 0) l.Server.ReceiveBufferSize = receiveBuffer;
        l.Start();
        return (l, ((IPEndPoint)l.LocalEndpoint).Port);
    }

    static async Task<string> Read(TcpClient c, int count)
    {
        var buf = new byte[count];
        await c.GetStream().ReadExactlyAsync(buf).AsTask().WaitAsync(TimeSpan.FromSeconds(15));
        return Encoding.Latin1.GetString(buf);
    }

    /// <summary>A queue of its own on the app's web view (short retry intervals), its messages going to the page.</summary>
    static async Task<PrintQueueService> Queue(AppRun run, int retries = 4, int[]? intervals = null)
    {
        var page = await Web.MainPageOf(run);
        var q = await run.Host.InvokeAsync(() => new PrintQueueService(Web.Field<BridgeWebView>(page, "_webView"),
            AppJsonSerializerOptions.DefaultOptions, retries, intervals));
        q.MarkWebReady();
        return q;
    }

    // Print from the page → the bytes reach the network printer; the page gets queued → printing → succeeded.
    // Bad base64 is refused at once.
    [Fact]
    public async Task Print_reaches_the_network_printer_and_the_page_hears_each_status()
    {
        using var run = await Web.Start();
        var (printer, port) = Listen();
        var accepted = printer.AcceptTcpClientAsync();
        var reply = await Web.Invoke(run, "print", $"{{printer:{Web.Printer("K", port)},data:'SGVsbG8gcHJpbnRlcgo=',jobContent:'order 1'}}");
        Assert.StartsWith("ok {\"ok\":true,\"message\":\"已加入打印队列\",\"jobId\":", reply);
        var id = Web.JobId(reply);
        Assert.Equal("queued,printing,succeeded", await Web.Statuses(run, id, "succeeded"));
        using var client = await accepted.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("Hello printer\n", await Read(client, 14));
        Assert.Contains("\"jobContent\":\"order 1\"", await Web.Until(run, "JSON.stringify(got[got.length - 1][1])"));
        printer.Stop();

        Assert.Equal("ok {\"ok\":false,\"message\":\"打印数据无效（Base64解析失败）\"}",
            await Web.Invoke(run, "print", $"{{printer:{Web.Printer("K", port)},data:'%%%'}}"));
    }

    // A job that can't print is listed; retry makes a new job in its place; cancel removes it.
    [Fact]
    public async Task Queue_lists_retries_as_new_and_cancels()
    {
        using var run = await Web.Start();
        var id = Web.JobId(await Web.Invoke(run, "print", $"{{printer:{Web.Printer("Gone", Web.DeadPort())},data:'SGk='}}"));
        await Web.Statuses(run, id, "retrying");
        var list = await Web.Invoke(run, "printQueue.list");
        Assert.Contains($"\"id\":\"{id}\"", list);
        Assert.Contains("\"status\":\"retrying\"", list);

        var retry = await Web.Invoke(run, "printQueue.retry", $"{{jobId:'{id}'}}");
        Assert.StartsWith("ok {\"ok\":true", retry);
        var again = Web.JobId(retry);
        Assert.NotEqual(id, again);
        await Web.Statuses(run, again, "retrying");
        list = await Web.Invoke(run, "printQueue.list");
        Assert.Contains(again, list);
        Assert.DoesNotContain(id, list);

        Assert.Equal("ok {\"ok\":true,\"message\":\"已取消\"}", await Web.Invoke(run, "printQueue.cancel", $"{{jobId:'{again}'}}"));
        Assert.StartsWith("ok {\"ok\":false", await Web.Invoke(run, "printQueue.cancel", $"{{jobId:'{again}'}}"));
        Assert.Equal("ok {\"ok\":true,\"tasks\":[]}", await Web.Invoke(run, "printQueue.list"));
    }

    // A dead printer: each retry waits its interval (back-off), the last attempt fails the job for good.
    [Fact]
    public async Task Dead_printer_retries_with_back_off_then_fails()
    {
        using var run = await Web.Start();
        using var queue = await Queue(run, 2, [1, 2]);
        var id = await queue.EnqueueAsync(At(Web.DeadPort()), "SGk=");
        Assert.Equal("queued,printing,retrying,printing,retrying,printing,failed", await Web.Statuses(run, id, "failed"));
        var at = JsonSerializer.Deserialize<long[]>(await run.Run(
            $"got.filter(function(g){{return g[1].jobId=='{id}' && g[1].status=='printing'}}).map(function(g){{return g[0]}})"))!;
        Assert.InRange(at[1] - at[0], 950, 5000);
        Assert.InRange(at[2] - at[1], 1950, 6000);
        var listed = JsonSerializer.Serialize(await queue.ListTasksAsync());
        Assert.Contains("\"status\":\"failed\",\"attempt\":3,\"maxAttempts\":3", listed);
    }

    // print-queue.json: a job unfinished when the app quits is listed as failed at the next start, not printed.
    [Fact]
    public async Task Unfinished_jobs_are_listed_failed_after_restart()
    {
        var run = await Web.Start();
        var id = Web.JobId(await Web.Invoke(run, "print", $"{{printer:{Web.Printer("Gone", Web.DeadPort())},data:'SGk=',jobContent:'A-1'}}"));
        await Web.Statuses(run, id, "retrying");
        run.Dispose();

        using var again = await Web.Start(run);
        var list = await Web.Invoke(again, "printQueue.list");
        Assert.Contains($"\"id\":\"{id}\",\"content\":\"A-1\"", list);
        Assert.Contains("\"status\":\"failed\",\"attempt\":1", list);
        await Task.Delay(300);
        Assert.Equal("[]", await Web.Until(again, "JSON.stringify(got)"));
    }

    // One job per printer at a time: while a printer takes a big job, its next job waits; another printer prints.
    [Fact]
    public async Task One_job_per_printer_at_a_time()
    {
        using var run = await Web.Start();
        using var queue = await Queue(run);
        var (slow, slowPort) = Listen(4096);
        var (fast, fastPort) = Listen();
        var big = new byte[6 << 20];
        var first = await queue.EnqueueAsync(At(slowPort), Convert.ToBase64String(big));
        var second = await queue.EnqueueAsync(At(slowPort), "dGFpbA==");
        var other = await queue.EnqueueAsync(At(fastPort), "SGk=");

        await Web.Statuses(run, other, "succeeded");
        using (var c = await fast.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10)))
            Assert.Equal("Hi", await Read(c, 2));
        Assert.Equal("queued,printing", await Web.Statuses(run, first, "printing"));
        Assert.Equal("queued", await Web.Statuses(run, second, "queued"));

        using var client = await slow.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.EndsWith("\0\0tail", await Read(client, big.Length + 4));
        Assert.Equal("queued,printing,succeeded", await Web.Statuses(run, second, "succeeded"));
        var order = await Web.Until(run, "got.map(function(g){return g[1].jobId.slice(-6)+':'+g[1].status}).join()");
        Assert.True(order.IndexOf(first[^6..] + ":succeeded") < order.IndexOf(second[^6..] + ":printing"), order);
        slow.Stop();
        fast.Stop();
    }
}
