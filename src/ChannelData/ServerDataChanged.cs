/*
 * Channel message whose three settings are all optional, so any subset can be sent.
 */
namespace BrineRex.ChannelData;

public class ServerDataChanged : IChannelData
{
    public string? ServerUrl { get; set; }
    public string? PrintRoom { get; set; }
    public string? DeviceUid { get; set; }
}
