/*
 * Plain classes that Startup binds from the appsettings.json sections of the same names. Delivery
 * describes the HTTP target for call-event callbacks, and Application holds the ringtone file and
 * the URLs opened from notification buttons.
 */
namespace SipekPhoneSrv.Settings
{
    public class SIP
    {
        public string Address { get; set; }
        public int Port { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
        public bool ThreeStepAuth { get; set; }
    }
    public class SIPClient
    {
        public string Address { get; set; }
        public int Port { get; set; }
    }

    public class Cash
    {
        public string CashID { get; set; }
    }

    public class Delivery
    {
        public string Address { get; set; }
        public string Port { get; set; }
        public string Path { get; set; }
    }

    public class Application
    {
        public string RingingFilename { get; set; }
        public bool UseUI { get; set; }
        public string AnswerURL { get; set; }
        public string HangupURL { get; set; }
        public string MissedURL { get; set; }
    }


}
