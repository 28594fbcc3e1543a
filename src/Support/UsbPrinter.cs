/*
 * A printer attached over USB, made from a device that printcore lists. Its driver factory talks
 * to the device through printcore by vendor and product id, in the printer's protocol. Saved as
 * JSON under "SavedUsbPrinters".
 */
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using BrineRex.BOCA;
using uniffi.printcore;

namespace BrineRex.Support;

public partial class UsbPrinter : ObservableObject, INativePixelPrinter, IDriverFactoryProvider
{
    /// <summary>
    /// Holds a USB printer's saved settings together with descriptor fields copied from a printcore
    /// device listing, using the same JSON names as the Bluetooth printer for the shared fields.
    /// FromUsbDeviceInfo builds a new entry whose uid is derived from vendor id, product id and
    /// serial number, DisplayString labels it in lists, and DriverFactory turns the current ids and
    /// protocol into a printcore driver each time it is read. Share raises change notifications
    /// through the generated property, and both Share and SystemDefault are left out of the JSON.
    /// </summary>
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

    [JsonPropertyName("print_protocol")]
    public string PrinterProtocol { get; set; } = "fgl";

    [JsonPropertyName("dpi_x")]
    public float DpiX { get; set; }

    [JsonPropertyName("dpi_y")]
    public float DpiY { get; set; }

    [JsonPropertyName("native_width")]
    public int NativeWidth { get; set; }

    [JsonPropertyName("native_height")]
    public int NativeHeight { get; set; }

    [JsonPropertyName("offset_y")]
    public int OffsetY { get; set; }

    [JsonPropertyName("offset_x")]
    public int OffsetX { get; set; }

    [JsonPropertyName("manufacturer")]
    public string? Manufacturer { get; set; }

    [JsonPropertyName("vendor_id")]
    public int VendorId { get; set; }

    [JsonPropertyName("product_id")]
    public int ProductId { get; set; }

    /// <summary>
    /// Class, Subclass and Protocol are copied unchanged from the device listing.
    /// </summary>
    [JsonPropertyName("class")]
    public int Class { get; set; }

    [JsonPropertyName("subclass")]
    public int Subclass { get; set; }

    [JsonPropertyName("protocol")]
    public int Protocol { get; set; }

    [JsonPropertyName("version")]
    public string? Version { get; set; }

    [JsonPropertyName("serial_number")]
    public string? SerialNumber { get; set; }

    /// <summary>Built from the current ids and protocol, so an edited printer needs no new factory.</summary>
    [JsonPropertyName("driver")]
    public IDriverFactory<IDriver> DriverFactory => new PrintCoreDriverFactoryUsb(VendorId, ProductId, PrinterProtocol, this);

    /// <summary>
    /// With Manufacturer and PrinterModel both null, NameIdentifier "usb3", VendorId 0x1a2b and
    /// ProductId 3, this reads "? usb3 (1a2b:0003)"; x4 writes four lowercase hex digits.
    /// </summary>
    [JsonIgnore]
    public string DisplayString => $"{Manufacturer ?? "?"} {PrinterModel ?? NameIdentifier} ({VendorId:x4}:{ProductId:x4})";

    /// <summary>
    /// The uid key joins both ids as four-digit hex with the serial number, so two devices of one
    /// model give the same key unless their serial numbers differ. Name falls back to info.Name
    /// when there is no product name, while PrinterModel then stays null and DisplayString shows
    /// NameIdentifier instead.
    /// </summary>
    public static UsbPrinter FromUsbDeviceInfo(UsbDeviceInfo info) => new()
    {
        PrinterUid = PrintManager.GetPrinterUid($"{info.VendorId:x4}:{info.ProductId:x4}:{info.SerialNumber}"),
        NameIdentifier = info.Name,
        Name = info.ProductName ?? info.Name,
        PrinterModel = info.ProductName,
        Manufacturer = info.Manufacturer,
        VendorId = info.VendorId,
        ProductId = info.ProductId,
        Class = info.Class,
        Subclass = info.Subclass,
        Protocol = info.Protocol,
        Version = info.Version,
        SerialNumber = info.SerialNumber
    };
}
