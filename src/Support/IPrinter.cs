/*
 * Declares the properties the app binds to for any printer, with change notification through
 * INotifyPropertyChanged. It also declares the extra layout values a pixel-based native printer
 * needs: protocol, horizontal and vertical DPI, native width and height, and X and Y offsets.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrineRex.Support;

/// <summary>
/// General API to handle all printer instances. When the application operates in 
/// Standard mode, instances implementing this class are used.
/// </summary>
public interface IPrinter : INotifyPropertyChanged
{
    /// <summary>
    /// Identifies the printer separately from NameIdentifier and the display Name, which may be
    /// null.
    /// </summary>
    public String PrinterUid { get; set; }

    /// <summary>
    /// Probably not a name on all platforms.
    /// </summary>
	public String NameIdentifier { get; set; }

	public string? Name { get; set; }

    public string? PrinterModel { get; set; }

    public bool SystemDefault { get; set; }

    public bool Share { get; set; }

    public bool SupportsColor { get; set; }
}

/// <summary>
/// Used for handling active (aka native) printers as in, native to operating system.
/// </summary>
public interface INativePixelPrinter : IPrinter
{
    public string PrinterProtocol { get; set; }

    public float DpiX { get; set; }

    public float DpiY { get; set; }

    public int NativeWidth { get; set; }

    public int NativeHeight { get; set; }

    public int OffsetY { get; set; }

    public int OffsetX { get; set; }
}
