/*
 * Channel message for a job warning. Besides the required identifying strings, message and
 * severity, it has two optional pause flags that default to false.
 */
namespace BrineRex.ChannelData;

public class PrintJobWarning : IChannelData
{
    /// <summary>
    /// Named values for Severity, which itself accepts any string.
    /// </summary>
    public const string SeverityInfo = "info";
    public const string SeverityWarning = "warning";
    public const string SeverityError = "error";

    public required string SenderUid { get; set; }
    public required string ReceiverUid { get; set; }
    public required string PrinterUid { get; set; }
    public required string FileName { get; set; }
    public required string IdempotencyToken { get; set; }
    public required string Message { get; set; }
    public required string Severity { get; set; }
    public bool Paused { get; set; }
    public bool PausedAutomaticResume { get; set; }
}
