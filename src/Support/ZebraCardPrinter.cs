/*
 * A card printer: reached and described like a network printer, but given the card test page and
 * reported to the server as its own kind. Nothing in this version creates one.
 */
namespace BrineRex.Support;

public partial class ZebraCardPrinter : NetworkPrinter
{
}
