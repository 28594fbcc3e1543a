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
    public static bool ValidBocaStatusResponse(byte[] status) => status.Length > 0 && Array.TrueForAll(status, IsBocaStatusByte);

    public static bool IsReady(byte status) => status == (byte)BocaStatus.POWER_UP_AND_TICKET_READY || status == (byte)BocaStatus.TICKET_READY_ON_PRESENTER;

    public static bool IsPaperJam(byte status) => status == (byte)BocaStatus.PRESENTER_MOTOR_EXTENDED || status == (byte)BocaStatus.PRESENTER_MOTOR_RETRACTED || status == (byte)BocaStatus.PAPER_JAM_OTHER;

    public static bool IsOutOfPaper(byte status) => status == (byte)BocaStatus.OUT_OF_PAPER;

    public static bool IsCutterJam(byte status) => status == (byte)BocaStatus.CUTTER_JAM;

    public static bool IsTicketAck(byte status) => status == (byte)BocaStatus.CMD_OK || status == (byte)BocaStatus.CMD_OK_ERROR_TIMEOUT;

    public static bool IsHardError(byte status) => 
        status == (byte)BocaStatus.SYNTAX_ERROR || 
        status == (byte)BocaStatus.OUT_OF_BOUNDS || 
        status == (byte)BocaStatus.OUT_OF_BOUNDS_CMD_CONTINUED || 
        status == (byte)BocaStatus.MAX_CHARACTERS_LINE_1_REACHED || 
        status == (byte)BocaStatus.MAX_CHARACTERS_LINE_2_REACHED || 
        status == (byte)BocaStatus.FLASH_VERIFY_FAILED;
}
