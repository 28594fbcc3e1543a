/*
 * Backs a dialog view whose device picker is filled once, at construction, with the USB devices
 * attached at that moment. Saving runs validation, then derives protocol, DPI and pixel size from
 * the visible fields. A new printer is the chosen picker item itself, while edit mode writes into
 * the printer handed to SetEditMode. Either way the whole list under the "SavedUsbPrinters"
 * preference is read, changed and written back as JSON before PrinterAdded or PrinterUpdated is
 * raised. SetEditMode must be called after construction, since it matches the saved device against
 * the picker items that the constructor loads.
 */
namespace BrineRex;

using System.Text.Json;
using Support;
using uniffi.printcore;

[XamlCompilation (XamlCompilationOptions.Compile)]
public partial class AddNewUsbPrinter : ContentView {
    readonly ISqliteLogger _logger;

    #region Properties
    /// <summary>
    /// Raised with the stored printer only after it was appended to the saved list; it is not
    /// raised when validation fails, when no device is picked, or when an exception is caught and
    /// logged.
    /// </summary>
    public event EventHandler<UsbPrinter> ? PrinterAdded;
    /// <summary>
    /// Raised after UpdatePrinterInPreferences returns, including the case where that method found
    /// no matching PrinterUid and saved nothing.
    /// </summary>
    public event EventHandler<UsbPrinter> ? PrinterUpdated;
    public event EventHandler? Cancelled;

    // Fields for edit mode
    UsbPrinter? _existingPrinter = null;
    /// <summary>
    /// Set only by SetEditMode and never cleared, so once switched an instance stays in edit mode
    /// for every later save.
    /// </summary>
    bool _isEditMode = false;
    #endregion

    #region Constructor

    /// <summary>
    /// A constructor that takes an ISqliteLogger instance
    /// </summary>
    public AddNewUsbPrinter (BrineRex.Support.ISqliteLogger logger) {
        _logger = logger;
        InitializeComponent ();
        this.BindingContext = this;

        // The device list is read once, so devices plugged in while the dialog is open do not
        // appear until a new instance is built.
        var usbPrinters = uniffi.printcore.PrintcoreMethods.ListUsbDevices ()
            .Select (UsbPrinter.FromUsbDeviceInfo);

        // Materialised as a List, which SetEditMode relies on when it casts ItemsSource to
        // IList<UsbPrinter>.
        UsbPicker.ItemsSource = usbPrinters.ToList ();
    }
    #endregion

    /// <summary>
    /// Preloads the form from a saved printer. The device is matched by NameIdentifier; if that
    /// device is not currently attached, the picker stays empty and UpdateExistingPrinter throws on
    /// save until a device is chosen.
    /// </summary>
    public void SetEditMode (UsbPrinter printer) {
        _existingPrinter = printer;
        _isEditMode = true;

        // Update UI for edit mode
        TitleLabel.Text = "USB Drucker bearbeiten";
        SaveButton.Text = "Änderungen speichern";

        // Populate USB selection
        var selectedPrinter = (UsbPicker.ItemsSource as IList<UsbPrinter>)?.FirstOrDefault (x => x.NameIdentifier == printer.NameIdentifier);
        if (selectedPrinter is not null) {
            UsbPicker.SelectedItem = selectedPrinter;
        }

        // Populate other fields
        PrinterNameEntry.Text = printer.Name;
        // Writes the DPI with a comma as decimal mark, the same form as the "203,2" fallback used
        // when saving; for example, a DpiX of 203.2 becomes "203,2".
        DpiEntry.Text = printer.DpiX.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                    .Replace(",", "")
                                    .Replace(".", ",");
        NativeWidthEntry.Text = printer.NativeWidth.ToString(System.Globalization.CultureInfo.InvariantCulture);
        NativeHeightEntry.Text = printer.NativeHeight.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Setting the index raises ProtocolPickerOnSelectedIndexChanged, so the fields for the
        // stored protocol become visible. Any stored value other than "escpos", in any letter
        // case, selects FGL.
        ProtocolPicker.SelectedIndex = printer.PrinterProtocol.ToLower(System.Globalization.CultureInfo.InvariantCulture) == "escpos" ? 1 : 0;
        // Index 1 is the second paper width entry, which the save methods turn into a width of
        // 384. Every other stored width preselects index 0, which they turn into 576.
        PaperWidth.SelectedIndex = printer.NativeWidth == 384 ? 1 : 0;
    }

    /// <summary>
    /// This handler is async void because it handles a button click. Every exception is caught and
    /// logged here, so a failed save shows nothing to the user and raises no event.
    /// </summary>
    async void OnAddPrinterClicked (object sender, EventArgs e) {
        try {
            // Validate inputs
            if (!await ValidateInputsAsync ()) {
                return;
            }

            UsbPrinter? printer;

            // Both conditions are set by SetEditMode; without them the click creates a new entry.
            if (_isEditMode && _existingPrinter is not null) {
                // Update existing printer
                printer = UpdateExistingPrinter ();
                // Update in preferences
                UpdatePrinterInPreferences (printer);
                // Raise the PrinterUpdated event
                PrinterUpdated?.Invoke (this, printer);
            } else {
                // Create new printer
                printer = CreateUsbPrinter ();
                // Null means no device was picked. Validation does not check the USB picker, so
                // the click then ends silently without saving.
                if (printer is null) return;
                // Save to preferences
                SavePrinterToPreferences (printer);
                // Raise the PrinterAdded event
                PrinterAdded?.Invoke (this, printer);
            }
        } catch (Exception ex) {
            _logger.LogError ("Error adding printer", ex);
        }
    }

    void OnCancelClicked (object sender, EventArgs e) {
        // Raise the cancelled event
        Cancelled?.Invoke (this, EventArgs.Empty);
    }

    /// <summary>
    /// Collects every problem before showing one alert with the messages joined by line breaks, so
    /// the user sees all missing fields at once.
    /// </summary>
    async Task<bool> ValidateInputsAsync () {
        // DPI, width and height are checked only for index 0 (FGL). With ESC/POS those fields are
        // hidden and replaced when saving, and with no protocol selected they are not checked at
        // all.
        var errors = new List<string> ();

        // Validate printer protocol is selected
        if (ProtocolPicker.SelectedIndex < 0) {
            errors.Add ("Drucker Protokol ist erforderlich");
        }

        // Validate printer name
        if (string.IsNullOrWhiteSpace (PrinterNameEntry.Text)) {
            errors.Add ("Drucker Name ist erforderlich");
        }

        // Validate resolution and size for the FGL protocol
        if (ProtocolPicker.SelectedIndex == 0) // FGL protocol selected
        {
            // Validate DPI
            if (string.IsNullOrWhiteSpace (DpiEntry.Text) || !DpiEntry.Text.TrySafeParseFloat (out _)) {
                errors.Add ("Gültiger DPI Wert ist erforderlich");
            }

            // Validate width
            if (string.IsNullOrWhiteSpace (NativeWidthEntry.Text) || !int.TryParse (NativeWidthEntry.Text, out _)) {
                errors.Add ("Gültige Breite ist erforderlich");
            }

            // Validate height
            if (string.IsNullOrWhiteSpace (NativeHeightEntry.Text) || !int.TryParse (NativeHeightEntry.Text, out _)) {
                errors.Add ("Gültige Höhe ist erforderlich");
            }
        }

        if (errors.Count > 0) {
            await this.DisplayAlertAsync (
                "Validierungsfehler",
                string.Join ("\n", errors),
                "OK"
            );
            return false;
        }

        return true;
    }

    /// <summary>
    /// Fills in and returns the picker's own UsbPrinter instance, so the object saved and sent with
    /// PrinterAdded is the same one the picker lists.
    /// </summary>
    UsbPrinter? CreateUsbPrinter () {
        var usb = UsbPicker.SelectedItem as UsbPrinter;
        if (usb is null) return null;

        // name
        var name = PrinterNameEntry.Text.Trim ();

        // dpi
        DpiEntry.Text.Trim ().DefaultIfEmpty ("203,2").TrySafeParseFloat (out var dpi);

        // protocol
        var protocol = (string) ProtocolPicker.SelectedItem == "ESCPOS" ? "escpos" : "fgl";

        // width
        int.TryParse (NativeWidthEntry.Text.Trim ().DefaultIfEmpty ("812"), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var width);
        int.TryParse (NativeHeightEntry.Text.Trim ().DefaultIfEmpty ("1218"), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var height);
        // For ESC/POS the typed DPI and sizes are discarded: DPI becomes 150, height becomes 0,
        // and width becomes 384 for the second paper width entry or 576 otherwise. For example,
        // choosing "58 mm" stores 150, 384 and 0.
        if (protocol == "escpos") {
            dpi = 150;
            width = PaperWidth.SelectedIndex == 1 ? 384 : 576;
            height = 0;
        }

        // Set new printer details
        usb.PrinterProtocol = protocol;
        // Both axes get the same value because the form has a single DPI field.
        usb.DpiX = dpi;
        usb.DpiY = dpi;
        usb.NativeWidth = width;
        usb.NativeHeight = height;
        usb.Name = name;

        return usb;
    }

    /// <summary>
    /// Repeats CreateUsbPrinter's derivation but writes into the printer given to SetEditMode. It
    /// throws when no device is selected, and the caller catches and logs that.
    /// </summary>
    UsbPrinter UpdateExistingPrinter () {
        if (_existingPrinter is null) {
            throw new InvalidOperationException ("Cannot update printer: no existing printer set");
        }

        // Get selected device from the picker
        var usb = UsbPicker.SelectedItem as UsbPrinter;
        if (usb is null) {
            throw new InvalidOperationException ("Cannot update printer: no printer selected");
        }

        // name
        var name = PrinterNameEntry.Text.Trim ();

        // dpi
        DpiEntry.Text.Trim ().DefaultIfEmpty ("203,2").TrySafeParseFloat (out var dpi);

        // protocol
        var protocol = (string) ProtocolPicker.SelectedItem == "ESCPOS" ? "escpos" : "fgl";

        // width
        int.TryParse (NativeWidthEntry.Text.Trim ().DefaultIfEmpty ("812"), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var width);
        int.TryParse (NativeHeightEntry.Text.Trim ().DefaultIfEmpty ("1218"), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var height);
        if (protocol == "escpos") {
            dpi = 150;
            width = PaperWidth.SelectedIndex == 1 ? 384 : 576;
            height = 0;
        }

        // Set new printer details
        _existingPrinter.PrinterProtocol = protocol;
        _existingPrinter.DpiX = dpi;
        _existingPrinter.DpiY = dpi;
        _existingPrinter.NativeWidth = width;
        _existingPrinter.NativeHeight = height;
        _existingPrinter.Name = name;

        // Update USB device information if a new one was selected
        _existingPrinter.NameIdentifier = usb.NameIdentifier;
        _existingPrinter.PrinterModel = usb.PrinterModel;
        _existingPrinter.Manufacturer = usb.Manufacturer;
        _existingPrinter.VendorId = usb.VendorId;
        _existingPrinter.ProductId = usb.ProductId;
        _existingPrinter.Class = usb.Class;
        _existingPrinter.Subclass = usb.Subclass;
        _existingPrinter.Protocol = usb.Protocol;
        _existingPrinter.Version = usb.Version;
        _existingPrinter.SerialNumber = usb.SerialNumber;

        return _existingPrinter;
    }

    void EnrichUsbPrinter (UsbPrinter? printer) {
    }

    void UpdatePrinterInPreferences (UsbPrinter updatedPrinter) {
        EnrichUsbPrinter (updatedPrinter);

        // A missing preference reads as "[]" and a JSON null becomes an empty list. Malformed JSON
        // makes Deserialize throw, and the caller's catch handles it.
        var existingPrinters = JsonSerializer.Deserialize<List<UsbPrinter>> (
            Preferences.Get ("SavedUsbPrinters", "[]"),
            BOCA.DriverFactoryConverter.GetSerializerOptions ()
        ) ?? [];

        var index = existingPrinters.FindIndex (p => p.PrinterUid == updatedPrinter.PrinterUid);
        // Nothing is written when the UID is absent, yet the caller still raises PrinterUpdated.
        if (index < 0) {
            _logger.LogWarning ("Could not find printer to update: " + updatedPrinter.PrinterUid);
            return;
        }

        // The edited instance replaces the stored entry wholesale, and the full list is serialised
        // again with the same options used for reading.
        existingPrinters[index] = updatedPrinter;
        var updatedJson = JsonSerializer.Serialize (existingPrinters, BOCA.DriverFactoryConverter.GetSerializerOptions ());
        Preferences.Set ("SavedUsbPrinters", updatedJson);
    }

    /// <summary>
    /// Appends the printer with no check against the entries already stored, so adding the same
    /// device twice keeps both entries.
    /// </summary>
    void SavePrinterToPreferences (UsbPrinter printer) {
        EnrichUsbPrinter (printer);

        // Get existing printers or create new list
        var existingJson = Preferences.Get ("SavedUsbPrinters", "[]");
        var existingPrinters = JsonSerializer.Deserialize<List<UsbPrinter>> (
            existingJson,
            BOCA.DriverFactoryConverter.GetSerializerOptions ()
        ) ?? [];

        // An empty result from stored text other than exactly "[]", for example "null" or "[ ]",
        // is logged. The list is then overwritten with only the new printer.
        if (existingPrinters.Count == 0 && existingJson != "[]") {
            _logger.LogWarning ("(SavePrinterToPreferences) Invalid saved printers: " + existingJson);
        }

        // Add new printer
        existingPrinters.Add (printer);

        // Save back to preferences
        var printerJson = JsonSerializer.Serialize (existingPrinters, BOCA.DriverFactoryConverter.GetSerializerOptions ());
        Preferences.Set ("SavedUsbPrinters", printerJson);
    }

    /// <summary>
    /// A null selection casts to a null string, so having no protocol selected shows the FGL
    /// fields. ESC/POS shows only the paper width picker, since its DPI and sizes are fixed when
    /// saving.
    /// </summary>
    void ProtocolPickerOnSelectedIndexChanged (object sender, EventArgs e) {
        // Show the fields that belong to the selected protocol
        var protocol = (string) ProtocolPicker.SelectedItem == "ESCPOS" ? "escpos" : "fgl";
        if (protocol == "escpos") {
            WidthContainer.IsVisible = true;
            DpiContainer.IsVisible = false;
            PixelSizeContainer.IsVisible = false;
            return;
        }

        // for FGL protocol
        WidthContainer.IsVisible = false;
        DpiContainer.IsVisible = true;
        PixelSizeContainer.IsVisible = true;
    }

    void UsbPickerOnSelectedIndexChanged (object sender, EventArgs e) {
        // nothing is necessary
    }
}
