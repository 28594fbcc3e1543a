/*
 * Channel message reporting whether USB device permission was granted. It carries the device's
 * numeric ids, class, subclass and protocol, and its descriptive strings. All members are
 * required, so each must be set when the message is built.
 */
namespace BrineRex.ChannelData;

public class UsbDevicePermissionChanged : IChannelData
{
    public required bool PermissionGranted { get; set; }
    public required int ProductId { get; set; }
    public required int VendorId { get; set; }
    public required string Version { get; set; }
    public required int DeviceClass { get; set; }
    public required int DeviceSubclass { get; set; }
    public required int DeviceId { get; set; }
    public required string DeviceName { get; set; }
    public required int DeviceProtocol { get; set; }
    public required string ManufacturerName { get; set; }
    public required string ProductName { get; set; }
    public required string SerialNumber { get; set; }
}
