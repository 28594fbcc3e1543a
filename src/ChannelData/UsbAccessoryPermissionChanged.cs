/*
 * Channel message reporting whether USB accessory permission was granted, with the accessory's
 * identifying strings; every member is required.
 */
namespace BrineRex.ChannelData;

public class UsbAccessoryPermissionChanged : IChannelData
{
    public required bool PermissionGranted { get; set; }
    public required string Model { get; set; }
    public required string Manufacturer { get; set; }
    public required string Description { get; set; }
    public required string Version { get; set; }
    public required string Serial { get; set; }
    public required string Uri { get; set; }
}
