/*
 * Stand-in for SocketIO.Serializer.MessagePack (not served): a socket.io serializer for
 * SocketIOClient that speaks the socket.io-msgpack-parser format. Each socket.io packet is one
 * binary frame holding a MessagePack map {type, nsp, data, id}; Engine.IO control packets stay text.
 */
using System.Buffers;
using System.Text.Json;
using MessagePack;
using MessagePack.Resolvers;
using SocketIO.Core;
using SocketIO.Serializer.Core;

namespace SocketIO.Serializer.MessagePack;

public class MessagePackMessage : IMessage
{
    public MessageType Type { get; set; }
    public string Sid { get; set; }
    public int PingInterval { get; set; }
    public int PingTimeout { get; set; }
    public List<string> Upgrades { get; set; }
    public int BinaryCount { get; set; }
    public string Namespace { get; set; }
    public TimeSpan Duration { get; set; }
    public int Id { get; set; }
    public string Event { get; set; }
    public string Error { get; set; }
    public string ReceivedText { get; set; }
    public List<byte[]> ReceivedBinary { get; set; }

    /// <summary>The packet's arguments, each still MessagePack encoded.</summary>
    public List<ReadOnlyMemory<byte>> Arguments { get; } = [];
}

public class SocketIOMessagePackSerializer : ISerializer
{
    static readonly MessagePackSerializerOptions Options =
        MessagePackSerializerOptions.Standard.WithResolver(ContractlessStandardResolver.Instance);

    // socket.io packet types
    const int Connect = 0, Disconnect = 1, PacketEvent = 2, PacketAck = 3, ConnectError = 4;

    static List<SerializedItem> Packet(int type, string? nsp, object? data, int? id)
    {
        var packet = new Dictionary<string, object?> { ["type"] = type, ["nsp"] = string.IsNullOrEmpty(nsp) ? "/" : nsp };
        // The parser takes a missing data key, not nil, as "no payload".
        if (data is not null) packet["data"] = data;
        if (id is > 0) packet["id"] = id;
        return [new SerializedItem { Type = SerializedMessageType.Binary, Binary = MessagePackSerializer.Serialize(packet, Options) }];
    }

    public List<SerializedItem> Serialize(EngineIO eio, string eventName, int packetId, string ns, object[] data) =>
        Packet(PacketEvent, ns, new object[] { eventName }.Concat(data).ToArray(), packetId);

    public List<SerializedItem> Serialize(EngineIO eio, int packetId, string ns, object[] data) =>
        Packet(PacketAck, ns, data, packetId);

    public List<SerializedItem> Serialize(EngineIO eio, string eventName, string ns, object[] data) =>
        Packet(PacketEvent, ns, new object[] { eventName }.Concat(data).ToArray(), null);

    public SerializedItem SerializeConnectedMessage(EngineIO eio, string ns, object auth, IEnumerable<KeyValuePair<string, string>> queries) =>
        Packet(Connect, ns, auth, null)[0];

    public SerializedItem SerializePingMessage() => new() { Type = SerializedMessageType.Text, Text = "2" };
    public SerializedItem SerializePongMessage() => new() { Type = SerializedMessageType.Text, Text = "3" };
    public SerializedItem SerializeUpgradeMessage() => new() { Type = SerializedMessageType.Text, Text = "5" };

    public IMessage NewMessage(MessageType type) => new MessagePackMessage { Type = type };

    /// <summary>Engine.IO text packets: open, ping and pong.</summary>
    public IMessage Deserialize(EngineIO eio, string text)
    {
        switch (text.FirstOrDefault())
        {
            case '0':
                using (var open = JsonDocument.Parse(text[1..]))
                {
                    var root = open.RootElement;
                    return new MessagePackMessage
                    {
                        Type = MessageType.Opened,
                        Sid = root.GetProperty("sid").GetString()!,
                        PingInterval = root.GetProperty("pingInterval").GetInt32(),
                        PingTimeout = root.GetProperty("pingTimeout").GetInt32(),
                        Upgrades = [.. root.GetProperty("upgrades").EnumerateArray().Select(x => x.GetString()!)],
                    };
                }
            case '2': return new MessagePackMessage { Type = MessageType.Ping };
            case '3': return new MessagePackMessage { Type = MessageType.Pong };
            default: return null!;
        }
    }

    /// <summary>One socket.io packet as the msgpack parser sends it.</summary>
    public IMessage Deserialize(EngineIO eio, byte[] bytes)
    {
        var reader = new MessagePackReader(bytes);
        int type = -1, id = 0;
        string nsp = "/";
        ReadOnlyMemory<byte> data = default;
        for (var count = reader.ReadMapHeader(); count > 0; count--)
        {
            switch (reader.ReadString())
            {
                case "type": type = reader.ReadInt32(); break;
                case "nsp": nsp = reader.ReadString() ?? "/"; break;
                case "id": id = reader.TryReadNil() ? 0 : reader.ReadInt32(); break;
                case "data": data = reader.ReadRaw().ToArray(); break;
                default: reader.Skip(); break;
            }
        }

        var message = new MessagePackMessage { Namespace = nsp, Id = id };
        switch (type)
        {
            case Connect:
                message.Type = MessageType.Connected;
                // Read by hand: the server's notepack writes undefined values (pid) as extension 0.
                var info = new MessagePackReader(data);
                for (var n = data.IsEmpty || info.TryReadNil() ? 0 : info.ReadMapHeader(); n > 0; n--)
                {
                    if (info.ReadString() == "sid") message.Sid = info.ReadString();
                    else info.Skip();
                }
                break;
            case Disconnect:
                message.Type = MessageType.Disconnected;
                break;
            case PacketEvent:
            case PacketAck:
                message.Type = type == PacketEvent ? MessageType.Event : MessageType.Ack;
                var args = new MessagePackReader(data);
                for (var n = args.ReadArrayHeader(); n > 0; n--)
                    message.Arguments.Add(args.ReadRaw().ToArray());
                if (type == PacketEvent)
                {
                    message.Event = MessagePackSerializer.Deserialize<string>(message.Arguments[0], Options);
                    message.Arguments.RemoveAt(0);
                }
                break;
            case ConnectError:
                message.Type = MessageType.Error;
                var error = MessagePackSerializer.Deserialize<object>(data, Options);
                message.Error = error is IDictionary<object, object> map ? map["message"]?.ToString() : error?.ToString();
                break;
            default:
                return null!;
        }
        message.ReceivedText = MessageToJson(message);
        return message;
    }

    public T Deserialize<T>(IMessage message, int index) =>
        MessagePackSerializer.Deserialize<T>(((MessagePackMessage)message).Arguments[index], Options);

    public string MessageToJson(IMessage message) =>
        "[" + string.Join(",", ((MessagePackMessage)message).Arguments.Select(a => MessagePackSerializer.ConvertToJson(a, Options))) + "]";
}
