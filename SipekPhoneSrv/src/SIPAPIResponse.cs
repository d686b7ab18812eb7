/*
 * Result body of an API call; sessionId "-1" and errCode 0 by default.
 */
namespace SipekPhoneSrv
{
    public class SIPAPIResponse
    {
        public string sessionId { get; set; } = "-1";
        public int errCode { get; set; }
        public string errText { get; set; } = "";
    }
}
