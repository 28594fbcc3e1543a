/*
 * Signals over the socket that a job has started. It carries sender, receiver, file name and
 * idempotency token under snake_case keys shared by JSON and MessagePack, and each defaults to
 * empty.
 */
using System.Text.Json.Serialization;
using MessagePack;

namespace BrineRex.DTO;

[MessagePackObject]
public class SocketPrintStarted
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
