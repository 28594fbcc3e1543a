/*
 * Carries a failed-job report back over the socket: sender, receiver, file, idempotency token and
 * error text. Because the Key attributes use strings, MessagePack writes the same snake_case map
 * keys as the JSON names. Every field defaults to empty.
 */
using System.Text.Json.Serialization;
using MessagePack;

namespace BrineRex.DTO;

[MessagePackObject]
public class SocketPrintFailure
{
    [Key("sender_uid")]
    [JsonPropertyName("sender_uid")]
    public string SenderUid { get; set; } = string.Empty;

    [Key("receiver_uid")]
    [JsonPropertyName("receiver_uid")]
    public string ReceiverUid { get; set; } = string.Empty;

    [Key("file_name")]
    [JsonPropertyName("file_name")]
    public string FileName { get; set; } = string.Empty;

    [Key("idempotency_token")]
    [JsonPropertyName("idempotency_token")]
    public string IdempotencyToken { get; set; } = string.Empty;

    [Key("message")]
    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;
}
