/*
 * Channel message reporting a failed job; its five required strings match the fields of
 * SocketPrintFailure.
 */
namespace BrineRex.ChannelData;

public class PrintJobFailed : IChannelData
{
    public required string FileName { get; set; }
    public required string SenderUid { get; set; }
    public required string ReceiverUid { get; set; }
    public required string IdempotencyToken { get; set; }
    public required string Message { get; set; }
}
