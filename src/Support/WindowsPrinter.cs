/*
 * A system print queue as the printer list shows it, with the native resolution and page size
 * read from the queue's capabilities and default ticket, and the result of one job sent to it.
 */
using System.Printing;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrineRex.Support;

public partial class WindowsPrinter : ObservableObject, IPrinter
{
    [JsonPropertyName("uid")]
    public required string PrinterUid { get; set; }

    [JsonPropertyName("name_id")]
    public string NameIdentifier { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("model")]
    public string? PrinterModel { get; set; }

    [JsonIgnore]
    public bool SystemDefault { get; set; }

    [JsonIgnore]
    [ObservableProperty]
    public partial bool Share { get; set; }

    [JsonPropertyName("color")]
    public bool SupportsColor { get; set; }

    [JsonIgnore]
    public bool IsLocal { get; set; }

    [JsonPropertyName("dpi_x")]
    public int? NativeDpiX { get; set; }

    [JsonPropertyName("dpi_y")]
    public int? NativeDpiY { get; set; }

    /// <summary>Page width in 1/96 inch.</summary>
    [JsonPropertyName("native_width")]
    public double? NativeWidth { get; set; }

    [JsonPropertyName("native_height")]
    public double? NativeHeight { get; set; }
}

public class WindowsPrintJobInfo : IPrintJobInfo
{
    public PrintSystemJobInfo? Info { get; set; }

    public bool Failed { get; set; }

    public string? FailedReason { get; set; }
}
