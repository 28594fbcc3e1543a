/*
 * Maps status bytes the printer reports to names: acknowledgements, paper and jam faults, busy and
 * ready states. Because the enum is byte-backed, casting any received byte yields a BocaStatus,
 * even for codes with no name such as 0x07 through 0x0E or 0x1B. Callers therefore need a fallback
 * for unnamed values.
 */
using BrineRex.BOCA;
using System.Text.Json.Serialization;

namespace BrineRex.BOCA;

/// <summary>
/// Values reported by the printer.
/// </summary>
/// <!-- https://srvsystemsi.boca.ind.br/site/boca-appprintninja/BocaPrintNinjaProtocolo.pdf -->
public enum BocaStatus : byte
{
	None = 0x00,
	BinaryRejectedWarn = 0x01, // All queued data cleared buffer, presenter status?
	BinaryRejectedError = 0x02, // All queued data cleared buffer
	PaperJamPaper1 = 0x03, // See docs
	PaperJamPaper2 = 0x04, // See docs
	TestTicketAck = 0x05, // Printer ready to print after 'print test ticket' cmd
	TicketAck = 0x06, // Printer ready for print commands after print data cmd
	LowPaper = 0x0F, // Printer still works but low paper is detected
	OutOfPaper = 0x10, // Printer does no longer work, replace paper
	Ready = 0x11, // Printer ready and all previous functions ended
	PowerOn = 0x12, // Printer ready after inizialization
	Busy = 0x13, // Printer busy never queue data in this status!
	FlashMemoryCorrupted = 0x14,
	PrintCommandRejected = 0x15,
	TicketRemoved = 0x16,
	TicketWaiting = 0x17, // Waiting for removal of ticket
	PaperJam = 0x18, // Collect ticket and paper
	IllegalData = 0x19,
	PowerUpProblem = 0x1A,
	DownloadError = 0x1C, // Download fail or FLASH file uncorrectable
	CutterJam = 0x1D, // Cutter jam, clean the cutter area
	OkStatus = 0x41 // Printer firmware fixed
}
