/*
 * Sends a printer warning for a running job over the socket. It carries the identifying strings, a
 * message, a severity and two pause flags, all under snake_case keys used by both JSON and
 * MessagePack.
 */
using System.Text.Json.Serialization;
using MessagePack;

namespace BrineRex.DTO;

[MessagePackObject]
public class SocketPrintWarning
{
    [Key("paused")]
    [JsonPropertyName("paused")]
    public bool Paused { get; set; }

    [Key("paused_automatic_resume")]
    [JsonPropertyName("paused_automatic_resume")]
    public bool PausedAutomaticResume { get; set; }

    [Key("sender_uid")]
    [JsonPropertyName("sender_uid")]
    public string SenderUid { get; set; } = string.Empty;

    [Key("receiver_uid")]
    [JsonPropertyName("receiver_uid")]
    public string ReceiverUid { get; set; } = string.Empty;

    [Key("printer_uid")]
    [JsonPropertyName("printer_uid")]
    public string PrinterUid { get; set; } = string.Empty;

    [Key("file_name")]
    [JsonPropertyName("file_name")]
    public string FileName { get; set; } = string.Empty;

    [Key("idempotency_token")]
    [JsonPropertyName("idempotency_token")]
    public string IdempotencyToken { get; set; } = string.Empty;

    [Key("message")]
    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// A plain string with no check here; PrintJobWarning defines info, warning and error as its
    /// constants, and an absent key leaves it empty.
    /// </summary>
    [Key("severity")]
    [JsonPropertyName("severity")]
    public string Severity { get; set; } = string.Empty;
}
