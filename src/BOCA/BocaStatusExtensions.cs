/*
 * Classifies status bytes read from a printer against the BocaStatus values. A reply is valid only
 * when it is non-empty and every byte is a known non-zero status. The other helpers sort one byte
 * into groups: ready, paper jam, out of paper, cutter jam, command acknowledged or hard error.
 */
namespace BrineRex.BOCA;

public static class BocaStatusExtensions
{
    /// <summary>
    /// Built once, when the class is first used, and holds every BocaStatus value as a byte for the
    /// lookups below.
    /// </summary>
    private static readonly byte[] EnumBytes = Enum.GetValues<BocaStatus>().Cast<byte>().ToArray();
    
    public static bool IsBocaStatusByte(byte status) => status != 0 && Array.Exists(EnumBytes, x => x == status);
    
    /// <summary>
    /// An empty reply returns false.
    /// </summary>
    public static bool ValidBocaStatusResponse(this byte[] status) => status.Length > 0 && Array.TrueForAll(status, IsBocaStatusByte);

    public static bool IsReady(this byte status) => status == (byte)BocaStatus.Ready || status == (byte)BocaStatus.PowerOn;

    public static bool IsPaperJam(this byte status) => status == (byte)BocaStatus.PaperJamPaper1 || status == (byte)BocaStatus.PaperJamPaper2 || status == (byte)BocaStatus.PaperJam;

    public static bool IsOutOfPaper(this byte status) => status == (byte)BocaStatus.OutOfPaper;

    public static bool IsCutterJam(this byte status) => status == (byte)BocaStatus.CutterJam;

    public static bool IsTicketAck(this byte status) => status == (byte)BocaStatus.TicketAck || status == (byte)BocaStatus.TestTicketAck;

    public static bool IsHardError(this byte status) => 
        status == (byte)BocaStatus.BinaryRejectedError || 
        status == (byte)BocaStatus.IllegalData || 
        status == (byte)BocaStatus.PrintCommandRejected || 
        status == (byte)BocaStatus.FlashMemoryCorrupted || 
        status == (byte)BocaStatus.PowerUpProblem || 
        status == (byte)BocaStatus.DownloadError;
}
