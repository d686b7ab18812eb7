/*
 * Enumerates the five states a print job can report.
 */
namespace SipClient.Printing;

/// <summary>打印任务的状态。</summary>
public enum PrintJobStatus
{
    Queued,
    Printing,
    Retrying,
    Succeeded,
    Failed
}
