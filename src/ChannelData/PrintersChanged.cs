/*
 * Channel message that wraps PrinterChanged values in a single required array.
 */
namespace BrineRex.ChannelData;

public class PrintersChanged : IChannelData
{
    public required PrinterChanged[] Printers { get; set; }
}
