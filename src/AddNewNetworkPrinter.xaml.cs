/*
 * Collects a network printer's name, address, port and protocol, plus either DPI and pixel size
 * (FGL) or a paper width (ESC/POS), and turns them into a NetworkPrinter. Saving validates the
 * form, then either builds a new printer or overwrites the one given to SetEditMode. It then
 * rewrites the JSON list stored under the "SavedFGLPrinters" preference and raises PrinterAdded or
 * PrinterUpdated. SetEditMode must run before the save click for the update path to be taken. The
 * connection test runs only for FGL: it opens a TCP connection with a 5 second limit, sends a
 * status request and judges the reply.
 */
using BrineRex.BOCA;
using BrineRex.Support;
using System.Globalization;
using System.Text.Json;

namespace BrineRex;

public partial class AddNewNetworkPrinter : ContentView
{
    /// <summary>
    /// Receives the exceptions swallowed by the click handlers, the timing figures of a connection
    /// test, and warnings when the stored printer list cannot be parsed or matched.
    /// </summary>
    private readonly ISqliteLogger _logger;
    
    /// <summary>
    /// Both events fire only after the printer has been written to preferences, so the stored list
    /// already holds it when handlers run.
    /// </summary>
    public event EventHandler<NetworkPrinter> PrinterAdded;
    public event EventHandler<NetworkPrinter> PrinterUpdated;
    public event EventHandler Cancelled;

    /// <summary>
    /// Set only by SetEditMode; UpdateExistingPrinter writes the edited values onto this object and
    /// returns it.
    /// </summary>
    private NetworkPrinter _existingPrinter;
    private bool _isEditMode;
    public AddNewNetworkPrinter(ISqliteLogger logger)
    {
        _logger = logger;
        InitializeComponent();
        // Bindings in the XAML resolve against this view's own members.
        BindingContext = this;
    }
    
    /// <summary>
    /// Nothing in this view sets _isEditMode back to false, so once this is called every save goes
    /// through the update path.
    /// </summary>
    public void SetEditMode(NetworkPrinter printer)
    {
        _existingPrinter = printer;
        _isEditMode = true;

        // Update UI to reflect edit mode
        TitleLabel.Text = "Netzwerk Drucker bearbeiten";
        SaveButton.Text = "Änderungen speichern";

        // Pre-populate the form with existing values
        PrinterNameEntry.Text = printer.Name;

        // Address and port are filled only for a TcpDriverFactory; otherwise the entries keep
        // their text and validation will demand them.
        if (printer.DriverFactory is TcpDriverFactory tcpFactory)
        {
            IpAddressEntry.Text = tcpFactory.IpAddress;
            PortEntry.Text = tcpFactory.Port.ToString(CultureInfo.InvariantCulture);
        }

        // Shows the DPI with a comma decimal, matching the "203,2" default used when parsing; for
        // example DpiX 203.2 formats as "203.2" and is shown as "203,2".
        DpiEntry.Text = printer.DpiX.ToString(CultureInfo.InvariantCulture).Replace(",", "").Replace(".", ",");

        NativeWidthEntry.Text = printer.NativeWidth.ToString(CultureInfo.InvariantCulture);
        NativeHeightEntry.Text = printer.NativeHeight.ToString(CultureInfo.InvariantCulture);
        // Only a stored protocol of "escpos" in any casing selects index 1 (ESCPOS); any other
        // value selects index 0 (FGL).
        ProtocolPicker.SelectedIndex = printer.PrinterProtocol.ToLower(CultureInfo.InvariantCulture) == "escpos" ? 1 : 0;
        // 384 is the 3 inch width used by the ESC/POS mapping below; any other width selects index
        // 0, the 576 pixel entry.
        PaperWidth.SelectedIndex = printer.NativeWidth == 384 ? 1 : 0;
    }


    /// <summary>
    /// Validation shows its own alert on failure, so an early return needs no further message.
    /// Parsing, JSON or event handler exceptions are only logged, and the form stays open without
    /// an alert.
    /// </summary>
    private async void OnAddPrinterClicked(object sender, EventArgs e)
    {
        // Validate inputs
        try
        {
            if (!await ValidateInputsAsync())
                return;

            // The null check keeps UpdateExistingPrinter from throwing if edit mode was flagged
            // without a printer.
            if (_isEditMode && _existingPrinter != null)
            {
                // Edit mode - update existing printer
                var updatedPrinter = UpdateExistingPrinter();
                
                // Update stored printer data
                UpdatePrinterInPreferences(updatedPrinter);

                PrinterUpdated?.Invoke(this, updatedPrinter);
            }
            else
            {
                // Add mode - create new printer
                // Create new network printer
                var printer = CreateNetworkPrinter();
                
                // Store printer data for persistence
                SavePrinterToPreferences(printer);

                PrinterAdded?.Invoke(this, printer);
            }

        }
        catch (Exception ex)
        {
            _logger.LogError("Error adding printer", ex);
        }
    }
    
    private void OnCancelClicked(object sender, EventArgs e)
    {
        Cancelled?.Invoke(this, EventArgs.Empty);
    }
    
    
    /// <summary>
    /// Checks only what the test needs: address, a port that parses as an int, and a protocol.
    /// Picking ESCPOS (index 1) is reported as a validation error instead of being tested.
    /// </summary>
    private async void OnTestConnectionClicked(object sender, EventArgs e)
    {
        // Validate inputs for connection test (only IP, Port, Protocol needed)
        try
        {
            var ip = IpAddressEntry.Text;
            var portText = PortEntry.Text;

            var validationErrors = new List<string>();

            if (string.IsNullOrWhiteSpace(ip))
                validationErrors.Add("IP Adresse ist erforderlich");

            if (string.IsNullOrWhiteSpace(portText) || !int.TryParse(portText, out _))
                validationErrors.Add("Gültiger Port ist erforderlich");

            if (ProtocolPicker.SelectedIndex < 0)
                validationErrors.Add("Drucker Protokol ist erforderlich");
            if (ProtocolPicker.SelectedIndex == 1)
                validationErrors.Add("Verbindungsprüfung ist für dieses Protokol nicht implementiert");


            if (validationErrors.Count > 0)
            {
                await this.DisplayAlertAsync("Validierungsfehler",
                    string.Join("\n", validationErrors), "OK");
                return;
            }

            // Any selected item other than "ESCPOS" maps to "fgl".
            string protocol = (string)ProtocolPicker.SelectedItem == "ESCPOS" ? "escpos" : "fgl";

            var port = int.Parse(portText, CultureInfo.InvariantCulture);

            await TestConnectionAsync(ip, port, protocol);
        }
        catch (Exception ex)
        {
            // Log the exception
            _logger.LogError("Error testing connection", ex);
        }
    }

    /// <summary>
    /// Returns silently for anything but "fgl". The button is disabled and widened while the test
    /// runs, and the finally block restores it whatever the outcome.
    /// </summary>
    private async Task TestConnectionAsync(string ip, int port, string protocol)
    {
        // Only measure for FGL printers
        if (protocol != "fgl")
        {
            return;
        }

        TestConnectionButton.IsEnabled = false;
        TestConnectionButton.WidthRequest = 200;
        TestConnectionButton.Text = "Verbindung wird getestet...";

        MeasureTcpDriver? driver = null;

        try
        {
            // One token bounds both the connect and the read to 5 seconds together; a timeout
            // surfaces as an exception and gets the generic failure alert.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));

            // Create connection
            driver = new MeasureTcpDriver();
            await driver.ConnectAsync(ip, port, cts.Token);

            // Send S1 command
            driver.Write("<S1>"u8.ToArray());

            // Read response with 64 byte buffer
            var responseBuffer = await driver.ReadAsync(64, cts.Token);
            // Timing figures go only to the log, not to the user.
            _logger.LogInfo("Connection Test Average: " + driver.GetAverageConnectionMilliseconds());
            _logger.LogInfo("Connection Test Connect: " + driver.GetAverageConnectMilliseconds());
            _logger.LogInfo("Connection Test Write: " + driver.GetAverageWriteMilliseconds());
            _logger.LogInfo("Connection Test Read: " + driver.GetAverageReadMilliseconds());
            
            // Success rests only on ValidBocaStatusResponse over the bytes returned; a printer
            // that connects but answers otherwise gets the invalid-response alert.
            if (responseBuffer.ValidBocaStatusResponse())
            {
                await this.DisplayAlertAsync("Verbindung hergestellt",
                    "Die Verbindung zum Drucker wurde erfolgreich hergestellt", "OK");
            }
            else
            {
                await this.DisplayAlertAsync("Verbindungsfehler", "Der Drucker hat eine ungültige Antwort auf die Statusanfrage gegeben.", "OK");
            }
        }
        catch (Exception)
        {
            // Any exception lands here, including cancellation from the timeout, connect errors
            // and read errors.
            await this.DisplayAlertAsync("Verbindungsfehler",
                "Es konnte keine Verbindung zum Drucker aufgebaut werden.", "OK");
        }
        finally
        {
            // Disposes the driver whether or not the connect succeeded; it stays null only if the
            // constructor threw.
            driver?.Dispose();
            TestConnectionButton.IsEnabled = true;
            TestConnectionButton.WidthRequest = 140;
            TestConnectionButton.Text = "Verbindung Prüfen";
        }
    }
    


    /// <summary>
    /// Gathers every problem into one list so the user sees all of them in a single alert. DPI,
    /// width and height are checked only for FGL (index 0), since ESC/POS values are computed on
    /// save.
    /// </summary>
    private async Task<bool> ValidateInputsAsync()
    {
        var validationErrors = new List<string>();

        // Required fields
        if (ProtocolPicker.SelectedIndex < 0)
            validationErrors.Add("Drucker Protokol ist erforderlich");

        if (string.IsNullOrWhiteSpace(PrinterNameEntry.Text))
            validationErrors.Add("Drucker Name ist erforderlich");

        if (string.IsNullOrWhiteSpace(IpAddressEntry.Text))
            validationErrors.Add("IP Adresse ist erforderlich");
        
        if (string.IsNullOrWhiteSpace(PortEntry.Text) || !int.TryParse(PortEntry.Text, out _))
            validationErrors.Add("Gültiger Port ist erforderlich");
        
        
        // Necessary for specific protocols
        if (ProtocolPicker.SelectedIndex == 0)
        {
            if (string.IsNullOrWhiteSpace(DpiEntry.Text) || !DpiEntry.Text.TrySafeParseFloat(out _))
                validationErrors.Add("Gültiger DPI Wert ist erforderlich");

            if (string.IsNullOrWhiteSpace(NativeWidthEntry.Text) || !int.TryParse(NativeWidthEntry.Text, out _))
                validationErrors.Add("Gültige Breite ist erforderlich");

            if (string.IsNullOrWhiteSpace(NativeHeightEntry.Text) || !int.TryParse(NativeHeightEntry.Text, out _))
                validationErrors.Add("Gültige Höhe ist erforderlich");
        }

        
        // Show validation errors
        if (validationErrors.Count > 0)
        {
            await this.DisplayAlertAsync("Validierungsfehler",
                string.Join("\n", validationErrors), "OK");
            return false;
        }

        return true;
    }


    /// <summary>
    /// Builds a printer with a fresh Guid as PrinterUid from trimmed form text. Empty fields fall
    /// back to port 9100, DPI "203,2", width 812 and height 1218. Example: ESC/POS with paper index
    /// 1 gives DPI 150, width 384 and height 0, whatever those entries hold.
    /// </summary>
    private NetworkPrinter CreateNetworkPrinter()
    {
        var name = PrinterNameEntry.Text.Trim();
        var ip = IpAddressEntry.Text.Trim();
        var port = int.Parse(PortEntry.Text.Trim().DefaultIfEmpty("9100"), CultureInfo.InvariantCulture);
        DpiEntry.Text.Trim().DefaultIfEmpty("203,2").TrySafeParseFloat(out var dpi);
        
        // Generate NameIdentifier in format: printername<ip:port>
        var nameIdentifier = GenerateNameIdentifier(name, ip, port);

        // Determine protocol from selection
        string protocol = (string)ProtocolPicker.SelectedItem == "ESCPOS" ? "escpos" : "fgl";

        int.TryParse(NativeWidthEntry.Text.Trim().DefaultIfEmpty("812"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var nativeWidth);
        int.TryParse(NativeHeightEntry.Text.Trim().DefaultIfEmpty("1218"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var nativeHeight);

        // Handle ESC/POS specific calculations
        if (protocol == "escpos")
        {
            // ESC/POS ignores the DPI entry and always uses 150 for both axes.
            dpi = 150; 
            
            // Paper width to pixels mapping
            nativeWidth = PaperWidth.SelectedIndex == 1 ? 384 : 576; // 3" = 384px, 4" = 576px
            nativeHeight = 0; // ESC/POS printer is endless height
        }
        
        
        // Fields not on the form get fixed values: no model, no color, not shared, not the system
        // default, zero offsets.
        var printer = new NetworkPrinter
        {
            //Standard Props
            PrinterUid = Guid.NewGuid().ToString(),
            Name = name,
            NameIdentifier = nameIdentifier,
            PrinterModel = null,
            SupportsColor = false,
            Share = false,
            SystemDefault = false,

            //Driver Props
            DriverFactory = new TcpDriverFactory(ip, port),

            DpiX = dpi,
            DpiY = dpi,
            NativeWidth = nativeWidth,
            NativeHeight = nativeHeight,
            OffsetX = 0,
            OffsetY = 0,
            PrinterProtocol = protocol,
        };

        return printer;
    }

    /// <summary>
    /// Example: name "Front Desk", IP text ip and port 9100 give "front_desk&lt;ip:9100&gt;". Only
    /// spaces are replaced; other characters pass through unchanged.
    /// </summary>
    private static string GenerateNameIdentifier(string printerName, string ip, int port)
    {
        // Format: printername<ip:port>
        return $"{printerName.ToLowerInvariant().Replace(" ", "_")}<{ip}:{port}>";
    }

    /// <summary>
    /// Updates the existing printer with new values from UI inputs.
    /// Preserves PrinterUid and other properties not directly edited in the UI.
    /// </summary>
    /// <returns>The updated printer instance</returns>
    private NetworkPrinter UpdateExistingPrinter()
    {
        // Guards direct calls; the click handler already checks for null before coming here.
        if (_existingPrinter == null)
            throw new InvalidOperationException("Cannot update printer: no existing printer set");

        var name = PrinterNameEntry.Text.Trim();
        var ip = IpAddressEntry.Text.Trim();
        var port = int.Parse(PortEntry.Text.Trim().DefaultIfEmpty("9100"), CultureInfo.InvariantCulture);
        DpiEntry.Text.Trim().DefaultIfEmpty("203,2").TrySafeParseFloat(out var dpi);
        
        // Generate NameIdentifier in format: printername<ip:port>
        var nameIdentifier = GenerateNameIdentifier(name, ip, port);

        // Determine protocol from selection
        string protocol = (string)ProtocolPicker.SelectedItem == "ESCPOS" ? "escpos" : "fgl";

        int.TryParse(NativeWidthEntry.Text.Trim().DefaultIfEmpty("812"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var nativeWidth);
        int.TryParse(NativeHeightEntry.Text.Trim().DefaultIfEmpty("1218"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var nativeHeight);

        // Handle ESC/POS specific calculations
        if (protocol == "escpos")
        {
            dpi = 150; 
            
            // Paper width to pixels mapping
            nativeWidth = PaperWidth.SelectedIndex == 1 ? 384 : 576; // 3" = 384px, 4" = 576px
            nativeHeight = 0; // ESC/POS printer is endless height
        }

        // Update the existing printer with new values (preserve PrinterUid and other non-edited properties)
        _existingPrinter.Name = name;
        _existingPrinter.NameIdentifier = nameIdentifier;
        // A new TCP factory replaces the previous one even if the stored printer had another
        // factory type.
        _existingPrinter.DriverFactory = new TcpDriverFactory(ip, port);
        _existingPrinter.DpiX = dpi;
        _existingPrinter.DpiY = dpi;
        _existingPrinter.NativeWidth = nativeWidth;
        _existingPrinter.NativeHeight = nativeHeight;
        _existingPrinter.PrinterProtocol = protocol;

        // Returns the same instance that was edited, so the preferences update and PrinterUpdated
        // both carry it.
        return _existingPrinter;
    }

    private void UpdatePrinterInPreferences(NetworkPrinter updatedPrinter)
    {
        // A missing key yields "[]"; malformed JSON throws and is caught by the click handler.
        var savedPrintersJson = Preferences.Get("SavedFGLPrinters", "[]");
        // The ?? [] covers stored JSON of "null", which deserializes to null.
        var savedPrinters = JsonSerializer.Deserialize<List<NetworkPrinter>>(savedPrintersJson,
            DriverFactoryConverter.GetSerializerOptions()) ?? [];

        // Find and replace the existing printer
        var index = savedPrinters.FindIndex(p => p.PrinterUid == updatedPrinter.PrinterUid);
        // Matching is by PrinterUid only. If no entry matches, nothing is written, yet the caller
        // still raises PrinterUpdated.
        if (index >= 0)
        {
            savedPrinters[index] = updatedPrinter;

            // Save back to preferences
            var json = JsonSerializer.Serialize(savedPrinters,
                DriverFactoryConverter.GetSerializerOptions());
            Preferences.Set("SavedFGLPrinters", json);
        }
        else
        {
            // Log warning if we couldn't find the printer to update
            _logger.LogWarning("Could not find printer to update: " + updatedPrinter.PrinterUid);
        }
    }

    /// <summary>
    /// Appends without checking for duplicates, so saving the same name, address and port twice
    /// stores two entries with different PrinterUids.
    /// </summary>
    private void SavePrinterToPreferences(NetworkPrinter printer)
    {
        var savedPrintersJson = Preferences.Get("SavedFGLPrinters", "[]");

        var savedPrinters = JsonSerializer.Deserialize<List<NetworkPrinter>>(savedPrintersJson,
            DriverFactoryConverter.GetSerializerOptions()) ?? [];

        // Flags stored text that parsed to an empty list but isn't exactly "[]", such as "null" or
        // "[ ]"; the list is then written back holding only the new printer.
        if (savedPrinters.Count == 0 && savedPrintersJson != "[]")
            _logger.LogWarning("(SavePrinterToPreferences) Invalid saved printers: " + savedPrintersJson);

        savedPrinters.Add(printer);

        var json = JsonSerializer.Serialize(savedPrinters,
            DriverFactoryConverter.GetSerializerOptions());
        Preferences.Set("SavedFGLPrinters", json);
    }

    // Protocol Selection Change - Show/Hide ESC/POS Width selection
    private void ProtocolPickerOnSelectedIndexChanged(object sender, EventArgs e)
    {
        // Switches the visible inputs to match the chosen protocol, so ESC/POS shows only the
        // paper width and FGL shows DPI and pixel size.
        string protocol = (string)ProtocolPicker.SelectedItem == "ESCPOS" ? "escpos" : "fgl";
        
        if (protocol == "escpos")
        {
            // Show paper width picker, hide DPI and resolution fields
            WidthContainer.IsVisible = true;
            DpiContainer.IsVisible = false;
            PixelSizeContainer.IsVisible = false;
        }
        else
        {
            // Hide paper width picker, show DPI and resolution fields
            WidthContainer.IsVisible = false;
            DpiContainer.IsVisible = true;
            PixelSizeContainer.IsVisible = true;
        }
    }
}
