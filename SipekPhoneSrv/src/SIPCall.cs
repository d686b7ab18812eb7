namespace SipekPhoneSrv
{
    /* Класс определяет текущий вызов */
    public class SIPCall 
    {
        public string CallingNumber;
        /// <summary>
        /// Defaults to 0, not the "-1" default of SIPAPIResponse.sessionId.
        /// </summary>
        public int SessionId;
    }
}
