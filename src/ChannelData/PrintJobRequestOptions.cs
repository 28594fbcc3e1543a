/*
 * Channel form of the job options, filled by ToPrintJobRequestOptions. The override sizes are
 * nullable yet required, so callers must set them, possibly to null.
 */
namespace BrineRex.ChannelData;

public class PrintJobRequestOptions : IChannelData
{
    public required bool PageProgress { get; set; }
    public required string MonochromeAa { get; set; }
    public required string ResizeMode { get; set; }
    public required int? OverrideWidth { get; set; }
    public required int? OverrideHeight { get; set; }
    public required string SuccessCallUrl { get; set; }
    public required bool DualSidePrint { get; set; }
}
