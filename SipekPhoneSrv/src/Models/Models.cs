/*
 * Plain data classes for JSON bodies. InputParams is bound from REST request bodies and carries
 * SIP and CRM connection settings, credentials and call details. EventParams describes a call
 * event with its parties and SIP host. Any string property omitted from a body stays null.
 */
namespace SipekPhoneSrv.Models
{
    /* Параметры команды REST API */
    public class InputParams
    {
        public string Command { get; set; }
        public string HostSIP { get; set; }
        public string PortSIP { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string HostCRM { get; set; }
        public string PortCRM { get; set; }
        public string PathCRM { get; set; }
        public bool IsNeedThreeStepAuth { get; set; }
        public string CallID { get; set; }
        public string TransferNumber { get; set; }
    }

    /* Событие вызова для CRM (тело обратного вызова) */
    public class EventParams
    {
        public string Event { get; set; }
        public string CallID { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public string HostSIP { get; set; }
        public string PortSIP { get; set; }
        public string CashID { get; set; }
    }
}
