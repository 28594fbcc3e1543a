/*
 * Channel message requesting a print: file path and name, sender, receiver and printer uids,
 * options and idempotency token, all required.
 */
namespace BrineRex.ChannelData;

public class PrintJobRequest : IChannelData
{
    public required string FilePath { get; set; }
    public required string FileName { get; set; }
    public required string SenderUid { get; set; }
    public required string ReceiverUid { get; set; }
    public required string PrinterUid { get; set; }
    public required PrintJobRequestOptions Options { get; set; }
    public required string IdempotencyToken { get; set; }
}
