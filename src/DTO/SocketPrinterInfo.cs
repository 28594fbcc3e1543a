/*
 * What the info_changed and info_response events report about this device and its printers.
 * JSON and MessagePack share the snake_case keys, as in the other socket DTOs.
 */
using System.Text.Json.Serialization;
using MessagePack;

namespace BrineRex.DTO;

/// <summary>
/// One device and the printers it offers, as one socket message body: SocketPrinterDeviceInfo
/// carries the device and app fields plus a Printer array of SocketPrinterInfo, and each printer
/// may carry an AdditionalPrinterInfo with its native geometry. The string Key attributes make
/// MessagePack write each object as a map keyed by these names rather than as an indexed array.
/// Device fields start as empty strings and empty arrays, so a new object holds no null there,
/// while printer and AdditionalPrinterInfo fields are nullable and stay null when not set.
/// </summary>
[MessagePackObject]
public class SocketPrinterDeviceInfo
{
    [Key("device_uid")]
    [JsonPropertyName("device_uid")]
    public string DeviceUid { get; set; } = string.Empty;

    [Key("is_printer")]
    [JsonPropertyName("is_printer")]
    public bool IsPrinter { get; set; }

    [Key("device_name")]
    [JsonPropertyName("device_name")]
    public string DeviceName { get; set; } = string.Empty;

    [Key("app_id")]
    [JsonPropertyName("app_id")]
    public string AppId { get; set; } = string.Empty;

    [Key("app_version")]
    [JsonPropertyName("app_version")]
    public string AppVersion { get; set; } = string.Empty;

    [Key("os")]
    [JsonPropertyName("os")]
    public string Os { get; set; } = string.Empty;

    [Key("os_version")]
    [JsonPropertyName("os_version")]
    public string OsVersion { get; set; } = string.Empty;

    /// <summary>
    /// Empty by default, so a device with no printers still sends an array rather than null.
    /// </summary>
    [Key("printer")]
    [JsonPropertyName("printer")]
    public SocketPrinterInfo[] Printer { get; set; } = [];

    [Key("extensions")]
    [JsonPropertyName("extensions")]
    public string[] Extensions { get; set; } = [];
}

[MessagePackObject]
public class SocketPrinterInfo
{
    [Key("printer_uid")]
    [JsonPropertyName("printer_uid")]
    public string PrinterUid { get; set; } = string.Empty;

    [Key("printer_model")]
    [JsonPropertyName("printer_model")]
    public string? PrinterModel { get; set; }

    [Key("printer_name")]
    [JsonPropertyName("printer_name")]
    public string? PrinterName { get; set; }

    [Key("printer_type")]
    [JsonPropertyName("printer_type")]
    public string? PrinterType { get; set; }

    [Key("extensions")]
    [JsonPropertyName("extensions")]
    public string[]? Extensions { get; set; }

    /// <summary>
    /// Null when neither native geometry nor colour support is reported for this printer.
    /// </summary>
    [Key("info")]
    [JsonPropertyName("info")]
    public AdditionalPrinterInfo? Info { get; set; }
}

[MessagePackObject]
public class AdditionalPrinterInfo
{
    /// <summary>
    /// Every value here is a nullable double or bool, so each one can be left unset independently
    /// of the others.
    /// </summary>
    [Key("native_dpi_x")]
    [JsonPropertyName("native_dpi_x")]
    public double? NativeDpiX { get; set; }

    [Key("native_dpi_y")]
    [JsonPropertyName("native_dpi_y")]
    public double? NativeDpiY { get; set; }

    [Key("native_width")]
    [JsonPropertyName("native_width")]
    public double? NativeWidth { get; set; }

    [Key("native_height")]
    [JsonPropertyName("native_height")]
    public double? NativeHeight { get; set; }

    [Key("supports_color")]
    [JsonPropertyName("supports_color")]
    public bool? SupportsColor { get; set; }
}
