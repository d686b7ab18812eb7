/*
 * Connects the SIP connection with the desktop and with a CRM-side HTTP endpoint. The constructor
 * subscribes to the connection's Invite, Bye, Cancel and ReInvite events. These start or stop a
 * looping ringtone, post JSON call events to the callback URL set by _Register, and show Windows
 * notifications whose button action ids carry the command, call id and phone. A button click comes
 * back through ManagerOnNotificationActivated to answer or hang up. The public underscore methods
 * take a SIPAPIResult, read the request from reguest and report into response, turning exceptions
 * into errCode 400.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using DesktopNotifications;
using DesktopNotifications.Windows;
using NAudio.Wave;
using NLog;
using RestSharp;
using SipekPhoneSrv.Models;
using SIPClient;

namespace SipekPhoneSrv
{
    public class SynContext
    {
        private readonly ILogger log;
        private readonly ISIPConnection con;
        private Object lockObj = new Object();
        private INotificationManager _notifications;
        /// <summary>
        /// Set by _Register; while it is empty, SendCallback posts nothing.
        /// </summary>
        private string callbackAddress;
        private int callbackPort;
        private string callbackPath = "";
        /// <summary>
        /// Splits a button action id into command, call id and phone; for example, hangup_12_555
        /// gives hangup, 12 and 555. An id that does not match yields empty groups, so no case in
        /// the switch runs.
        /// </summary>
        private Regex _cmdButton = new Regex(@"(\w+)_(\d+)_(.*)");
        /// <summary>
        /// Non-null while a ringtone task is active. PlayInvite checks it to avoid starting a
        /// second loop, and StopPlayInvite clears it; both update it under lockObj.
        /// </summary>
        private Task sound;
        private CancellationTokenSource cancelTokenSource;
        private CancellationToken token;
        /// <summary>
        /// Full path of the WAV played while a call rings; set by Startup.
        /// </summary>
        public string Ringing { get; set; }
        public string CashID { get; set; }
        public bool UseUI { get; set; }
        public string AnswerURL { get; set; }
        public string HangupURL { get; set; }
        public string MissedURL { get; set; }

        /// <summary>
        /// All subscriptions are made here, before any Connect call in _Register, so no SIP event
        /// or notification click arrives without a handler.
        /// </summary>
        public SynContext(ILogger log)
        {
            this.log = log;
            _notifications = new WindowsNotificationManager();
            _notifications.Initialize();
            _notifications.NotificationActivated += ManagerOnNotificationActivated;
            _notifications.NotificationDismissed += ManagerOnNotificationDismissed;
           
            con = new SIPConnection(log);
            con.Invite += Invite;
            con.Bye += Bye;
            con.Cancel += Terminate;
            con.ReInvite += ReInvite;
        }

        

        private void ManagerOnNotificationDismissed(object sender, NotificationDismissedEventArgs e)
        {
            
        }

        /// <summary>
        /// Strips leading plus signs, URL-encodes the rest and substitutes it for {phone}. For
        /// example, the template search?q={phone} with phone +123 45 becomes search?q=123+45,
        /// because UrlEncode turns the space into a plus.
        /// </summary>
        private void PrepareAndOpenUrl(string url, string phone)
        {
            string searchPhone = HttpUtility.UrlEncode(phone.TrimStart('+'));
            var result = url.Replace("{phone}", searchPhone);
            log.Trace("PrepareAndOpenUrl: " + result);
            OpenBrowser(result);
        }

        /// <summary>
        /// Handles a button click; the action id format matches what Invite, Terminate and
        /// testinvite build.
        /// </summary>
        private void ManagerOnNotificationActivated(object sender, NotificationActivatedEventArgs e)
        {
            log.Trace("ManagerOnNotificationActivated: " + e.ActionId);
            var match = _cmdButton.Match(e.ActionId);
            string name = match.Groups[1].Value;
            string num = match.Groups[2].Value;
            string phone = match.Groups[3].Value;

            log.Trace("ManagerOnNotificationActivated: name=" + name + ", num=" + num + ", phone=" + phone);
            switch (name)
            {
                // Posts the answer event, opens the CRM page for the caller, then answers the call
                // by its id.
                case "invite":
                    log.Trace("ManagerOnNotificationActivated: enter to invite");
                    SendCallback("answer", num, phone);
                    PrepareAndOpenUrl(AnswerURL, phone);
                    _CallAnswer(new SIPAPIResult { reguest = num });
                    log.Trace("ManagerOnNotificationActivated: exit from invite");
                    break;

                case "hangup":
                    log.Trace("ManagerOnNotificationActivated: enter to hangup");
                    SendCallback("hangup", num, phone);
                    // HangupURL is opened as is, with no {phone} substitution.
                    OpenBrowser(HangupURL);
                    _CallBye(new SIPAPIResult { reguest = num });
                    log.Trace("ManagerOnNotificationActivated: exit from hangup");
                    break;

                // Only opens a page, because a missed call has no live session to act on.
                case "missed":
                    OpenBrowser(MissedURL);
                    break;

            }
        }

        private string CallbackURL()
        {
            if (!callbackAddress.Contains("http://",StringComparison.CurrentCultureIgnoreCase) && !callbackAddress.Contains("https://",StringComparison.CurrentCultureIgnoreCase))
            {
                return $"http://{callbackAddress}:{callbackPort}{callbackPath}";
            }
            else
            {
                return $"{callbackAddress}:{callbackPort}{callbackPath}";
            }
        }
        /// <summary>
        /// Starts the ringtone loop as a background task, unless one is already running or the file
        /// is unset or missing.
        /// </summary>
        private void PlayInvite()
        {
            if (sound != null) return;
            if (string.IsNullOrEmpty(Ringing)) return;
            if (!File.Exists(Ringing)) return;
            
            lock (lockObj)
            {
                cancelTokenSource = new CancellationTokenSource();
                token = cancelTokenSource.Token;
                var ringToken = token; // свой токен: следующий звонок заменит поле token
                // The task is created cold so that the field is assigned before the work begins;
                // passing the token here also stops a task that is cancelled before it runs.
                sound = new Task(() =>
                {
                    using (var outputDevice = new WaveOutEvent())
                    using (var afr = new WaveFileReader(Ringing))
                    {
                        outputDevice.Init(afr);

                        // Polls the playback state and rewinds the reader to restart the tone
                        // whenever it ends, until the token is cancelled; the using blocks then
                        // release the device and the file.
                        while (!ringToken.IsCancellationRequested)
                        {
                            if (outputDevice.PlaybackState == PlaybackState.Stopped)
                            {
                                afr.Position = 0;
                                outputDevice.Play();
                            }
                        }

                    }
                }, token);
                sound.Start();
            }
        }
        /// <summary>
        /// Cancels the current loop and clears sound so that the next PlayInvite can start a fresh
        /// one; with nothing ringing it does nothing.
        /// </summary>
        private void StopPlayInvite()
        {
            lock (lockObj)
            {
                if (sound != null)
                {
                    cancelTokenSource.Cancel();
                    sound = null;
                }
            }
        }
        
        /// <summary>
        /// Shows a sample three-button notification when UseUI is set, for checking the button
        /// handling; it returns yes either way.
        /// </summary>
        public string testinvite()
        {
            if (UseUI)
            {
                var info = new Notification
                {
                    Body = "Phone: +7000000",
                    Title = "Incoming call",
                    Buttons = { { "Invite", "invite_" + 3 + "_" + "+7000000-00-00" }, { "Hangup", "hangup_" + 3+"_"+"k;lk;l" }, { "Missed", "missed_" + 3+"_" +"ksdfkjsfd" } }
                };
                _notifications.ShowNotification(info);
            }

            return "yes";
        }
        private void Invite(ISIPCall value)
        {
            // Ringing starts before the callback, which runs synchronously, so a slow endpoint
            // does not delay the tone.
            PlayInvite();
            log.Trace("Invite begin");
            SendCallback("Invite", value.Id(), value.Phone());
            log.Trace("Invite sendcallback");
            if (UseUI)
            {
                log.Trace("Invite UseUI");
                // Button action ids follow command_id_phone so that _cmdButton can split them on
                // click.
                var info = new Notification
                {
                    Body = "Phone: " + value.Phone(),
                    Title = "Incoming call",
                    Buttons =
                    {
                        { "Invite", "invite_" + value.Id() + "_" + value.Phone() },
                        { "Hangup", "hangup_" + value.Id() + "_" + value.Phone() }
                    }
                };
                log.Trace("Invite showNotification");
                _notifications.ShowNotification(info);
            }
        }
        /// <summary>
        /// A re-INVITE is reported as Invite and then answered at once, with no ringtone or
        /// notification.
        /// </summary>
        private void ReInvite(ISIPCall value)
        {
            log.Trace("ReInvite begin");
            SendCallback("Invite", value.Id(), value.Phone());
            log.Trace("ReInvite sendcallback");
            var num = value.Id();
			SendCallback("answer", num, value.Phone());
			_CallAnswer(new SIPAPIResult { reguest = num });
			log.Trace("ReInvite: exit from invite");
		}
        
        private void Bye(ISIPCall value)
        {
            // The ringtone keeps playing while CountCalls reports two or more calls, so another
            // call that is still ringing stays audible.
            if (con.CountCalls() < 2)
            {
                StopPlayInvite();
            }
            SendCallback("Terminated", value.Id(), value.Phone());
        }

        /// <summary>
        /// Handles the connection's Cancel event. Besides the Bye handling, it shows a notification
        /// whose Missed call button opens MissedURL.
        /// </summary>
        private void Terminate(ISIPCall value)
        {
            if (con.CountCalls() < 2)
            {
                StopPlayInvite();
            }
            if (UseUI)
            {
                var info = new Notification
                {
                    Body = "Phone: " + value.Phone(),
                    Title = "Terminated call",
                    Buttons = { { "Missed call", "missed_" + value.Id() + "_" + value.Phone() } }
                };
                _notifications.ShowNotification(info);
            }
         
            SendCallback("Terminated", value.Id(), value.Phone());
        }

        /// <summary>
        /// Posts the event as JSON to CallbackURL and waits for the answer. Errors are logged and
        /// swallowed, so the SIP handlers that call it keep going.
        /// </summary>
        private void SendCallback(EventParams param)
        {
            if (string.IsNullOrEmpty(callbackAddress))
            {
                return;
            }

            try
            {
                string json = JsonSerializer.Serialize(param);
               Trace.WriteLine($"request for client: { json }");

                var request = new RestRequest(Method.POST);
                request.AddParameter("application/json", json, ParameterType.RequestBody);

                // A new client is built for each post because the URL comes from the current
                // callback fields.
                var restClient = new RestClient(CallbackURL());
                var response = restClient.ExecuteAsPost(request, "POST");

               Trace.WriteLine($"answer from client: {response.Content}");
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }


        /// <summary>
        /// HostSIP and PortSIP come from Program.iniParams, the SIPClient section, not from the SIP
        /// server settings used to register; To is always empty.
        /// </summary>
        private void SendCallback(string cmd, string id, string from)
        {
            var ev = new EventParams
            {
                Event = cmd,
                CallID = id,
                From = from,
                To = "",
                HostSIP = Program.iniParams.Address,
                PortSIP = Convert.ToString(Program.iniParams.Port),
                CashID = CashID
            };

            SendCallback(ev);
        }

        private void SendCallback(string cmd, ISIPCall dial)
        {
            SendCallback(cmd, dial.Id(), dial.Phone());
        }

        /// <summary>
        /// Busy, failed, not-available and hangup events are all reported as Terminated; only the
        /// invite event is reported as Invite.
        /// </summary>
        private void AddAction(ISIPCall dial)
        {
            dial.CallInvite += CallInvite;
            dial.CallBusy += CallTerminated;
            dial.CallFailed += CallTerminated;
            dial.CallNotAvailable += CallTerminated;
            dial.CallHangup += CallTerminated;
        }

        private void CallInvite(ISIPCall obj)
        {
            SendCallback("Invite", obj);
        }
        private void CallTerminated(ISIPCall obj)
        {
            SendCallback("Terminated", obj);
        }
         
        /// <summary>
        /// Stops any ringtone, dials the number given in reguest, wires the new call's events and
        /// returns its id in sessionId.
        /// </summary>
        public void _Call(object state)
        {
            var result = state as SIPAPIResult;

            try
            {
                StopPlayInvite();
                var call = con.Call(result.reguest.ToString());
                
                AddAction(call);
                
                result.response.sessionId = call.Id();
            }
            catch (Exception ex)
            {
                result.response = new SIPAPIResponse { errCode = 400, errText = ex.Message };
            }
        }

        /// <summary>
        /// Ignored while already connected, so a second register keeps the earlier callback target.
        /// The callback fields are set before Connect, so events after connecting post to the new
        /// target. An empty PortCRM becomes 0 and a null PathCRM an empty path.
        /// </summary>
        public void _Register(object state)
        {
            if (!con.Connected)
            {
                var result = state as SIPAPIResult;
                try
                {

                    var inputParams = result.reguest as InputParams;

                    callbackAddress = inputParams.HostCRM;
                    callbackPort = string.IsNullOrEmpty(inputParams.PortCRM) ? 0 : Convert.ToInt32(inputParams.PortCRM);
                    callbackPath = inputParams.PathCRM == null ? "" : inputParams.PathCRM;

                    con.Connect(inputParams.HostSIP, Convert.ToInt32(inputParams.PortSIP), inputParams.UserName, inputParams.Password, inputParams.IsNeedThreeStepAuth);
                }
                catch (Exception ex)
                {
                    result.response = new SIPAPIResponse { errCode = 400, errText = ex.Message };
                }
            }
        }

        /// <summary>
        /// Called by Main after the host stops; it silences the ringtone before dropping the
        /// connection.
        /// </summary>
        public void _unRegister(object state)
        {
            var result = state as SIPAPIResult;

            try
            {
                StopPlayInvite();
                con.Disconnect();
            }
            catch (Exception ex)
            {
                result.response = new SIPAPIResponse { errCode = 400, errText = ex.Message };
            }
        }

        
        /// <summary>
        /// With two or more calls the tone is started, and PlayInvite does nothing if it is already
        /// ringing; otherwise the tone stops. The call with the given id is then cancelled; an
        /// unknown id does nothing and leaves sessionId at -1.
        /// </summary>
        public void _CallBye(object state)
        {
            var result = state as SIPAPIResult;

            try
            {
                if (con.CountCalls() >= 2)
                {
                    PlayInvite();
                }
                else
                {
                    StopPlayInvite();
                }
                con.FindCallById(result.reguest.ToString())?.Cancel();
            }
            catch (Exception ex)
            {
                result.response = new SIPAPIResponse { errCode = 400, errText = ex.Message };
            }
        }

        /// <summary>
        /// An unknown id reports sessionId -1 with errCode 0. A call that is found stops the tone,
        /// gets its events wired and is answered.
        /// </summary>
        public void _CallAnswer(object state)
        {
            var result = state as SIPAPIResult;

            try
            {
                var dial = con.FindCallById(result.reguest.ToString());
                if (dial != null)
                {
                    StopPlayInvite();
                    AddAction(dial);
                    dial.Answer();
                    result.response.sessionId = dial.Id();
                }
                else
                {
                    result.response.sessionId = "-1";
                }
            }
            catch (Exception ex)
            {
                result.response = new SIPAPIResponse { errCode = 400, errText = ex.Message };
            }
        }

        /// <summary>
        /// reguest must be an InputParams carrying CallID and TransferNumber; the call is
        /// redirected, and an unknown id is skipped.
        /// </summary>
        public void _CallTransfer(object state)
        {
            var result = state as SIPAPIResult;

            try
            {
                if (con.CountCalls() < 2)
                {
                    StopPlayInvite();
                }
                var inputParams = result.reguest as InputParams;
                con.FindCallById(inputParams.CallID.ToString())?.Redirect(inputParams.TransferNumber);
            }
            catch (Exception ex)
            {
                result.response = new SIPAPIResponse { errCode = 400, errText = ex.Message };
            }
        }

        /// <summary>
        /// Returns the first address in this host's DNS entry that is not IPv6, and throws when
        /// none qualifies.
        /// </summary>
        public string GetLocalIPAddress()
        {
            var host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily != AddressFamily.InterNetworkV6)
                {
                    return ip.ToString();
                }
            }
            throw new Exception("Local IP Address Not Found!");
        }
        
        /// <summary>
        /// Opens the URL with the platform's handler: shell execute on Windows, xdg-open on Linux
        /// and open on macOS. An empty URL does nothing, and so does any other platform.
        /// </summary>
        private void OpenBrowser(string url)
        {
            log.Trace("OpenBrowser begin");
            if (string.IsNullOrEmpty(url))
            {
                log.Trace("OpenBrowser url is empty");
                return;
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                log.Trace("OpenBrowser win");
                try
                {
                    // UseShellExecute lets Windows hand the URL to the default browser; start
                    // failures are only traced.
                    var process = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                    log.Trace($"id: {process?.Id}");
                }
                catch (Exception ex)
                {
                    log.Trace(ex);
                }
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                log.Trace("OpenBrowser linux");
                Process.Start("xdg-open", url);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                log.Trace("OpenBrowser osx");
                Process.Start("open", url);
            }
            log.Trace("OpenBrowser end");
        }
    }
}
