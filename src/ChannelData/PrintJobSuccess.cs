/*
 * Channel message for a finished job, carrying the same four required strings as
 * SocketPrintSuccess.
 */
namespace BrineRex.ChannelData;

public class PrintJobSuccess : IChannelData
{
    public required string FileName { get; set; }
    public required string SenderUid { get; set; }
    public required string ReceiverUid { get; set; }
    public required string IdempotencyToken { get; set; }
}
