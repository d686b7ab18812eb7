/*
 * Carries a print job id, which stays null when absent.
 */
namespace SipClient.Models;

public sealed class JobIdPayload
{
    public string? jobId { get; set; }
}
