/*
 * Reads and writes driver factory settings as JSON through the IDriverFactory<IDriver> interface.
 * Read picks a TCP, Bluetooth or USB factory by which properties the object has. Write serializes
 * whatever concrete factory it is given. GetSerializerOptions returns frozen options with this
 * converter registered on top of the defaults.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrineRex.BOCA;

public class DriverFactoryConverter : JsonConverter<IDriverFactory<IDriver>>
{
    /// <summary>
    /// JsonSerializerOptions.Default is read-only, so its settings and converters are copied one by
    /// one into a fresh instance that can take this converter. Each call returns a new instance.
    /// </summary>
    public static JsonSerializerOptions GetSerializerOptions()
    {
        var baseOptions = JsonSerializerOptions.Default;
        var options = new JsonSerializerOptions
        {
            MaxDepth = baseOptions.MaxDepth,
            PropertyNamingPolicy = baseOptions.PropertyNamingPolicy,
            PropertyNameCaseInsensitive = baseOptions.PropertyNameCaseInsensitive,
            DictionaryKeyPolicy = baseOptions.DictionaryKeyPolicy,
            DefaultIgnoreCondition = baseOptions.DefaultIgnoreCondition,
            WriteIndented = baseOptions.WriteIndented,
            ReadCommentHandling = baseOptions.ReadCommentHandling,
            AllowTrailingCommas = baseOptions.AllowTrailingCommas,
            NumberHandling = baseOptions.NumberHandling,
            TypeInfoResolver = baseOptions.TypeInfoResolver,
            AllowOutOfOrderMetadataProperties = baseOptions.AllowOutOfOrderMetadataProperties,
            DefaultBufferSize = baseOptions.DefaultBufferSize,
            Encoder = baseOptions.Encoder,
            ReferenceHandler = baseOptions.ReferenceHandler,
            IgnoreReadOnlyFields = baseOptions.IgnoreReadOnlyFields,
            IgnoreReadOnlyProperties = baseOptions.IgnoreReadOnlyProperties,
            IncludeFields = baseOptions.IncludeFields,
            UnknownTypeHandling = baseOptions.UnknownTypeHandling,
            UnmappedMemberHandling = baseOptions.UnmappedMemberHandling,
            IndentCharacter = baseOptions.IndentCharacter,
            NewLine = baseOptions.NewLine,
            RespectNullableAnnotations = baseOptions.RespectNullableAnnotations,
            RespectRequiredConstructorParameters = baseOptions.RespectRequiredConstructorParameters,
        };

        foreach (var converter in baseOptions.Converters)
        {
            options.Converters.Add(converter);
        }
        
        options.Converters.Add(new DriverFactoryConverter());
        // Freezes the options; any later change to them throws InvalidOperationException.
        options.MakeReadOnly();
        
        return options;
    }

    public override IDriverFactory<IDriver>? Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
        {
            return null;
        }

        // ParseValue consumes the whole value and leaves the reader past it, as a converter must;
        // the using disposes the pooled document.
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;

        // Determine the factory type based on the presence of specific properties
        if (root.TryGetProperty("ip", out _) && root.TryGetProperty("port", out _))
        {
            // The checks run in order, so an object with ip and port becomes a TCP factory even if
            // it also has bluetooth or USB keys. These Deserialize calls pass no options, so the
            // default settings apply rather than those given to Read.
            return JsonSerializer.Deserialize<TcpDriverFactory>(document.RootElement);
        }

        if (root.TryGetProperty("bluetooth", out _))
        {
            return JsonSerializer.Deserialize<PrintCoreDriverFactoryBluetooth>(document.RootElement);
        }

        if (root.TryGetProperty("usb_vendor_id", out _) && root.TryGetProperty("usb_product_id", out _))
        {
            return JsonSerializer.Deserialize<PrintCoreDriverFactoryUsb>(document.RootElement);
        }

        // Reached when none of the three key patterns is present, e.g. an object with ip but no
        // port.
        throw new JsonException("Unable to deserialize driver factory from JSON");
    }

    public override void Write(
        Utf8JsonWriter writer,
        IDriverFactory<IDriver>? value,
        JsonSerializerOptions options)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        // Serializing with the runtime type writes the concrete factory's own properties. Because
        // JsonConverter<T> claims only exactly IDriverFactory<IDriver>, this converter is not
        // entered again.
        var type = value.GetType();
        JsonSerializer.Serialize(writer, value, type, options);
    }
}
