// Заглушка вместо SIP-стека SIPClient (ISIPConnection, SIPConnection, ISIPCall) и SIP-сервера:
// строчный протокол поверх TCP к серверу SIP Address:Port, так что сервер играет человек или тест (nc -l 5060).
// Клиент -> сервер: REGISTER user password, UNREGISTER, CALL id number, ANSWER id, HANGUP id, REFER id number.
// Сервер -> клиент: OK / DENIED (ответ на REGISTER), INVITE id phone, REINVITE id, BYE id, CANCEL id,
// а для наших вызовов RINGING id, BUSY id, FAILED id, UNAVAILABLE id. Идентификаторы вызовов - числа.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using NLog;

namespace SIPClient
{
    public interface ISIPCall
    {
        event Action<ISIPCall> CallInvite;
        event Action<ISIPCall> CallBusy;
        event Action<ISIPCall> CallFailed;
        event Action<ISIPCall> CallNotAvailable;
        event Action<ISIPCall> CallHangup;
        string Id();
        string Phone();
        void Answer();
        void Cancel();
        void Redirect(string number);
    }

    public interface ISIPConnection
    {
        event Action<ISIPCall> Invite;
        event Action<ISIPCall> Bye;
        event Action<ISIPCall> Cancel;
        event Action<ISIPCall> ReInvite;
        bool Connected { get; }
        void Connect(string host, int port, string user, string password, bool threeStepAuth);
        void Disconnect();
        ISIPCall Call(string number);
        ISIPCall FindCallById(string id);
        int CountCalls();
    }

    public class SIPConnection : ISIPConnection
    {
        private readonly ILogger log;
        private readonly Dictionary<int, SIPDialog> calls = new Dictionary<int, SIPDialog>();
        private TcpClient tcp;
        private StreamWriter writer;
        private int lastId;

        public event Action<ISIPCall> Invite;
        public event Action<ISIPCall> Bye;
        public event Action<ISIPCall> Cancel;
        public event Action<ISIPCall> ReInvite;

        /* зарегистрированы только после OK сервера */
        public bool Connected { get; private set; }

        public SIPConnection(ILogger log)
        {
            this.log = log;
        }

        public void Connect(string host, int port, string user, string password, bool threeStepAuth)
        {
            Close();
            var client = new TcpClient(host, port);
            lock (calls)
            {
                tcp = client;
                writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
            }
            var reader = new StreamReader(client.GetStream());
            new Thread(() => Read(client, reader)) { IsBackground = true }.Start();
            Send($"REGISTER {user} {password}");
        }

        public void Disconnect()
        {
            Send("UNREGISTER");
            Close();
        }

        public ISIPCall Call(string number)
        {
            if (!Connected) throw new InvalidOperationException("Not registered on the SIP server");
            var call = new SIPDialog(this, Interlocked.Increment(ref lastId), number);
            lock (calls) calls[call.Num] = call;
            Send($"CALL {call.Num} {number}");
            return call;
        }

        public ISIPCall FindCallById(string id)
        {
            lock (calls) return calls.TryGetValue(int.Parse(id), out var call) ? call : null;
        }

        public int CountCalls()
        {
            lock (calls) return calls.Count;
        }

        internal void Send(string line)
        {
            lock (calls)
            {
                if (writer == null) throw new InvalidOperationException("Not connected to the SIP server");
                log.Debug($"SIP -> {line}");
                writer.WriteLine(line);
            }
        }

        internal void Remove(int id)
        {
            lock (calls) calls.Remove(id);
        }

        private void Close()
        {
            lock (calls)
            {
                tcp?.Close();
                tcp = null;
                writer = null;
                Connected = false;
                calls.Clear();
            }
        }

        /* чтение строк сервера до закрытия соединения */
        private void Read(TcpClient client, StreamReader reader)
        {
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    log.Debug($"SIP <- {line}");
                    var parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 0) continue;
                    if (parts[0] == "OK") Connected = true;
                    else if (parts[0] == "DENIED")
                    {
                        log.Warn("SIP: registration denied");
                        break;
                    }
                    else if (parts.Length > 1 && int.TryParse(parts[1], out var id))
                        Handle(parts[0], id, parts.Length > 2 ? parts[2] : "");
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
                log.Debug($"SIP: {ex.Message}");
            }
            lock (calls)
            {
                if (tcp == client) Close();
                else client.Close();
            }
        }

        private void Handle(string command, int id, string phone)
        {
            SIPDialog call;
            lock (calls)
            {
                if (command == "INVITE") calls[id] = new SIPDialog(this, id, phone);
                if (!calls.TryGetValue(id, out call))
                {
                    log.Warn($"SIP: {command} for unknown call {id}");
                    return;
                }
            }
            call.Raise(command);
            switch (command)
            {
                case "INVITE": Invite?.Invoke(call); break;
                case "REINVITE": ReInvite?.Invoke(call); break;
                case "BYE": Bye?.Invoke(call); break;
                case "CANCEL": Cancel?.Invoke(call); break;
            }
            /* завершённый вызов убирается после событий: обработчики ещё считают его */
            if (command is "BYE" or "CANCEL" or "BUSY" or "FAILED" or "UNAVAILABLE") Remove(id);
        }
    }

    /* вызов: входящий (INVITE) или исходящий (CALL) */
    internal class SIPDialog : ISIPCall
    {
        private readonly SIPConnection con;
        private readonly string phone;
        internal readonly int Num;

        public event Action<ISIPCall> CallInvite;
        public event Action<ISIPCall> CallBusy;
        public event Action<ISIPCall> CallFailed;
        public event Action<ISIPCall> CallNotAvailable;
        public event Action<ISIPCall> CallHangup;

        internal SIPDialog(SIPConnection con, int num, string phone)
        {
            this.con = con;
            Num = num;
            this.phone = phone;
        }

        public string Id() => Num.ToString();
        public string Phone() => phone;
        public void Answer() => con.Send($"ANSWER {Num}");
        public void Redirect(string number) => con.Send($"REFER {Num} {number}");

        public void Cancel()
        {
            con.Send($"HANGUP {Num}");
            con.Remove(Num);
        }

        internal void Raise(string command)
        {
            var handler = command switch
            {
                "RINGING" => CallInvite,
                "BUSY" => CallBusy,
                "FAILED" => CallFailed,
                "UNAVAILABLE" => CallNotAvailable,
                "BYE" => CallHangup,
                _ => null
            };
            handler?.Invoke(this);
        }
    }
}
