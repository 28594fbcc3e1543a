/*
 * Confirms a finished job over the socket with the same four identifying strings as the start and
 * failure messages. They are named by snake_case keys that JSON and MessagePack share.
 */
using System.Text.Json.Serialization;
using MessagePack;

namespace BrineRex.DTO;

[MessagePackObject]
public class SocketPrintSuccess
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
}
