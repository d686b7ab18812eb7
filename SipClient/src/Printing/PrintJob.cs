/*
 * Holds one print request: its content, the target printer and the Base64 upload data, plus retry
 * bookkeeping. That bookkeeping is an attempt count against a limit (five by default), the next
 * attempt time, the last error and a status. New jobs get a time-ordered version-7 GUID written as
 * 32 hex digits, and a UTC creation time.
 */
using com.maui.devices.models;

namespace SipClient.Printing;


public sealed class PrintJob
{
    /// <summary>Job ID.</summary>
    public string JobId { get; set; } = Guid.CreateVersion7().ToString("N");

    /// <summary>打印内容</summary>
    public string JobContent { get; set; } = string.Empty;

    /// <summary>打印目标打印机</summary>
    public Printer Printer { get; set; } = new();

    /// <summary>打印内容（Base64 上传数据）。</summary>
    public string DataBase64 { get; set; } = string.Empty;

    public int AttemptCount { get; set; }

    public int MaxAttempts { get; set; } = 5;

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

    public DateTimeOffset? NextAttemptAt { get; set; }

    public string? LastError { get; set; }

    public PrintJobStatus Status { get; set; }
}
