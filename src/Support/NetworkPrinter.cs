/*
 * Describes one printer as a JSON-serializable record: its identity, model, colour support, print
 * protocol, driver factory, resolution in dots per inch, native size in device dots and print
 * offsets. Members marked required must be set when the object is created. JsonIgnore keeps the
 * local flags and the computed sizes out of serialized data. Share is a toolkit-generated
 * observable property, so bindings are notified when it changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BrineRex.BOCA;
using System;
using System.Text.Json.Serialization;

namespace BrineRex.Support
{
    public partial class NetworkPrinter : ObservableObject, INativePixelPrinter, IPrinter, IDriverFactoryProvider
    {
        [JsonPropertyName("name_id")]
        public string NameIdentifier { get; set; } = String.Empty;

        [JsonPropertyName("uid")]
        public required string PrinterUid { get; set; }

        [JsonIgnore]
        public bool SystemDefault { get; set; }

        [JsonPropertyName("model")]
        public string PrinterModel { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; } = String.Empty;

        [JsonIgnore]
        [ObservableProperty]
        public partial bool Share { get; set; }

        [JsonPropertyName("color")]
        public bool SupportsColor { get; set; }

        [JsonPropertyName("print_protocol")]
        public string PrinterProtocol { get; set; } = "fgl";

        [JsonPropertyName("driver")]
        public required IDriverFactory<IDriver> DriverFactory { get; set; }

        [JsonPropertyName("dpi_x")]
        public required float DpiX { get; set; }

        [JsonPropertyName("dpi_y")]
        public required float DpiY { get; set; }

        [JsonPropertyName("native_width")]
        public required int NativeWidth { get; set; }

        [JsonPropertyName("native_height")]
        public required int NativeHeight { get; set; }

        [JsonPropertyName("offset_y")]
        public required int OffsetY { get; set; }

        [JsonPropertyName("offset_x")]
        public required int OffsetX { get; set; }

        /// <summary>
        /// Converts the native dot width to 96-per-inch units. For example, 812 dots at 203 dpi
        /// gives 812 / 203 * 96 = 384. The division is in float, so a DpiX of zero gives infinity
        /// or NaN instead of throwing.
        /// </summary>
        [JsonIgnore]
        public float Width => NativeWidth / DpiX * 96f;

        /// <summary>
        /// Same conversion for the height, using DpiY and NativeHeight.
        /// </summary>
        [JsonIgnore]
        public float Height => NativeHeight / DpiY * 96f;
    }
}
