/*
 * Runs the phone service as a separate dotnet process while the test plays both the SIP server and
 * the CRM. The fixture listens on loopback port 0 for each of them, rewrites appsettings.json so
 * the service connects to those ports, and starts one shared service instance. The SIP link is a
 * line protocol: lines the service sends land in Peer.Lines, and the test answers with Send. A
 * minimal HTTP responder puts CRM post bodies into Posts, and the service's stdout goes into
 * Service.Out. Wait.For takes lines from these queues until one matches, discarding the rest, so
 * tests sharing f.Main use distinct call ids.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

namespace Tests.SipekPhoneSrv
{
    /* Сервис запускается как у пользователя (dotnet SipekPhoneSrv.dll ПОРТ); SIP-сервер и CRM играет тест */
    public class SipekPhoneSrvTests : IClassFixture<ServiceFixture>
    {
        /// <summary>
        /// xUnit builds one ServiceFixture for the whole class and passes it to every test
        /// instance, so Main, Server and Posts are shared.
        /// </summary>
        private readonly ServiceFixture f;
        public SipekPhoneSrvTests(ServiceFixture f) { this.f = f; }

        /// <summary>
        /// Builds the fragment a CRM post must contain. For example, Ev("Invite", "21") gives
        /// "Event":"Invite","CallID":"21".
        /// </summary>
        private static string Ev(string name, string id) => $"\"Event\":\"{name}\",\"CallID\":\"{id}\"";

        /// <summary>
        /// Announces an incoming call from the fake SIP server and waits for its CRM post, so the
        /// steps that follow start from a call the service has already reported.
        /// </summary>
        private void Invite(string id, string phone)
        {
            f.Server.Send($"INVITE {id} {phone}");
            Wait.For(f.Posts, Ev("Invite", id));
        }

        [Fact]
        public void StartRegistersOnArgumentPortAndUnregistersAtExit()
        {
            // A second service registers with the same SIP listener, and f.Accept takes its
            // connection instead of the fixture's.
            using var svc = new Service();
            var server = f.Accept();
            Wait.For(server.Lines, "REGISTER 100 secret");
            server.Send("OK");
            Wait.For(svc.Out, "Application started");
            Assert.Equal("yes", svc.Get("testinvite"));
            // Sends signal 2 through libc kill. The service must send UNREGISTER and then exit
            // within Wait.Timeout.
            svc.Interrupt();
            Wait.For(server.Lines, "UNREGISTER");
            Assert.True(svc.Exited());
        }

        [Fact]
        public void StartWithoutArgumentTakesPortFromConfigBesideTheProgram()
        {
            // Without a port argument, the service is started from the temp directory and reads
            // the port from the config file beside the program.
            using var svc = new Service(argument: false);
            var server = f.Accept();
            Wait.For(server.Lines, "REGISTER 100 secret");
            server.Send("OK");
            Wait.For(svc.Out, "Application started");
            Assert.Equal("yes", svc.Get("testinvite"));
        }

        [Fact]
        public void ApiAnswersAndHangsUp()
        {
            Invite("21", "5552");
            Assert.Contains("\"sessionId\":\"21\",\"errCode\":0", f.Main.Api("answer", "{\"sessionId\":21}"));
            Wait.For(f.Server.Lines, "ANSWER 21");
            Assert.Contains("\"errCode\":0", f.Main.Api("bye", "{\"sessionId\":21}"));
            Wait.For(f.Server.Lines, "HANGUP 21");
        }

        [Fact]
        public void IncomingCallGoesToCrmAndNotification()
        {
            f.Server.Send("INVITE 31 5553");
            Assert.Contains("\"CashID\":\"1\"", Wait.For(f.Posts, Ev("Invite", "31")));
            // The service prints notifications to stdout named by kind, call id and phone, for
            // example invite_31_5553.
            Wait.For(f.Main.Out, "[Invite] invite_31_5553");
            Wait.For(f.Main.Out, "[Hangup] hangup_31_5553");
        }

        [Fact]
        public void NotificationClicks()
        {
            Invite("41", "5554");
            // Typing a notification's name on stdin acts as a click on it. Because BROWSER is set
            // to echo, the address the click opens shows up in the service output.
            f.Main.Type("invite_41_5554");
            Wait.For(f.Posts, Ev("answer", "41"));
            Wait.For(f.Main.Out, "/answer?phone=5554");
            Wait.For(f.Server.Lines, "ANSWER 41");

            Invite("42", "5555");
            f.Main.Type("hangup_42_5555");
            Wait.For(f.Posts, Ev("hangup", "42"));
            Wait.For(f.Main.Out, "/hangup");
            Wait.For(f.Server.Lines, "HANGUP 42");

            // Call 42 has already been hung up, and its missed notification still opens the missed
            // page.
            f.Main.Type("missed_42_5555");
            Wait.For(f.Main.Out, "/missed");
        }

        [Fact]
        public void ByeAndCancelTerminate()
        {
            Invite("51", "5556");
            f.Server.Send("BYE 51");
            Wait.For(f.Posts, Ev("Terminated", "51"));

            Invite("52", "5557");
            // CANCEL, unlike BYE, also raises a missed-call notification before the Terminated
            // post.
            f.Server.Send("CANCEL 52");
            Wait.For(f.Main.Out, "[Missed call] missed_52_5557");
            Wait.For(f.Posts, Ev("Terminated", "52"));
        }

        [Fact]
        public void ReInviteIsAnswered()
        {
            Invite("61", "5558");
            // A re-invite on a known call is posted as another Invite and is answered
            // automatically.
            f.Server.Send("REINVITE 61");
            Wait.For(f.Posts, Ev("Invite", "61"));
            Wait.For(f.Posts, Ev("answer", "61"));
            Wait.For(f.Server.Lines, "ANSWER 61");
        }

        [Fact]
        public void PlacedCallEventsGoToCrm()
        {
            var response = f.Main.Api("call", "{\"callingNumber\":\"5559\"}");
            // The server line naming 5559 is split on spaces, and its second word is the session
            // id, which the API reply must echo.
            var id = Wait.For(f.Server.Lines, " 5559").Split(' ')[1];
            Assert.Contains($"\"sessionId\":\"{id}\",\"errCode\":0", response);
            // RINGING is reported to the CRM as Invite, and BUSY as Terminated.
            f.Server.Send($"RINGING {id}");
            Wait.For(f.Posts, Ev("Invite", id));
            f.Server.Send($"BUSY {id}");
            Wait.For(f.Posts, Ev("Terminated", id));
        }

        [Fact]
        public void RegisterRefusedLeavesCallsFailingUntilRegisteredAgain()
        {
            using var svc = new Service();
            var server = f.Accept();
            Wait.For(server.Lines, "REGISTER 100 secret");
            // DENIED refuses the registration. The service still starts, but calls return error
            // 400 with a non-empty errText.
            server.Send("DENIED");
            Wait.For(svc.Out, "Application started");
            Assert.Matches("\"errCode\":400,\"errText\":\".+\"", svc.Api("call", "{\"callingNumber\":\"5560\"}"));

            var crm = Service.Listen(); // CRM по https: ждём TLS-рукопожатие
            // The register request points SIP at the fixture's listener with new credentials, and
            // the CRM at https on the crm listener's port.
            var register = $"{{\"hostSIP\":\"127.0.0.1\",\"portSIP\":\"{f.SipPort}\",\"userName\":\"u2\",\"password\":\"p2\"," +
                           $"\"hostCRM\":\"https://127.0.0.1\",\"portCRM\":\"{((System.Net.IPEndPoint)crm.LocalEndpoint).Port}\"}}";
            Assert.Contains("\"errCode\":0", svc.Api("register", register));
            // Registering again opens a new SIP connection, so it is accepted as a fresh Peer.
            var again = f.Accept();
            Wait.For(again.Lines, "REGISTER u2 p2");
            again.Send("OK");
            again.Send("INVITE 81 5562");
            // 0x16 is the TLS record type for a handshake, so the first byte shows the service
            // began TLS toward the CRM.
            using (var client = crm.AcceptTcpClientAsync().WaitAsync(Wait.Timeout).Result)
                Assert.Equal(0x16, client.GetStream().ReadByte());
            crm.Stop();
            Assert.Contains("\"errCode\":0", svc.Api("unregister", ""));
            Wait.For(again.Lines, "UNREGISTER");
        }

        [Fact]
        public void BadCallIdIsError400AndUnknownIdAnswersNoSession()
        {
            // A non-numeric sessionId gets 400, while an unknown numeric one gets errCode 0 with
            // sessionId "-1".
            Assert.Matches("\"errCode\":400,\"errText\":\".+\"", f.Main.Api("answer", "{\"sessionId\":\"x\"}"));
            Assert.Contains("\"sessionId\":\"-1\",\"errCode\":0", f.Main.Api("answer", "{\"sessionId\":999}"));
        }

        [Fact]
        public void TransferRefersTheCall()
        {
            Invite("71", "5561");
            Assert.Contains("\"errCode\":0", f.Main.Api("transfer", "{\"callID\":\"71\",\"transferNumber\":\"300\"}"));
            Wait.For(f.Server.Lines, "REFER 71 300");
        }
    }

    /* SIP-сервер (TcpListener на порту 0), CRM (крошечный HTTP-ответчик) и основной экземпляр сервиса */
    public sealed class ServiceFixture : IDisposable
    {
        /// <summary>
        /// The settings file sits beside the test binaries. Its text is kept in original so Dispose
        /// can write it back.
        /// </summary>
        private static readonly string Settings = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        private readonly string original = File.ReadAllText(Settings);
        /// <summary>
        /// Port 0 lets the system pick free ports for the SIP and CRM listeners.
        /// </summary>
        private readonly TcpListener sip = Service.Listen(), crm = Service.Listen();
        public readonly BlockingCollection<string> Posts = new();
        public readonly Service Main;
        public readonly Peer Server;
        public int SipPort => ((System.Net.IPEndPoint)sip.LocalEndpoint).Port;

        public ServiceFixture()
        {
            var crmPort = ((System.Net.IPEndPoint)crm.LocalEndpoint).Port;
            // Every "5060" in the settings becomes the SIP port and every "8080" the CRM port,
            // written before Main starts and reads the file.
            File.WriteAllText(Settings, original.Replace("5060", $"{SipPort}").Replace("8080", $"{crmPort}"));
            _ = Task.Run(Crm);
            Main = new Service();
            // A constructor that throws leaves no fixture for xUnit to dispose, so it cleans up
            // itself before rethrowing.
            try
            {
                Server = Accept();
                Wait.For(Server.Lines, "REGISTER");
                Server.Send("OK");
                Wait.For(Main.Out, "Application started");
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Blocks up to Wait.Timeout for the next SIP connection. A timeout surfaces as an
        /// exception from Result.
        /// </summary>
        public Peer Accept() => new(sip.AcceptTcpClientAsync().WaitAsync(Wait.Timeout).Result);

        /// <summary>
        /// Serves one request per connection. It reads header lines up to the blank line and takes
        /// the length: "Content-Length: 42" gives " 42", which int.Parse accepts as 42. It then
        /// reads that many characters as the body, queues it in Posts, and replies 200 with
        /// Connection: close.
        /// </summary>
        private async Task Crm()
        {
            while (true)
            {
                using var client = await crm.AcceptTcpClientAsync();
                var reader = new StreamReader(client.GetStream());
                var length = 0;
                for (string? line; (line = await reader.ReadLineAsync()) is { Length: > 0 };)
                    if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = int.Parse(line[15..]);
                var body = new char[length];
                await reader.ReadBlockAsync(body);
                Posts.Add(new string(body));
                await client.GetStream().WriteAsync("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray());
            }
        }

        public void Dispose()
        {
            // The service is killed before the listeners stop, and the settings are restored last.
            Main.Dispose();
            sip.Stop();
            crm.Stop();
            File.WriteAllText(Settings, original);
        }
    }

    /* одно соединение клиента с SIP-сервером */
    public sealed class Peer
    {
        private readonly StreamWriter writer;
        public readonly BlockingCollection<string> Lines = new();

        public Peer(TcpClient client)
        {
            // AutoFlush makes each Send reach the socket at once instead of waiting in the
            // writer's buffer.
            writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
            var reader = new StreamReader(client.GetStream());
            // A background reader queues each received line. An IOException when the connection
            // closes ends it quietly.
            Task.Run(() =>
            {
                try { for (string? line; (line = reader.ReadLine()) != null;) Lines.Add(line); }
                catch (IOException) { }
            });
        }

        public void Send(string line) => writer.Write(line + "\n");
    }

    /* процесс сервиса: stdout построчно, stdin для нажатий, SIGINT как Ctrl+C */
    public sealed class Service : IDisposable
    {
        private static readonly HttpClient Http = new() { Timeout = Wait.Timeout };
        /// <summary>
        /// The config file is rewritten only when argument is false, and Dispose then writes
        /// original back.
        /// </summary>
        private static readonly string Config = Path.Combine(AppContext.BaseDirectory, "SipekPhoneSrv.exe.config");
        private readonly string? original;
        private readonly int port;
        private readonly Process process;
        public readonly BlockingCollection<string> Out = new();

        /* argument: false — порт из SipekPhoneSrv.exe.config рядом с программой, запуск из другого каталога */
        public Service(bool argument = true)
        {
            // Finds a free port by binding port 0 and releasing it, so the service can bind that
            // port itself.
            var free = Listen();
            port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            if (!argument)
            {
                original = File.ReadAllText(Config);
                File.WriteAllText(Config, original.Replace("\"5000\"", $"\"{port}\""));
            }
            // With an argument, the dll runs from the base directory and gets the port on its
            // command line. Without one, it runs by full path from the temp directory, so the port
            // must come from the config beside the program.
            var info = new ProcessStartInfo("dotnet", argument ? ["SipekPhoneSrv.dll", $"{port}"] : [Path.Combine(AppContext.BaseDirectory, "SipekPhoneSrv.dll")])
            {
                WorkingDirectory = argument ? AppContext.BaseDirectory : Path.GetTempPath(),
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            info.Environment["BROWSER"] = "echo";
            process = Process.Start(info)!;
            // The handler is attached before BeginOutputReadLine. A null Data marks the end of the
            // output stream and is not queued.
            process.OutputDataReceived += (_, e) => { if (e.Data != null) Out.Add(e.Data); };
            process.BeginOutputReadLine();
        }

        public static TcpListener Listen()
        {
            var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            return listener;
        }

        /// <summary>
        /// Blocks until the reply body arrives and returns it whatever the status code, since
        /// PostAsync does not throw on error statuses.
        /// </summary>
        public string Api(string command, string json) =>
            Http.PostAsync($"http://127.0.0.1:{port}/api/v1/{command}", new StringContent(json, Encoding.UTF8, "application/json"))
                .Result.Content.ReadAsStringAsync().Result;

        public string Get(string command) => Http.GetStringAsync($"http://127.0.0.1:{port}/api/v1/{command}").Result;
        public void Type(string line) => process.StandardInput.WriteLine(line);
        public void Interrupt() => kill(process.Id, 2);
        /// <summary>
        /// Returns false if the process is still running after Wait.Timeout.
        /// </summary>
        public bool Exited() => process.WaitForExit(Wait.Timeout);

        public void Dispose()
        {
            // Kills the process if it is still running, then restores the config if it was
            // changed.
            if (!process.HasExited) process.Kill();
            if (original != null) File.WriteAllText(Config, original);
        }

        /// <summary>
        /// Calls the Unix kill function from libc, so Interrupt depends on a platform that provides
        /// it.
        /// </summary>
        [DllImport("libc")]
        private static extern int kill(int pid, int sig);
    }

    public static class Wait
    {
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

        /* ждёт строку с text, пропуская прочие */
        public static string For(BlockingCollection<string> lines, string text)
        {
            // One deadline covers the whole wait. Each TryTake gets the remaining milliseconds,
            // clamped at 0 so a late clock never yields a negative timeout (-1 would mean wait
            // forever). Non-matching lines taken along the way are dropped.
            var end = DateTime.UtcNow + Timeout;
            while (lines.TryTake(out var line, Math.Max(0, (int)(end - DateTime.UtcNow).TotalMilliseconds)))
                if (line.Contains(text)) return line;
            throw new Xunit.Sdk.XunitException($"no line with \"{text}\" in time");
        }
    }
}
