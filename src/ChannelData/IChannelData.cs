/*
 * Marks a message that travels over the app's channels.
 */
namespace BrineRex.ChannelData;

public interface IChannelData
{
}
