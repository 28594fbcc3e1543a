/*
 * Reports one printed page of a job back over the socket, with sender, receiver, printer, file
 * name and idempotency token beside the page number. It mirrors the PrintJobPageProgress channel
 * message field for field, and JSON and MessagePack share the snake_case keys.
 */
using System.Text.Json.Serialization;
using MessagePack;

namespace BrineRex.DTO;

[MessagePackObject]
public class SocketPrintJobPageProgress
{
    [Key("printed_page")]
    [JsonPropertyName("printed_page")]
    public int PrintedPage { get; set; }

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
}
