/*
 * Socket payload carrying a backup as a JSON string plus the sender uid, keyed the same way for
 * JSON and MessagePack.
 */
using System.Text.Json.Serialization;
using MessagePack;

namespace BrineRex.DTO;

[MessagePackObject]
public class SocketRestoreBackup
{
    [Key("sender_uid")]
    [JsonPropertyName("sender_uid")]
    public string SenderUid { get; set; } = string.Empty;

    [Key("backup_json")]
    [JsonPropertyName("backup_json")]
    public string BackupJson { get; set; } = string.Empty;
}
