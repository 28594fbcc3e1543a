/*
 * Channel message pairing a PrintJobRequest with the IPrinter it targets.
 */
using BrineRex.Support;

namespace BrineRex.ChannelData;

public class PrintWorkerPrintJob : IChannelData
{
    public required PrintJobRequest Request { get; set; }
    public required IPrinter Printer { get; set; }
}
