/*
 * Loads the USB, network, Bluetooth and operating-system printer lists into the settings manager,
 * binds each list to its on-screen layout and restores the saved shared flags. The share and lock
 * buttons flip a printer's Share flag. OnSharedPrintersChanged then writes every shared printer to
 * the socket channel and saves their ids to preferences. Test prints copy a bundled PDF to the
 * temp folder and enqueue a job on the channel manager's print queue. Add and edit buttons push a
 * form page that reloads all lists when it reports a change, while delete buttons confirm, drop
 * the printer from its list and its saved JSON, then announce again. A tray icon built in the
 * constructor runs the commands generated from ShowWindow and ExitApplication.
 */
using System.Collections.Immutable;
using System.Text.Json;
using CommunityToolkit.Mvvm.Input;
using H.NotifyIcon;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using BrineRex.BOCA;
using BrineRex.ChannelData;
using BrineRex.Converter;
using BrineRex.Support;
using System.Threading.Channels;

namespace BrineRex;

[XamlCompilation(XamlCompilationOptions.Skip)]
public partial class MainPage : ContentPage
{
    /// <summary>
    /// Every handler catches its own failures and reports them here, so errors from async void
    /// handlers stop at this logger.
    /// </summary>
    private readonly ISqliteLogger _logger;
    /// <summary>
    /// Supplies the print queue that test jobs are keyed into and the socket worker channel that
    /// receives the shared-printer messages.
    /// </summary>
    private readonly ChannelManager _channelManager;
    /// <summary>
    /// Enumerates the four kinds of printers. Only RefreshPrintersAsync calls it.
    /// </summary>
    private readonly PrintManager _printManager;
    /// <summary>
    /// Holds the four printer lists, AllPrinters and DeviceUid. The lists stored here are the
    /// instances bound to the layouts, so each replacement below is followed by a new
    /// SetItemsSource call.
    /// </summary>
    private readonly SettingsManager _settingsManager;

    /// <summary>
    /// InitializeComponent must run before CreateTrayIcon, because the icon code reads Content.
    /// Printers are not fetched here but in OnLoaded, because an async refresh cannot be awaited in
    /// a constructor.
    /// </summary>
    public MainPage(
        ISqliteLogger logger,
        ChannelManager channelManager,
        PrintManager printManager,
        SettingsManager settingsManager
    )
    {
        _logger = logger;
        _printManager = printManager;
        _channelManager = channelManager;
        _settingsManager = settingsManager;

        // Builds Content and the named layouts (UsbPrinterCollection and the others) that the
        // refresh and delete code bind to.
        InitializeComponent();

        CreateTrayIcon();

        // The page is its own binding context. The item templates still bind to each printer,
        // because BindableLayout gives every generated row its item as context.
        BindingContext = this;
        Loaded += OnLoaded;
    }

    /// <summary>
    /// The event signature forces async void, so this try/catch is what keeps a failed enumeration
    /// from escaping unhandled. After a failure the page keeps whatever lists were already bound.
    /// </summary>
    private async void OnLoaded(object sender, EventArgs e)
    {
        try
        {
            await RefreshPrintersAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError("Error loading printers", ex);
        }
    }

    /// <summary>
    /// Builds the tray icon in code. Left click and the "Show Window" item share ShowWindowCommand,
    /// and "Exit" runs ExitApplicationCommand. CommunityToolkit.Mvvm generates both commands from
    /// the [RelayCommand] methods at the end of the class.
    /// </summary>
    private void CreateTrayIcon()
    {
        // NoLeftClickDelay makes a left click act at once instead of first waiting to rule out a
        // double click.
        TaskbarIcon taskbarIcon = new TaskbarIcon()
        {
            IconSource = "tray.ico",
            LeftClickCommand = ShowWindowCommand,
            NoLeftClickDelay = true,
        };

        MenuFlyout contextFlyout = new MenuFlyout
        {
            new MenuFlyoutItem
            {
                Text = "Show Window",
                Command = ShowWindowCommand
            },
            new MenuFlyoutSeparator(),
            new MenuFlyoutItem
            {
                Text = "Exit",
                Command = ExitApplicationCommand
            }
        };
        FlyoutBase.SetContextFlyout(taskbarIcon, contextFlyout);
        // Keeps a reference to the icon in the page's resources under the key "TrayIcon".
        Resources.Add("TrayIcon", taskbarIcon);

        // The conditional cast skips Children.Add when Content is not a Layout. The icon is still
        // created by ForceCreate below.
        Layout? layout = Content as Layout;
        layout?.Children.Add(taskbarIcon);

        // Creates the tray icon immediately instead of waiting for it to appear in the visual
        // tree, with efficiency mode left off.
        taskbarIcon.ForceCreate(enablesEfficiencyMode: false);
    }

    /// <summary>
    /// Rebuilds the lists in a fixed order: USB, network, Bluetooth, then OS. Each list is stored
    /// on the settings manager, bound to its layout and passed through LoadSharedPrinters. Every
    /// call but the last suppresses the announcement, so a refresh sends at most one
    /// PrintersChanged message, only after all four lists are in place. An exception from any fetch
    /// stops the sequence, and the later lists keep their previous contents.
    /// </summary>
    private async Task RefreshPrintersAsync()
    {
        _settingsManager.UsbPrinters = await _printManager.GetAvailableUsbPrintersAsync();
        BindableLayout.SetItemsSource(UsbPrinterCollection, _settingsManager.UsbPrinters);
        LoadSharedPrinters(false);

        _settingsManager.NetworkPrinters =
            await _printManager.GetAvailableNetworkPrintersAsync();
        BindableLayout.SetItemsSource(NetworkPrinterCollection, _settingsManager.NetworkPrinters);
        LoadSharedPrinters(false);

        _settingsManager.BluetoothPrinters = await _printManager.GetAvailableBlePrintersAsync();
        BindableLayout.SetItemsSource(BluetoothPrinterCollection, _settingsManager.BluetoothPrinters);
        LoadSharedPrinters(false);

        _settingsManager.OsPrinters = await _printManager.GetAvailablePrintersOsAsync();
        BindableLayout.SetItemsSource(OsPrinterCollection, _settingsManager.OsPrinters);
        LoadSharedPrinters(true);
    }

    /// <summary>
    /// Marks the tapped row's printer as shared. The sender's BindingContext is the item that its
    /// template row was made for, and anything else is ignored. OnSharedPrintersChanged then
    /// announces the change and saves it to preferences.
    /// </summary>
    void OnSharePrinterButtonClicked(object sender, EventArgs e)
    {
        if (sender is not BindableObject bindableObject)
        {
            return;
        }

        if (bindableObject.BindingContext is not IPrinter printer)
        {
            return;
        }

        printer.Share = true;
        OnSharedPrintersChanged();
    }

    /// <summary>
    /// Mirror of the share handler with the flag cleared. The printer then drops out of both the
    /// announced message and the saved ids.
    /// </summary>
    void OnLockPrinterButtonClicked(object sender, EventArgs e)
    {
        if (sender is not BindableObject bindableObject)
        {
            return;
        }

        if (bindableObject.BindingContext is not IPrinter printer)
        {
            return;
        }

        printer.Share = false;
        OnSharedPrintersChanged();
    }

    /// <summary>
    /// Resolves the row's printer and passes it to TestPrintAsync. Rows whose context is not an
    /// IPrinter do nothing. TestPrintAsync logs its own errors, so this catch only sees failures
    /// that occur outside that call.
    /// </summary>
    async void OnTestPrintButtonClicked(object sender, EventArgs e)
    {
        try
        {
            if (sender is not BindableObject bindableObject)
            {
                return;
            }

            if (bindableObject.BindingContext is not IPrinter printer)
            {
                return;
            }

            await TestPrintAsync(printer);
        }
        catch (Exception ex)
        {
            _logger.LogError("Error picking or printing PDF file", ex);
        }
    }

    /// <summary>
    /// Determines if a printer has kiosk ticket dimensions (aspect ratio above 1.5).
    /// Native pixel printers are inherently ticket-capable.
    /// Others are checked by native paper dimensions.
    /// </summary>
    private static bool IsKioskTicketDimensions(IPrinter printer)
    {
        // Native pixel printers support long strips
        if (printer is INativePixelPrinter)
        {
            return true;
        }

        // The ratio is the long side over the short side whatever the orientation, so both 800 x
        // 1600 and 1600 x 800 give 2.0 and count as tickets.
        double longSide;
        double shortSide;

        if (printer is WindowsPrinter winPrinter)
        {
            // These are the defaults when a Windows printer reports no native size. 3508 / 2480 ≈
            // 1.41, which is not above 1.5, so such printers get the standard test page.
            shortSide = 2480;
            longSide = 3508;

            // Both dimensions must be present. With only one known, the defaults stay.
            if (winPrinter.NativeHeight.HasValue && winPrinter.NativeWidth.HasValue)
            {
                longSide = Math.Max(winPrinter.NativeHeight.Value, winPrinter.NativeWidth.Value);
                shortSide = Math.Min(winPrinter.NativeHeight.Value, winPrinter.NativeWidth.Value);
            }
        }
        else if (printer is NetworkPrinter netPrinter)
        {
            longSide = Math.Max(netPrinter.NativeHeight, netPrinter.NativeWidth);
            shortSide = Math.Min(netPrinter.NativeHeight, netPrinter.NativeWidth);
        }
        else
        {
            // Any other printer type that is not a native pixel printer uses the same 1.41
            // defaults, so it is never classed as a ticket printer here.
            longSide = 3508;
            shortSide = 2480;
        }

        // This is double division. A short side of 0 with a positive long side gives infinity and
        // returns true. Both sides 0 give NaN, which compares false.
        return longSide / shortSide > 1.5;
    }

    /// <summary>
    /// Chooses one of three bundled PDFs, copies it out of the app package so it has a real file
    /// path, and enqueues a job for this printer. Errors are logged and not rethrown.
    /// </summary>
    private async Task TestPrintAsync(IPrinter printer)
    {
        try
        {
            string pdfFile = "print_test.pdf";
            // The card check runs before the ticket check, so a ZebraCardPrinter gets the card
            // page even if its dimensions would also count as a ticket.
            if (printer is ZebraCardPrinter)
            {
                pdfFile = "print_test_card.pdf";
            }
            else if (IsKioskTicketDimensions(printer))
            {
                // Gallery/kiosk tickets — select the ticket test PDF
                pdfFile = "print_test_ticket.pdf";
            }

            // The temp file keeps the asset's name, so repeated test prints of the same kind write
            // to one path.
            string tempPath = Path.Combine(Path.GetTempPath(), pdfFile);

            // Both streams are disposed when this block ends, so the copy is finished and the file
            // closed before the job that points at it is queued.
            await using (Stream stream = await FileSystem.OpenAppPackageFileAsync(pdfFile))
            {
                await using FileStream tempFileStream = File.OpenWrite(tempPath);
                await stream.CopyToAsync(tempFileStream);
            }

            // A new GUID serves as both the request's idempotency token and the queue key, so each
            // click queues its own job. The receiver is this device's id and the sender is left
            // empty.
            PrintWorkerPrintJob printWorkerPrintJob = new PrintWorkerPrintJob()
            {
                Printer = printer,
                Request = new PrintJobRequest()
                {
                    FilePath = tempPath,
                    FileName = pdfFile,
                    IdempotencyToken = Guid.NewGuid().ToString(),
                    SenderUid = string.Empty,
                    ReceiverUid = _settingsManager.DeviceUid,
                    Options = new PrintJobRequestOptions()
                    {
                        MonochromeAa = "auto",
                        ResizeMode = "stretch",
                        PageProgress = false,
                        OverrideWidth = null,
                        OverrideHeight = null,
                        SuccessCallUrl = string.Empty,
                        DualSidePrint = false,
                    },
                    PrinterUid = printer.PrinterUid,
                },
            };
            _channelManager.PrintQueue.Enqueue(
                printWorkerPrintJob.Request.IdempotencyToken,
                printWorkerPrintJob
            );
        }
        catch (Exception ex)
        {
            _logger.LogError("Error picking or printing PDF file", ex);
        }
    }

    /// <summary>
    /// Restores shared flags from the "SharedPrinters" preference, the ';'-separated id list
    /// written by SaveSharedPrinters. Printers of all four lists are matched. Flags are only set
    /// here, never cleared. With allowUpdate false the flags change silently. With true, any match
    /// triggers OnSharedPrintersChanged, which also rewrites the preference.
    /// </summary>
    private void LoadSharedPrinters(bool allowUpdate = true)
    {
        string sharedPrinters = Preferences.Get("SharedPrinters", "");
        // An empty preference means nothing was shared. Returning here skips both the matching and
        // any announcement.
        if (sharedPrinters.Length == 0)
        {
            return;
        }

        // Example: "a; b;;c " yields "a", "b" and "c", because empty pieces are dropped and
        // whitespace is trimmed.
        string[] printerUids = sharedPrinters.Split(
            ';',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries
        );
        // Becomes true on any match, even for a printer that was already shared, so an update is
        // sent whenever a saved id is found.
        bool valueChanged = false;

        // Matching is exact, case-sensitive string equality on PrinterUid.
        foreach (
            IPrinter printer in _settingsManager.AllPrinters.Where(printer =>
                printerUids.Contains(printer.PrinterUid)
            )
        )
        {
            valueChanged = true;
            printer.Share = true;
        }

        if (valueChanged && allowUpdate)
        {
            OnSharedPrintersChanged();
        }
    }

    /// <summary>
    /// Stores the ids of every shared printer in AllPrinters as one ';'-joined string: ids "a" and
    /// "c" give "a;c". With none shared it stores "", which LoadSharedPrinters treats as nothing to
    /// restore. The whole value is rewritten each time, so unsharing removes an id.
    /// </summary>
    private void SaveSharedPrinters()
    {
        string[] printerUids = _settingsManager
            .AllPrinters.Where(x => x.Share)
            .Select(x => x.PrinterUid)
            .ToArray();
        string result = string.Join(";", printerUids);
        Preferences.Set("SharedPrinters", result);
    }

    /// <summary>
    /// Builds one PrintersChanged message that lists every shared printer, hands it to the socket
    /// worker, then saves the shared ids. The full list is sent each time rather than a difference,
    /// so a locked printer is signalled only by its absence.
    /// </summary>
    private void OnSharedPrintersChanged()
    {
        var printersChanged = new PrintersChanged()
        {
            Printers = _settingsManager
                .AllPrinters.Where(x => x.Share)
                .Select(x =>
                {
                    // The type checks run in order and the first match wins: card printers, then
                    // Windows printers, then network printers, then the generic fallback.
                    if (x is ZebraCardPrinter zebraCardPrinter)
                    {
                        return new PrinterChanged()
                        {
                            PrinterUid = x.PrinterUid,
                            PrinterName = x.Name,
                            PrinterModel = x.PrinterModel,
                            PrinterType = zebraCardPrinter.PrinterProtocol,
                            Extensions = new[] { "progress", "ordered", "warning" },
                            NativeDpiX = zebraCardPrinter.DpiX,
                            NativeDpiY = zebraCardPrinter.DpiY,
                            NativeWidth = zebraCardPrinter.NativeWidth,
                            NativeHeight = zebraCardPrinter.NativeHeight,
                            SupportsColor = x.SupportsColor,
                        };
                    }

                    // Windows printers are always reported as "generic". Their native size passes
                    // through as nullable values, so it stays null when unknown.
                    if (x is WindowsPrinter winPrinter)
                    {
                        return new PrinterChanged()
                        {
                            PrinterUid = x.PrinterUid,
                            PrinterName = x.Name,
                            PrinterModel = x.PrinterModel,
                            PrinterType = "generic",
                            Extensions = new[] { "resize", "override_size", "monochrome", "ordered", "warning" },
                            NativeDpiX = winPrinter.NativeDpiX,
                            NativeDpiY = winPrinter.NativeDpiY,
                            NativeWidth = winPrinter.NativeWidth,
                            NativeHeight = winPrinter.NativeHeight,
                            SupportsColor = x.SupportsColor,
                        };
                    }

                    if (x is NetworkPrinter networkPrinter)
                    {
                        return new PrinterChanged()
                        {
                            PrinterUid = x.PrinterUid,
                            PrinterName = x.Name,
                            PrinterModel = x.PrinterModel,
                            PrinterType = networkPrinter.PrinterProtocol,
                            Extensions = new[] { "progress", "ordered", "warning" },
                            SupportsColor = x.SupportsColor,
                            NativeDpiX = networkPrinter.DpiX,
                            NativeDpiY = networkPrinter.DpiY,
                            NativeWidth = networkPrinter.NativeWidth,
                            NativeHeight = networkPrinter.NativeHeight,
                        };
                    }

                    // Fallback for any other IPrinter: type "generic", no extensions, and no DPI
                    // or size fields set.
                    return new PrinterChanged()
                    {
                        PrinterUid = x.PrinterUid,
                        PrinterName = x.Name,
                        PrinterModel = x.PrinterModel,
                        PrinterType = "generic",
                        Extensions = Array.Empty<string>(),
                        SupportsColor = x.SupportsColor,
                    };
                })
                .ToArray(),
        };
        // TryWrite does not wait. It returns false when the channel cannot take the item at once,
        // for example when a bounded channel is full or the writer has been completed. The message
        // is then only logged, not retried.
        bool success = _channelManager.SocketWorkerChannel.Writer.TryWrite(printersChanged);
        if (!success)
        {
            _logger.LogError(
                $"channel write failed, type: {printersChanged.GetType().Name}"
            );
        }

        // Saving runs whether or not the write succeeded, so preferences can hold ids the service
        // was not told about.
        SaveSharedPrinters();
    }

    /// <summary>
    /// Asks for confirmation, then removes the printer from the USB list, binds the layout again,
    /// removes the printer from the saved USB JSON and announces the shared printers. Cancelling
    /// the dialog leaves everything unchanged.
    /// </summary>
    private async void OnDeleteUsbPrinterClicked(object sender, EventArgs e)
    {
        try
        {
            if (sender is not BindableObject bindableObject)
            {
                return;
            }

            if (bindableObject.BindingContext is not IPrinter printer)
            {
                return;
            }

            // DisplayAlertAsync returns true only for the accept button, here "Löschen".
            bool confirm = await DisplayAlertAsync(
                "Drucker löschen",
                $"Drucker {printer.Name} wirklich löschen?",
                "Löschen",
                "Abbrechen"
            );

            if (!confirm)
            {
                return;
            }

            _logger.LogInfo(
                $"User removed printer: {printer.Name} ({printer.PrinterUid})"
            );

            // The result of Remove is assigned back and bound again, so the layout shows the list
            // without the printer.
            _settingsManager.UsbPrinters = _settingsManager.UsbPrinters.Remove(printer);
            BindableLayout.SetItemsSource(UsbPrinterCollection, _settingsManager.UsbPrinters);
            // If the saved JSON is malformed, this call throws after the in-memory list has
            // already changed. The catch below logs it, and the announcement is skipped.
            RemoveUsbPrinterFromPreferences(printer);
            OnSharedPrintersChanged();
        }
        catch (Exception ex)
        {
            _logger.LogError("Error removing printer", ex);
        }
    }

    /// <summary>
    /// Rewrites the "SavedUsbPrinters" preference without the given printer. The stored JSON,
    /// defaulting to "[]", is read with the converter's options. Every entry with a matching
    /// PrinterUid is dropped, duplicates included, and the rest is written back.
    /// </summary>
    private void RemoveUsbPrinterFromPreferences(IPrinter printer)
    {
        string serializedPrinters = Preferences.Get("SavedUsbPrinters", "[]");
        var options = DriverFactoryConverter.GetSerializerOptions();
        var savedPrinters =
            JsonSerializer.Deserialize<List<UsbPrinter>>(serializedPrinters, options) ?? [];
        // Fires when the stored text was not the empty array yet nothing was read back, for
        // example "null", which deserializes to null and becomes an empty list. The method still
        // goes on and stores "[]".
        if (savedPrinters.Count == 0 && serializedPrinters != "[]")
        {
            _logger.LogWarning(
                $"(RemoveNetworkPrinterFromPreferences) Invalid saved printers: {serializedPrinters}"
            );
        }
        string updatedJson = JsonSerializer.Serialize(
            savedPrinters.Where(x => x.PrinterUid != printer.PrinterUid).ToList(),
            DriverFactoryConverter.GetSerializerOptions()
        );
        Preferences.Set("SavedUsbPrinters", updatedJson);
    }

    /// <summary>
    /// Bluetooth counterpart of the USB delete handler, with the same confirmation, list
    /// replacement, preference removal and announcement order.
    /// </summary>
    private async void OnDeleteBluetoothPrinterClicked(object sender, EventArgs e)
    {
        try
        {
            if (sender is not BindableObject bindableObject)
            {
                return;
            }

            if (bindableObject.BindingContext is not IPrinter printer)
            {
                return;
            }

            bool confirm = await DisplayAlertAsync(
                "Drucker löschen",
                $"Drucker {printer.Name} wirklich löschen?",
                "Löschen",
                "Abbrechen"
            );

            if (!confirm)
            {
                return;
            }

            _logger.LogInfo(
                $"User removed printer: {printer.Name} ({printer.PrinterUid})"
            );

            _settingsManager.BluetoothPrinters = _settingsManager.BluetoothPrinters.Remove(
                printer
            );
            BindableLayout.SetItemsSource(BluetoothPrinterCollection, _settingsManager.BluetoothPrinters);
            RemoveBluetoothPrinterFromPreferences(printer);
            OnSharedPrintersChanged();
        }
        catch (Exception ex)
        {
            _logger.LogError("Error removing printer", ex);
        }
    }

    /// <summary>
    /// Same steps as RemoveUsbPrinterFromPreferences, applied to the "SavedBlePrinters" key with
    /// BluetoothPrinter entries.
    /// </summary>
    private void RemoveBluetoothPrinterFromPreferences(IPrinter printer)
    {
        string serializedPrinters = Preferences.Get("SavedBlePrinters", "[]");
        var options = DriverFactoryConverter.GetSerializerOptions();
        var savedPrinters =
            JsonSerializer.Deserialize<List<BluetoothPrinter>>(serializedPrinters, options) ?? [];
        if (savedPrinters.Count == 0 && serializedPrinters != "[]")
        {
            _logger.LogWarning(
                $"(RemoveNetworkPrinterFromPreferences) Invalid saved printers: {serializedPrinters}"
            );
        }
        string updatedJson = JsonSerializer.Serialize(
            savedPrinters.Where(x => x.PrinterUid != printer.PrinterUid).ToList(),
            DriverFactoryConverter.GetSerializerOptions()
        );
        Preferences.Set("SavedBlePrinters", updatedJson);
    }

    /// <summary>
    /// Network counterpart of the USB delete handler, with the same order of steps.
    /// </summary>
    private async void OnDeleteNetworkPrinterClicked(object sender, EventArgs e)
    {
        try
        {
            if (sender is not BindableObject bindableObject)
            {
                return;
            }

            if (bindableObject.BindingContext is not IPrinter printer)
            {
                return;
            }

            bool confirm = await DisplayAlertAsync(
                "Drucker löschen",
                $"Drucker {printer.Name} wirklich löschen?",
                "Löschen",
                "Abbrechen"
            );

            if (!confirm)
            {
                return;
            }

            _logger.LogInfo(
                $"User removed printer: {printer.Name} ({printer.PrinterUid})"
            );

            _settingsManager.NetworkPrinters = _settingsManager.NetworkPrinters.Remove(printer);
            BindableLayout.SetItemsSource(NetworkPrinterCollection, _settingsManager.NetworkPrinters);
            RemoveNetworkPrinterFromPreferences(printer);
            OnSharedPrintersChanged();
        }
        catch (Exception ex)
        {
            _logger.LogError("Error removing printer", ex);
        }
    }

    /// <summary>
    /// Same steps as RemoveUsbPrinterFromPreferences, applied to the "SavedFGLPrinters" key with
    /// NetworkPrinter entries.
    /// </summary>
    private void RemoveNetworkPrinterFromPreferences(IPrinter printer)
    {
        string serializedPrinters = Preferences.Get("SavedFGLPrinters", "[]");
        var options = DriverFactoryConverter.GetSerializerOptions();
        var savedPrinters =
            JsonSerializer.Deserialize<List<NetworkPrinter>>(serializedPrinters, options) ?? [];
        if (savedPrinters.Count == 0 && serializedPrinters != "[]")
        {
            _logger.LogWarning(
                $"(RemoveNetworkPrinterFromPreferences) Invalid saved printers: {serializedPrinters}"
            );
        }
        string updatedJson = JsonSerializer.Serialize(
            savedPrinters.Where(x => x.PrinterUid != printer.PrinterUid).ToList(),
            DriverFactoryConverter.GetSerializerOptions()
        );
        Preferences.Set("SavedFGLPrinters", updatedJson);
    }

    /// <summary>
    /// Opens the USB printer form in edit mode. The row's context must be a UsbPrinter itself, not
    /// just any IPrinter, or the click does nothing. The form is placed in a new ContentPage and
    /// pushed. PrinterUpdated reloads all lists and then pops the page, while Cancelled only pops.
    /// </summary>
    private async void OnEditUsbPrinterClicked(object sender, EventArgs e)
    {
        try
        {
            if (sender is not BindableObject bindableObject)
            {
                return;
            }

            if (bindableObject.BindingContext is not UsbPrinter printer)
            {
                return;
            }

            AddNewUsbPrinter newPage = new AddNewUsbPrinter(_logger);
            newPage.SetEditMode(printer);
            newPage.PrinterUpdated += ThreadingHelpers.SafeRunAsyncEventHandler(async () =>
            {
                // The refresh runs before the pop, so if it throws, the pop never runs and the
                // edit page stays open.
                await RefreshPrintersAsync();
                await Navigation.PopAsync();
            }, _logger);
            newPage.Cancelled += ThreadingHelpers.SafeRunAsyncEventHandlerNoArgs(async () =>
            {
                await Navigation.PopAsync();
            }, _logger);
            ContentPage editPrinterPage = new ContentPage
            {
                Title = "Usb Drucker bearbeiten",
                Content = newPage,
            };
            await Navigation.PushAsync(editPrinterPage);
        }
        catch (Exception ex)
        {
            _logger.LogError("Error showing edit printer page", ex);
        }
    }

    /// <summary>
    /// Bluetooth counterpart of the USB edit handler. It needs a BluetoothPrinter context.
    /// </summary>
    private async void OnEditBluetoothPrinterClicked(object sender, EventArgs e)
    {
        try
        {
            if (sender is not BindableObject bindableObject)
            {
                return;
            }

            if (bindableObject.BindingContext is not BluetoothPrinter printer)
            {
                return;
            }

            AddNewBluetoothPrinter newPage = new AddNewBluetoothPrinter(_logger);
            newPage.SetEditMode(printer);
            newPage.PrinterUpdated += ThreadingHelpers.SafeRunAsyncEventHandler(async () =>
            {
                await RefreshPrintersAsync();
                await Navigation.PopAsync();
            }, _logger);
            newPage.Cancelled += ThreadingHelpers.SafeRunAsyncEventHandlerNoArgs(async () =>
            {
                await Navigation.PopAsync();
            }, _logger);
            ContentPage editPrinterPage = new ContentPage
            {
                Title = "Bluetooth Drucker bearbeiten",
                Content = newPage,
            };
            await Navigation.PushAsync(editPrinterPage);
        }
        catch (Exception ex)
        {
            _logger.LogError("Error showing edit printer page", ex);
        }
    }

    /// <summary>
    /// Network counterpart of the USB edit handler. It needs a NetworkPrinter context.
    /// </summary>
    private async void OnEditNetworkPrinterClicked(object sender, EventArgs e)
    {
        try
        {
            if (sender is not BindableObject bindableObject)
            {
                return;
            }

            if (bindableObject.BindingContext is not NetworkPrinter printer)
            {
                return;
            }

            AddNewNetworkPrinter newPage = new AddNewNetworkPrinter(_logger);
            newPage.SetEditMode(printer);
            newPage.PrinterUpdated += ThreadingHelpers.SafeRunAsyncEventHandler(async () =>
            {
                await RefreshPrintersAsync();
                await Navigation.PopAsync();
            }, _logger);
            newPage.Cancelled += ThreadingHelpers.SafeRunAsyncEventHandlerNoArgs(async () =>
            {
                await Navigation.PopAsync();
            }, _logger);
            ContentPage editPrinterPage = new ContentPage
            {
                Title = "Netwerk Drucker bearbeiten",
                Content = newPage,
            };
            await Navigation.PushAsync(editPrinterPage);
        }
        catch (Exception ex)
        {
            _logger.LogError("Error showing edit printer page", ex);
        }
    }

    /// <summary>
    /// Creates a new USB form for each click. PrinterAdded and PrinterUpdated share the same
    /// reload-then-pop body, so either outcome rebuilds every list, shared flags included.
    /// </summary>
    private async void OnAddUsbPrinterClicked(object sender, EventArgs e)
    {
        try
        {
            AddNewUsbPrinter newPage = new AddNewUsbPrinter(_logger);
            newPage.PrinterAdded += ThreadingHelpers.SafeRunAsyncEventHandler(async () =>
            {
                await RefreshPrintersAsync();
                await Navigation.PopAsync();
            }, _logger);
            newPage.PrinterUpdated += ThreadingHelpers.SafeRunAsyncEventHandler(async () =>
            {
                await RefreshPrintersAsync();
                await Navigation.PopAsync();
            }, _logger);
            newPage.Cancelled += ThreadingHelpers.SafeRunAsyncEventHandlerNoArgs(async () =>
            {
                await Navigation.PopAsync();
            }, _logger);
            ContentPage addPrinterPage = new ContentPage
            {
                Title = "USB Drucker hinzufügen",
                Content = newPage,
            };
            await Navigation.PushAsync(addPrinterPage);
        }
        catch (Exception ex)
        {
            _logger.LogError("Error showing add printer page", ex);
        }
    }

    /// <summary>
    /// Bluetooth counterpart of the USB add handler.
    /// </summary>
    private async void OnAddBluetoothPrinterClicked(object sender, EventArgs e)
    {
        try
        {
            AddNewBluetoothPrinter newPage = new AddNewBluetoothPrinter(_logger);
            newPage.PrinterAdded += ThreadingHelpers.SafeRunAsyncEventHandler(async () =>
            {
                await RefreshPrintersAsync();
                await Navigation.PopAsync();
            }, _logger);
            newPage.PrinterUpdated += ThreadingHelpers.SafeRunAsyncEventHandler(async () =>
            {
                await RefreshPrintersAsync();
                await Navigation.PopAsync();
            }, _logger);
            newPage.Cancelled += ThreadingHelpers.SafeRunAsyncEventHandlerNoArgs(async () =>
            {
                await Navigation.PopAsync();
            }, _logger);
            ContentPage addPrinterPage = new ContentPage
            {
                Title = "Bluetooth Drucker hinzufügen",
                Content = newPage,
            };
            await Navigation.PushAsync(addPrinterPage);
        }
        catch (Exception ex)
        {
            _logger.LogError("Error showing add printer page", ex);
        }
    }

    /// <summary>
    /// Network counterpart of the USB add handler.
    /// </summary>
    private async void OnAddNetworkPrinterClicked(object sender, EventArgs e)
    {
        try
        {
            AddNewNetworkPrinter newPage = new AddNewNetworkPrinter(_logger);
            newPage.PrinterAdded += ThreadingHelpers.SafeRunAsyncEventHandler(async () =>
            {
                await RefreshPrintersAsync();
                await Navigation.PopAsync();
            }, _logger);
            newPage.PrinterUpdated += ThreadingHelpers.SafeRunAsyncEventHandler(async () =>
            {
                await RefreshPrintersAsync();
                await Navigation.PopAsync();
            }, _logger);
            newPage.Cancelled += ThreadingHelpers.SafeRunAsyncEventHandlerNoArgs(async () =>
            {
                await Navigation.PopAsync();
            }, _logger);
            ContentPage addPrinterPage = new ContentPage
            {
                Title = "FGL Drucker hinzufügen",
                Content = newPage,
            };
            await Navigation.PushAsync(addPrinterPage);
        }
        catch (Exception ex)
        {
            _logger.LogError("Error showing add printer page", ex);
        }
    }

    /// <summary>
    /// Generates ShowWindowCommand, which the tray icon's left click and its "Show Window" item
    /// use. It shows the application's first window and does nothing when there is no current
    /// application.
    /// </summary>
    [RelayCommand]
    public void ShowWindow()
    {
        Window? window = Application.Current?.Windows[0];
        window?.Show(true);
    }

    /// <summary>
    /// Generates ExitApplicationCommand for the tray's "Exit" item. The call is handed to
    /// App.QuitAll.
    /// </summary>
    [RelayCommand]
    public void ExitApplication()
    {
        App.QuitAll();
    }
}
