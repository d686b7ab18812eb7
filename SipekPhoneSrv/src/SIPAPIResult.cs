using System;

namespace SipekPhoneSrv
{
    /* Класс возвращает результат из вызова */
    public class SIPAPIResult
    {
        public Object reguest;
        /// <summary>
        /// Created up front, so response is never null unless reassigned.
        /// </summary>
        public SIPAPIResponse response = new SIPAPIResponse();
    }
}
