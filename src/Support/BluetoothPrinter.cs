/*
 * A printer reached over Bluetooth, made from a device the Bluetooth adapter reports. Its driver
 * factory talks to the printer through printcore by address, in the printer's protocol. Saved as
 * JSON under "SavedBlePrinters".
 */
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using Plugin.BLE.Abstractions.Contracts;
using BrineRex.BOCA;

namespace BrineRex.Support;

public partial class BluetoothPrinter : ObservableObject, INativePixelPrinter, IDriverFactoryProvider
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

    [JsonPropertyName("bluetooth")]
    public string BluetoothAddress { get; set; } = string.Empty;

    [JsonPropertyName("driver")]
    public IDriverFactory<IDriver> DriverFactory => new PrintCoreDriverFactoryBluetooth(BluetoothAddress, PrinterProtocol);

    /// <summary>The adapter's device object while the form lists it; not saved.</summary>
    [JsonIgnore]
    public object? NativeObject { get; set; }

    [JsonIgnore]
    public bool HasName => !string.IsNullOrWhiteSpace(PrinterModel);

    [JsonIgnore]
    public string DisplayString => HasName ? $"{PrinterModel} ({BluetoothAddress})" : BluetoothAddress;

    /// <summary>The address is the last six bytes of the device id, as MAC address.</summary>
    public static BluetoothPrinter FromBluetoothDeviceInfo(IDevice device)
    {
        var address = string.Join(":", device.Id.ToByteArray(bigEndian: true)[10..].Select(b => b.ToString("X2")));
        return new BluetoothPrinter
        {
            PrinterUid = PrintManager.GetPrinterUid(address),
            NameIdentifier = address,
            Name = device.Name,
            PrinterModel = device.Name,
            BluetoothAddress = address,
            NativeObject = device
        };
    }
}
