/*
 * Channel message for one printed page, with the same six fields as SocketPrintJobPageProgress,
 * all required at construction.
 */
namespace BrineRex.ChannelData;

public class PrintJobPageProgress : IChannelData
{
    public required string FileName { get; set; }
    public required string SenderUid { get; set; }
    public required string ReceiverUid { get; set; }
    public required string PrinterUid { get; set; }
    public required string IdempotencyToken { get; set; }
    public required int PrintedPage { get; set; }
}
