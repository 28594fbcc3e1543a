using CommunityToolkit.Mvvm.ComponentModel;
using BrineRex.BOCA;
using System.Text.Json.Serialization;

namespace BrineRex.Support;

/// <summary>
/// Represents a FGL printer in the application, including configuration details such as connection information, display
/// properties, print resolution, and physical dimensions.
/// </summary>
/// <remarks>FglPrinter encapsulates all relevant settings required to identify, connect to, and use a
/// specific printer within the application. Properties are serialized using JsonPropertyName attributes for
/// compatibility with JSON-based storage. Instances are typically created through configuration and are used as the
/// primary model for printer management and printing operations.</remarks>
public partial class FglPrinter : ObservableObject, IPrinter
{
    /// <summary>
    /// Unique identifier for a printer.
    /// </summary>
    [JsonPropertyName("uid")]
    public required string PrinterUid { get; set; }

    /// <summary>
    /// Returns user-friendly printer identifier.
    /// </summary>
    [JsonPropertyName("name_id")]
    public string NameIdentifier { get; set; } = string.Empty;

    /// <summary>
    /// Gets the name of the printer as presented to the user.
    /// </summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Indicates whether this printer is set as the system default printer.
    /// </summary>
    [JsonIgnore]
    public bool SystemDefault { get; set; }

    /// <summary>
    /// Gets the model name of the printer, or a brief user-friendly description when the model
    /// identifier cannot be determined.
    /// </summary>
    [JsonPropertyName("model")]
    public string? PrinterModel { get; set; }

    /// <summary>
    /// Indicates whether this printer is shared on the network.
    /// </summary>
    [JsonIgnore]
    [ObservableProperty]
    public partial bool Share { get; set; }

    /// <summary>
    /// Gets a value indicating whether the printer supports color printing.
    /// </summary>
    [JsonPropertyName("color")]
    public bool SupportsColor { get; set; }

    /// <summary>
    /// Creates a new <see cref="IDriver"/> object to communicate with the printer.
    /// </summary>
    [JsonPropertyName("driver")]
    public required IDriverFactory<IDriver> DriverFactory { get; set; }

    /// <summary>
    /// Gets the dpi of the printer.
    /// </summary>
    [JsonPropertyName("dpi_x")]
    public required float DpiX { get; set; }

    /// <summary>
    /// Gets the dpi of the printer.
    /// </summary>
    [JsonPropertyName("dpi_y")]
    public required float DpiY { get; set; }

    /// <summary>
    /// Gets the native printable width of the page, in pixels.
    /// </summary>
    [JsonPropertyName("native_width")]
    public required int NativeWidth { get; set; }

    /// <summary>
    /// Gets the native printable height, in pixels.
    /// </summary>
    [JsonPropertyName("native_height")]
    public required int NativeHeight { get; set; }

    /// <summary>
    /// Gets the page width in 1/96th inch
    /// </summary>
    [JsonIgnore]
    public float Width => NativeWidth / DpiX * 96f;

    /// <summary>
    /// Gets the page height in 1/96th inch
    /// </summary>
    [JsonIgnore]
    public float Height => NativeHeight / DpiY * 96f;

    /// <summary>
    /// Gets the vertical offset.
    /// </summary>
    [JsonPropertyName("offset_y")]
    public required int OffsetY { get; set; }

    /// <summary>
    /// Gets the horizontal offset.
    /// </summary>
    [JsonPropertyName("offset_x")]
    public required int OffsetX { get; set; }
}
