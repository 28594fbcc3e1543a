/*
 * Collects a TCP ticket printer's settings, validates them, and either creates a new FglPrinter or
 * updates the one passed to SetEditMode. It then stores the whole printer list as JSON under the
 * "SavedFGLPrinters" preference and raises PrinterAdded or PrinterUpdated. Both save paths read
 * the stored list, change it and write it back using the serializer options from
 * DriverFactoryConverter. The test button opens a TCP connection, sends a status request and
 * checks the reply within five seconds. SetEditMode must run before the first save, otherwise
 * saving creates a new printer with a fresh GUID.
 */
using Microsoft.Maui.Storage;
using BrineRex.BOCA;
using BrineRex.Support;
using System.Text.Json;

namespace BrineRex;

public partial class AddNewFglPrinter : ContentView
{
    private readonly ISqliteLogger _logger;
    /// <summary>
    /// The printer being edited; UpdateExistingPrinter changes this same instance, so whoever
    /// passed it in sees the new values too.
    /// </summary>
    private FglPrinter? _existingPrinter;
    /// <summary>
    /// Set only by SetEditMode and never cleared, so once set, every later save on this instance is
    /// an update.
    /// </summary>
    private bool _isEditMode = false;

    /// <summary>
    /// Both events fire only after the preference has been written, so listeners that reload the
    /// list see the saved data.
    /// </summary>
    public event EventHandler<FglPrinter>? PrinterAdded;
    public event EventHandler<FglPrinter>? PrinterUpdated;
    public event EventHandler? Cancelled;

    public AddNewFglPrinter(ISqliteLogger logger)
    {
        _logger = logger;

        InitializeComponent();

        BindingContext = this;
    }

    /// <summary>
    /// Configure the view for editing an existing printer
    /// </summary>
    /// <param name="printer">The existing printer to edit</param>
    public void SetEditMode(FglPrinter printer)
    {
        _existingPrinter = printer;
        _isEditMode = true;

        // Update UI for edit mode
        TitleLabel.Text = "FGL Drucker bearbeiten";
        SaveButton.Text = "Änderungen speichern";

        // Populate fields with existing data
        PrinterNameEntry.Text = printer.Name;

        // Only a TcpDriverFactory fills IP and port; with any other factory the fields keep their
        // XAML defaults, and saving replaces the factory with a TCP one.
        if (printer.DriverFactory is TcpDriverFactory tcpFactory)
        {
            IpAddressEntry.Text = tcpFactory.IpAddress;
            PortEntry.Text = tcpFactory.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        // Turns the invariant number into the comma-decimal form used by the XAML default, e.g.
        // 203.2f gives "203.2", then "203,2".
        DpiEntry.Text = printer.DpiX.ToString(System.Globalization.CultureInfo.InvariantCulture)
            .Replace(",", "")
            .Replace(".", ",");

        NativeWidthEntry.Text = printer.NativeWidth.ToString(System.Globalization.CultureInfo.InvariantCulture);
        NativeHeightEntry.Text = printer.NativeHeight.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Exceptions in this async void handler are caught and logged, because otherwise they would
    /// escape to the UI thread; a failed validation returns before anything is written.
    /// </summary>
    private async void OnAddPrinterClicked(object? sender, EventArgs e)
    {
        try
        {
            // Validate inputs
            if (!await ValidateInputsAsync())
                return;

            // Both the flag and the stored printer are needed; otherwise this path adds a new
            // printer.
            if (_isEditMode && _existingPrinter != null)
            {
                // UPDATE EXISTING PRINTER
                var updatedPrinter = UpdateExistingPrinter();

                // Update in Preferences
                UpdatePrinterInPreferences(updatedPrinter);

                // Notify parent that printer was updated
                PrinterUpdated?.Invoke(this, updatedPrinter);
            }
            else
            {
                // CREATE NEW PRINTER
                var newPrinter = CreateFglPrinter();

                // Save to preferences
                SavePrinterToPreferences(newPrinter);

                // Notify parent that printer was added
                PrinterAdded?.Invoke(this, newPrinter);
            }
        }
        catch (Exception ex)
        {
            // Only logged; the user gets no alert for a failed save.
            _logger.LogError("Error adding printer", ex);
        }
    }

    private void OnCancelClicked(object? sender, EventArgs e)
    {
        Cancelled?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Checks only IP and port, because the test does not need the name, DPI or size.
    /// </summary>
    private async void OnTestConnectionClicked(object? sender, EventArgs e)
    {
        try
        {
            var ip = IpAddressEntry.Text;
            var portString = PortEntry.Text;

            // Validate connection parameters
            var errors = new List<string>();

            if (string.IsNullOrWhiteSpace(ip))
                errors.Add("IP Adresse ist erforderlich");

            if (string.IsNullOrWhiteSpace(portString) || !int.TryParse(portString, out _))
                errors.Add("Gültiger Port ist erforderlich");

            if (errors.Count > 0)
            {
                await this.DisplayAlertAsync("Validierungsfehler", string.Join("\n", errors), "OK");
                return;
            }

            // The null-forgiving operators rely on the checks above, which have already rejected
            // empty IP and port text.
            await TestConnectionAsync(ip!, int.Parse(portString!, System.Globalization.CultureInfo.InvariantCulture));
        }
        catch (Exception ex)
        {
            _logger.LogError("Error testing connection", ex);
        }
    }

    private async Task TestConnectionAsync(string ip, int port)
    {
        // Disable button and show expanded progress indicator
        TestConnectionButton.IsEnabled = false;
        // Widened so the longer progress text fits; the finally block restores the width and text.
        TestConnectionButton.WidthRequest = 200;
        TestConnectionButton.Text = "Verbindung wird getestet...";

        TcpDriver? driver = null;

        try
        {
            // Create timeout cancellation token (5 seconds)
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));

            // The single token limits connect and read together, so the whole test has five
            // seconds, not five seconds per step.
            driver = new TcpDriver();
            await driver.ConnectAsync(ip, port, timeout.Token);

            // Request the printer status
            driver.Write("<S1>"u8.ToArray());

            var response = await driver.ReadAsync(64, timeout.Token);

            // A reply that arrives but fails ValidBocaStatusResponse produces a different alert
            // than a failed connection.
            if (response.ValidBocaStatusResponse())
                await this.DisplayAlertAsync("Verbindung hergestellt", "Die Verbindung zum Drucker wurde erfolgreich hergestellt", "OK");
            else
                await this.DisplayAlertAsync("Verbindungsfehler", "Der Drucker hat eine ungültige Antwort auf die Statusanfrage gegeben.", "OK");
        }
        catch (Exception)
        {
            // Every exception, including the timeout cancellation, produces this same alert, and
            // the details are not logged.
            await this.DisplayAlertAsync("Verbindungsfehler", "Es konnte keine Verbindung zum Drucker aufgebaut werden.", "OK");
        }
        finally
        {
            // Runs even when connecting failed, so the driver is released and the button is usable
            // again in every case.
            driver?.Dispose();

            // Re-enable button and restore text
            TestConnectionButton.IsEnabled = true;
            TestConnectionButton.WidthRequest = 140;
            TestConnectionButton.Text = "Verbindung Prüfen";
        }
    }

    /// <summary>
    /// Collects all errors so the user sees every problem in one alert; the parsed values are
    /// thrown away and parsed again when the printer is built.
    /// </summary>
    private async Task<bool> ValidateInputsAsync()
    {
        var errors = new List<string>();

        // Validate printer name
        if (string.IsNullOrWhiteSpace(PrinterNameEntry.Text))
            errors.Add("Drucker Name ist erforderlich");

        // Validate IP address
        if (string.IsNullOrWhiteSpace(IpAddressEntry.Text))
            errors.Add("IP Adresse ist erforderlich");

        // Validate port
        if (string.IsNullOrWhiteSpace(PortEntry.Text) || !int.TryParse(PortEntry.Text, out _))
            errors.Add("Gültiger Port ist erforderlich");

        // Validate DPI
        if (string.IsNullOrWhiteSpace(DpiEntry.Text) || !DpiEntry.Text.TrySafeParseFloat(out _))
            errors.Add("Gültiger DPI Wert ist erforderlich");

        // Validate dimensions
        if (string.IsNullOrWhiteSpace(NativeWidthEntry.Text) || !int.TryParse(NativeWidthEntry.Text, out _))
            errors.Add("Gültige Breite ist erforderlich");

        // Zero and negative sizes pass, because only integer parsing is checked.
        if (string.IsNullOrWhiteSpace(NativeHeightEntry.Text) || !int.TryParse(NativeHeightEntry.Text, out _))
            errors.Add("Gültige Höhe ist erforderlich");

        // Show errors or continue
        if (errors.Count > 0)
        {
            await this.DisplayAlertAsync("Validierungsfehler", string.Join("\n", errors), "OK");
            // False makes OnAddPrinterClicked stop before building or saving anything.
            return false;
        }

        return true;
    }

    /// <summary>
    /// Assumes ValidateInputsAsync has passed. The new GUID gives each added printer a distinct
    /// PrinterUid, which UpdatePrinterInPreferences later uses to find it.
    /// </summary>
    private FglPrinter CreateFglPrinter()
    {
        // Get values from form
        var printerName = PrinterNameEntry.Text.Trim();
        var ipAddress = IpAddressEntry.Text.Trim();
        var port = int.Parse(PortEntry.Text.Trim().DefaultIfEmpty("9100"), System.Globalization.CultureInfo.InvariantCulture);
        var dpi = DpiEntry.Text.Trim().DefaultIfEmpty("203,2").SafeParseFloat();

        // Generate name identifier from printer name and address
        var nameIdentifier = GenerateNameIdentifier(printerName, ipAddress, port);

        // Create the printer
        var newPrinter = new FglPrinter
        {
            PrinterUid = Guid.NewGuid().ToString(),

            Name = printerName,
            NameIdentifier = nameIdentifier,
            PrinterModel = null,

            SupportsColor = false,
            Share = false,
            SystemDefault = false,

            DriverFactory = new TcpDriverFactory(ipAddress, port),
            DpiX = dpi,
            DpiY = dpi,

            NativeWidth = int.Parse(NativeWidthEntry.Text.Trim().DefaultIfEmpty("812"), System.Globalization.CultureInfo.InvariantCulture),
            NativeHeight = int.Parse(NativeHeightEntry.Text.Trim().DefaultIfEmpty("1218"), System.Globalization.CultureInfo.InvariantCulture),

            OffsetX = 0,
            OffsetY = 0,
        };

        return newPrinter;
    }

    private static string GenerateNameIdentifier(string printerName, string ip, int port)
    {
        return printerName.ToLowerInvariant().Replace(" ", "_") + "<" + ip + ":" + port.ToString() + ">";
    }

    /// <summary>
    /// Update existing printer object with new values from UI
    /// </summary>
    private FglPrinter UpdateExistingPrinter()
    {
        // Guards against being called without SetEditMode, since the update needs an object to
        // change.
        if (_existingPrinter == null)
            throw new InvalidOperationException("Cannot update printer: no existing printer set");

        var printerName = PrinterNameEntry.Text.Trim();
        var ipAddress = IpAddressEntry.Text.Trim();
        var port = int.Parse(PortEntry.Text.Trim().DefaultIfEmpty("9100"), System.Globalization.CultureInfo.InvariantCulture);
        var dpi = DpiEntry.Text.Trim().DefaultIfEmpty("203,2").SafeParseFloat();

        // Generate updated name identifier
        var nameIdentifier = GenerateNameIdentifier(printerName, ipAddress, port);

        // Update all properties
        _existingPrinter.Name = printerName;
        _existingPrinter.NameIdentifier = nameIdentifier;
        // PrinterUid is left untouched so the stored entry can still be matched; model, color and
        // offsets also keep their old values.
        _existingPrinter.DriverFactory = new TcpDriverFactory(ipAddress, port);
        _existingPrinter.DpiX = dpi;
        _existingPrinter.DpiY = dpi;
        _existingPrinter.NativeWidth = int.Parse(NativeWidthEntry.Text.Trim().DefaultIfEmpty("812"), System.Globalization.CultureInfo.InvariantCulture);
        _existingPrinter.NativeHeight = int.Parse(NativeHeightEntry.Text.Trim().DefaultIfEmpty("1218"), System.Globalization.CultureInfo.InvariantCulture);

        return _existingPrinter;
    }

    /// <summary>
    /// Update printer in Preferences (replace existing printer)
    /// </summary>
    private void UpdatePrinterInPreferences(FglPrinter updatedPrinter)
    {
        // Get current list
        var savedPrintersJson = Preferences.Get("SavedFGLPrinters", "[]");
        // A stored null becomes an empty list; a JSON error propagates to OnAddPrinterClicked,
        // where it is logged and nothing is written.
        var printers = JsonSerializer.Deserialize<List<FglPrinter>>(
            savedPrintersJson,
            BOCA.DriverFactoryConverter.GetSerializerOptions()) ?? [];

        // Find and replace the printer
        var index = printers.FindIndex(p => p.PrinterUid == updatedPrinter.PrinterUid);
        if (index >= 0)
        {
            printers[index] = updatedPrinter;
        }
        else
        {
            // Returns without writing, but the caller still raises PrinterUpdated, because this
            // method ends normally.
            _logger.LogWarning("Could not find printer to update: " + updatedPrinter.PrinterUid);
            return;
        }

        // Save updated list
        var updatedPrintersJson = JsonSerializer.Serialize(
            printers,
            BOCA.DriverFactoryConverter.GetSerializerOptions());
        // Rewrites the whole list, replacing the previous value under the key.
        Preferences.Set("SavedFGLPrinters", updatedPrintersJson);
    }

    private void SavePrinterToPreferences(FglPrinter printer)
    {
        // Get current list
        var savedPrintersJson = Preferences.Get("SavedFGLPrinters", "[]");
        var printers = JsonSerializer.Deserialize<List<FglPrinter>>(
            savedPrintersJson,
            BOCA.DriverFactoryConverter.GetSerializerOptions())
                ?? [];

        // Catches stored text that deserialized to nothing but is not literally "[]", such as
        // "null"; the write below then replaces it with a list holding just the new printer.
        if (printers.Count == 0 && savedPrintersJson != "[]")
            _logger.LogWarning("(SavePrinterToPreferences) Invalid saved printers: " + savedPrintersJson);

        // Add new printer
        printers.Add(printer);

        // Save updated list
        var updatedPrintersJson = JsonSerializer.Serialize(printers, BOCA.DriverFactoryConverter.GetSerializerOptions());
        Preferences.Set("SavedFGLPrinters", updatedPrintersJson);
    }
}
