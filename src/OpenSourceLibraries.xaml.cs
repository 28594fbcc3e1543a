/*
 * Shows a page listing the third-party components the app uses, each with a tappable licence link.
 * The constructor fills `Libraries` from the fixed list in `LoadLibraries`, builds the XAML, and
 * then makes the page its own binding context, so the list binds to the page's own property. When
 * a licence label is tapped, the handler gets the item bound to that label and opens its licence
 * URL in the browser. If the item has no URL, it shows the full licence text in an alert instead.
 * Any failure is logged as a warning.
 */
using System.Collections.ObjectModel;

using BrineRex.Support;

namespace BrineRex;

public partial class OpenSourceLibraries : ContentPage
{
    /// <summary>
    /// Injected logger, used only to record failures when a licence link is tapped.
    /// </summary>
    private readonly ISqliteLogger _logger;

    /// <summary>
    /// Init-only and raises no change notification, so the bindings only see the collection that
    /// exists when the binding context is set.
    /// </summary>
    public ObservableCollection<OpenSourceLibrary> Libraries { get; init; }

    public OpenSourceLibraries(ISqliteLogger logger)
    {
        _logger = logger;
        // Filled before `BindingContext` is assigned; if the order were swapped, the binding would
        // read a null property and the list would stay empty.
        Libraries = LoadLibraries();
        InitializeComponent();
        BindingContext = this;
    }

    /// <summary>
    /// Event handlers must return void, so the try/catch keeps any exception from the awaited calls
    /// inside the handler instead of letting it escape.
    /// </summary>
    private async void OnLicenseLinkTapped(object sender, TappedEventArgs e)
    {
        try
        {
            // The tap recognizer's `CommandParameter` is bound to the whole item, so `Parameter`
            // carries the tapped `OpenSourceLibrary`; any other value is ignored.
            if (e.Parameter is OpenSourceLibrary lib)
            {
                // Every entry built in `LoadLibraries` sets a URL, so the alert branch is reached
                // only by entries added without one.
                if (!string.IsNullOrEmpty(lib.LicenceUrl))
                {
                    await Browser.OpenAsync(lib.LicenceUrl);
                }
                else
                {
                    // Uses the licence name as the alert title and the full text as the message;
                    // the full text is empty unless it was set.
                    await DisplayAlertAsync(lib.License, lib.LicenceTextFull, "OK");
                }
            }
        }
        catch (Exception ex)
        {
            // Failures are only logged; the user gets no message.
            _logger.LogWarning("Failed to open Licence URL", ex);
        }
    }

    /// <summary>
    /// Builds a new collection on each call. The order of the entries here is the order in which
    /// they are shown on the page.
    /// </summary>
    private static ObservableCollection<OpenSourceLibrary> LoadLibraries()
    {
        return new ObservableCollection<OpenSourceLibrary>
        {
            new OpenSourceLibrary 
            { 
                Name = "CommunityToolkit.Maui", 
                Description = "A collection of reusable elements for development with .NET Multi-platform App UI (MAUI)", 
                Author = "Microsoft", 
                License = "MIT License", 
                LicenceUrl = "https://github.com/CommunityToolkit/Maui/blob/main/LICENSE" 
            },
            new OpenSourceLibrary 
            { 
                Name = "CommunityToolkit.Mvvm", 
                Description = "A fast, modular, platform-agnostic MVVM library", 
                Author = "Microsoft", 
                License = "MIT License", 
                LicenceUrl = "https://github.com/CommunityToolkit/dotnet/blob/main/License.md" 
            },
            new OpenSourceLibrary 
            { 
                Name = "CommunityToolkit.HighPerformance", 
                Description = "A Package that includes high performance .NET helpers", 
                Author = "Microsoft", 
                License = "MIT License", 
                LicenceUrl = "https://github.com/CommunityToolkit/dotnet/blob/main/License.md" 
            },
            new OpenSourceLibrary 
            { 
                Name = "H.NotifyIcon.Maui", 
                Description = "NotifyIcon (system tray) for .NET MAUI", 
                Author = "HavenDV (Konstantin S.), hardcodet (Philipp Sumi)", 
                License = "MIT License", 
                LicenceUrl = "https://github.com/HavenDV/H.NotifyIcon/blob/master/LICENSE.md" 
            },
            new OpenSourceLibrary 
            { 
                Name = "SocketIOClient", 
                Description = "Socket.IO client for .NET", 
                Author = "doghappy (Xiong Wang)", 
                License = "MIT License", 
                LicenceUrl = "https://github.com/doghappy/socket.io-client-csharp/blob/master/LICENSE" 
            },
            new OpenSourceLibrary 
            { 
                Name = "SocketIO.Serializer.MessagePack", 
                Description = "MessagePack serializer for SocketIOClient", 
                Author = "doghappy (Xiong Wang)", 
                License = "MIT License", 
                LicenceUrl = "https://github.com/doghappy/socket.io-client-csharp/blob/master/LICENSE" 
            },
            new OpenSourceLibrary 
            { 
                Name = "PDFiumCore", 
                Description = "Wrapper for PDFium Library.", 
                Author = "DJGosnell, Pieter van Ginkel", 
                License = "Apache License 2.0", 
                LicenceUrl = "https://github.com/Dtronix/PDFiumCore/blob/master/LICENSE" 
            },
            new OpenSourceLibrary 
            { 
                Name = "Pdfium binaries", 
                Description = "Pre-compiled binaries of the PDFium library, an open-source library for PDF manipulation and rendering.", 
                Author = "Benoît Blanchon, Pieter van Ginkel", 
                License = "Apache License 2.0", 
                LicenceUrl = "https://github.com/pvginkel/PdfiumViewer/blob/master/LICENSE" 
            },
            new OpenSourceLibrary 
            { 
                Name = "BarcodeScanning.Native.Maui", 
                Description = "Barcode scanning library for .NET MAUI", 
                Author = "Alen Friščić", 
                License = "MIT License", 
                LicenceUrl = "https://github.com/afriscic/BarcodeScanning.Native.Maui/blob/master/LICENCE" 
            },
            new OpenSourceLibrary 
            { 
                Name = "Plugin.BLE", 
                Description = "Bluetooth LE plugin for .NET MAUI", 
                Author = "Janus Weil", 
                License = "Apache License 2.0", 
                LicenceUrl = "https://github.com/dotnet-bluetooth-le/dotnet-bluetooth-le/blob/main/LICENSE" 
            }
        };
    }
}

/// <summary>
/// Plain data item for one listed component. Every string starts empty rather than null, so the
/// bindings and the `IsNullOrEmpty` check get a usable value even for unset fields.
/// </summary>
public class OpenSourceLibrary
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string License { get; set; } = string.Empty;
    public string Author { get; set; } = string.Empty;
    public string LicenceUrl { get; set; } = string.Empty;
    /// <summary>
    /// Read only by the tap handler's alert fallback; the page template does not display it.
    /// </summary>
    public string LicenceTextFull { get; set; } = string.Empty;
}
