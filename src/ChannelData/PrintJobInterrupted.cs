/*
 * Holds one interrupted print job's details as an IChannelData payload; object initializers must
 * set all five required properties.
 */
namespace BrineRex.ChannelData;

public class PrintJobInterrupted : IChannelData
{
    public required string FileName { get; set; }
    public required string SenderUid { get; set; }
    public required string ReceiverUid { get; set; }
    public required string IdempotencyToken { get; set; }
    public required string Message { get; set; }
}
