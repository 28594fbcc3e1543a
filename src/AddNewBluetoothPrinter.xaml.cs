/*
 * Shows a form that scans for Bluetooth LE devices through the Plugin.BLE adapter, lists them in a
 * picker, and turns the chosen device plus the entered protocol, DPI and pixel size into a
 * BluetoothPrinter stored in a JSON list under the "SavedBlePrinters" preference. Loading the view
 * fills the list from bonded, connected and discovered devices and starts a one-minute scan whose
 * advertisements extend the list; unloading stops the scan. A host may call SetEditMode to prefill
 * the form from a stored printer, and saving then replaces that entry by PrinterUid instead of
 * appending. Saving also starts bonding without waiting for it and raises PrinterAdded,
 * PrinterUpdated or Cancelled.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using BrineRex.BOCA;
using BrineRex.Support;
using Microsoft.Extensions.Logging;

namespace BrineRex
{
    public partial class AddNewBluetoothPrinter : ContentView, IDisposable
    {
        private readonly ISqliteLogger _logger;
        /// <summary>
        /// Every device seen so far, one entry per NameIdentifier; it only grows while the view
        /// lives.
        /// </summary>
        public ObservableCollection<BluetoothPrinter> Printers { get; } = new();
        /// <summary>
        /// The subset bound to BluetoothPicker, rebuilt by RefreshFilteredPrinters from Printers
        /// and the hide-unnamed setting.
        /// </summary>
        public ObservableCollection<BluetoothPrinter> FilteredPrinters { get; } = new();
        private readonly Plugin.BLE.Abstractions.Contracts.IAdapter _bleAdapter;
        /// <summary>
        /// Owned by the scan that is running now; StartScanningAsync disposes it and sets it to
        /// null only if no newer scan has replaced it.
        /// </summary>
        private CancellationTokenSource? _scanCancellationTokenSource;
        /// <summary>
        /// Set by SetEditMode; UpdateBluetoothDeviceList uses its address to select the device when
        /// it is found, and UpdateExistingPrinter writes the form values into it.
        /// </summary>
        private BluetoothPrinter? _existingPrinter;
        private bool _isEditMode;
        /// <summary>
        /// Tracks this view's own scan, separate from the adapter's IsScanning, so the search
        /// button can switch between start and stop.
        /// </summary>
        private bool _isScanning;
        private bool _hideUnnamedDevices = true;
        private bool _disposed;

        public event EventHandler<BluetoothPrinter>? PrinterAdded;
        public event EventHandler<BluetoothPrinter>? PrinterUpdated;
        public event EventHandler? Cancelled;

        public AddNewBluetoothPrinter(ISqliteLogger logger)
        {
            // Uses the shared plugin adapter, so the scan mode set here applies to that shared
            // instance.
            _bleAdapter = CrossBluetoothLE.Current.Adapter;
            _bleAdapter.ScanMode = ScanMode.Balanced;

            _logger = logger;
            InitializeComponent();

            // The XAML picker binds to FilteredPrinters on this object.
            BindingContext = this;

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private static async Task<bool> EnsureBluetoothPermissionsAsync()
        {
			return true;
        }

        private async void OnLoaded(object? sender, EventArgs e)
        {
            try
            {


				// When the check fails, an alert is shown and no list is built or scan started.
				if (!(await EnsureBluetoothPermissionsAsync()))
				{
					await this.DisplayAlertAsync("Bluetooth-Berechtigung erforderlich", "Die Bluetooth-Berechtigung wurde nicht erteilt. Ohne diese Berechtigung können keine Bluetooth-Drucker gesucht werden.", "OK");
					return;
				}

				// Lists the devices the adapter already knows before the scan adds new ones.
				UpdateBluetoothDeviceList();
				// Not awaited, so the scan runs for up to a minute in the background while
				// OnLoaded returns.
				_ = StartScanningAsync();
			}
			catch (Exception ex)
            {
                _logger.LogError("Error checking Bluetooth permissions or starting scan", ex);
            }
        }

        private void OnUnloaded(object? sender, EventArgs e)
        {
            // Not awaited; any error while stopping is logged inside StopScanningAsync.
            _ = StopScanningAsync();
        }

        private void UpdateBluetoothDeviceList()
        {
            // Builds one BluetoothPrinter per discovered, connected and bonded device; bonded
            // devices come first in the combined list.
            var discoveredDevices = _bleAdapter.DiscoveredDevices.Select(BluetoothPrinter.FromBluetoothDeviceInfo);
            var connectedDevices = _bleAdapter.ConnectedDevices.Select(BluetoothPrinter.FromBluetoothDeviceInfo);
            var bondedDevices = _bleAdapter.BondedDevices != null
                ? _bleAdapter.BondedDevices.Select(BluetoothPrinter.FromBluetoothDeviceInfo)
                : [];

            var availableDevices = bondedDevices.Concat(connectedDevices).Concat(discoveredDevices).ToList();

            // This query is lazy and is first run inside the main-thread loop below, so each
            // Printers.All check sees entries added earlier in the same loop; a device listed both
            // as bonded and as discovered is therefore added only once.
            var newPrinters = availableDevices
                .Where(x => Printers.All(y => y.NameIdentifier != x.NameIdentifier));

            //This is beeing run by the Bluetooth thread, so we need to invoke it on the main thread
            MainThread.BeginInvokeOnMainThread(() =>
            {
                foreach (var newPrinter in newPrinters)
                {
                    Printers.Add(newPrinter);
                    // Update selection to match the printer we're editing
                    if (_existingPrinter?.BluetoothAddress == newPrinter.BluetoothAddress)
                    {
                        // Lists the new entry in the picker's FilteredPrinters and selects it when
                        // it has the edited printer's BluetoothAddress; the refresh keeps it.
                        FilteredPrinters.Add(newPrinter);
                        BluetoothPicker.SelectedItem = newPrinter;
                    }
                }

                RefreshFilteredPrinters();
            });
        }

        private void OnHideUnnamedDevicesChanged(object? sender, CheckedChangedEventArgs e)
        {
            _hideUnnamedDevices = e.Value;
            RefreshFilteredPrinters();
        }

        /// <summary>
        /// Rebuilds FilteredPrinters from Printers, hiding devices without a name when the checkbox
        /// asks for it, but always keeping the current selection so hiding cannot drop it.
        /// </summary>
        private void RefreshFilteredPrinters()
        {
            // Preserve the currently selected printer
            var selectedPrinter = BluetoothPicker.SelectedItem as BluetoothPrinter;

            var newFilteredList = _hideUnnamedDevices
                ? Printers.Where(printer => printer.HasName || printer == selectedPrinter).ToList()
                : Printers.ToList();

            // Only update if the number of entries changed to prevent unnecessary picker reset
            if (newFilteredList.Count == FilteredPrinters.Count)
            {
                return;
            }

            FilteredPrinters.Clear();
            foreach (var printer in newFilteredList)
            {
                FilteredPrinters.Add(printer);
            }
            // Clearing the bound collection resets the picker, so the selection is set again.
            BluetoothPicker.SelectedItem = selectedPrinter;
        }

        /// <summary>
        /// Raised by the adapter for each advertisement during a scan, and it rescans all adapter
        /// lists rather than adding only the advertised device.
        /// </summary>
        private void BleAdapterOnDeviceAdvertised(object? sender, DeviceEventArgs e)
        {
            UpdateBluetoothDeviceList();
        }

        private async Task StartScanningAsync()
        {
            // Returns at once when this view or another user of the shared adapter is already
            // scanning.
            if (_isScanning || _bleAdapter.IsScanning) return;

            _scanCancellationTokenSource?.Dispose();
            // The token cancels after one minute, which limits each scan to that length even if
            // nobody presses stop.
            _scanCancellationTokenSource = new CancellationTokenSource(TimeSpan.FromMinutes(1));
            // A local copy lets the finally block see whether a newer scan has replaced the field
            // in the meantime.
            var cancellationTokenSource = _scanCancellationTokenSource;

            SetScanningState(true);
            // Subscribes only for the length of this scan; the finally block always removes it
            // again.
            _bleAdapter.DeviceAdvertised += BleAdapterOnDeviceAdvertised;
            try
            {
                var scanFilterOptions = new ScanFilterOptions();
                await _bleAdapter.StartScanningForDevicesAsync(scanFilterOptions, cancellationToken: cancellationTokenSource.Token);
            }
            catch (OperationCanceledException) { } // Expected when scan stops early
            catch (Exception ex)
            {
                _logger.LogError("Error scanning for Bluetooth printers", ex);
            }
            finally
            {
                _bleAdapter.DeviceAdvertised -= BleAdapterOnDeviceAdvertised;
                // If StopScanningAsync ran and a new scan started before this block, the field
                // holds the newer source; disposing it here would break that scan, so both it and
                // the scanning state are left alone.
                if (_scanCancellationTokenSource == cancellationTokenSource)
                {
                    _scanCancellationTokenSource.Dispose();
                    _scanCancellationTokenSource = null;
                    SetScanningState(false);
                }
            }
        }

        private async Task StopScanningAsync()
        {
            if (_scanCancellationTokenSource != null)
            {
                // Cancelling the token ends the pending StartScanningAsync call; the adapter is
                // also told to stop below in case it still reports a scan.
                await _scanCancellationTokenSource.CancelAsync();
            }

            try
            {
                if (_bleAdapter.IsScanning)
                {
                    await _bleAdapter.StopScanningForDevicesAsync();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Error stopping Bluetooth printer scan", ex);
            }
            finally
            {
                // Runs even when stopping fails, so the button and spinner always go back to idle.
                SetScanningState(false);
            }
        }

        private void OnBluetoothSearchClicked(object? sender, EventArgs e)
        {
            // The same button stops a running scan and starts a new one.
            if (_isScanning)
            {
                _ = StopScanningAsync();
                return;
            }

            _ = StartScanningAsync();
        }

        private void SetScanningState(bool isScanning)
        {
            // The flag changes on the calling thread at once, while the controls update later on
            // the main thread, since scan callbacks may run on another thread.
            _isScanning = isScanning;

            MainThread.BeginInvokeOnMainThread(() =>
            {
                BluetoothSearchButton.Text = isScanning ? "Suche abbrechen" : "Erneut suchen";
                BluetoothSearchIndicator.IsRunning = isScanning;
                BluetoothSearchIndicator.IsVisible = isScanning;
            });
        }

        /// <summary>
        /// Fills the form from a stored printer and switches saving to update mode; must be called
        /// before the user saves for OnAddPrinterClicked to take the update path.
        /// </summary>
        public void SetEditMode(BluetoothPrinter printer)
        {
            _existingPrinter = printer;
            _isEditMode = true;

            // Update UI to show edit mode
            TitleLabel.Text = "Bluetooth Drucker bearbeiten";
            SaveButton.Text = "Änderungen speichern";

            // Find and select the printer by search in the item source
            if (BluetoothPicker.ItemsSource is IList<BluetoothPrinter> items)
            {
                // Only devices already in the picker's list can be selected here; one found later
                // is selected by UpdateBluetoothDeviceList through _existingPrinter.
                var matchingPrinter = items.FirstOrDefault(x => x.NameIdentifier == printer.NameIdentifier);

                if (matchingPrinter != null)
                {
                    if (!matchingPrinter.HasName)
                    {
                        // Uncheck the "hide unnamed devices" checkbox to show the printer
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            HideUnnamedDevicesCheckBox.IsChecked = false;
                            _hideUnnamedDevices = false;
                            RefreshFilteredPrinters();
                        });
                    }

                    BluetoothPicker.SelectedItem = matchingPrinter;
                }
            }

            // Prefill other fields with existing printer data
            PrinterNameEntry.Text = printer.Name;
            // Shows the DPI with a comma as decimal separator, matching the form's default; for
            // example 203.2 gives "203.2" and then "203,2", while 150 stays "150".
            DpiEntry.Text = printer.DpiX.ToString(CultureInfo.InvariantCulture).Replace(",", "").Replace(".", ",");
            NativeWidthEntry.Text = printer.NativeWidth.ToString(CultureInfo.InvariantCulture);
            NativeHeightEntry.Text = printer.NativeHeight.ToString(CultureInfo.InvariantCulture);

            // Set protocol picker based on printer protocol
            ProtocolPicker.SelectedIndex = printer.PrinterProtocol.ToLower(CultureInfo.InvariantCulture) == "escpos" ? 1 : 0;
            // Width 384 maps to the 58 mm entry at index 1; any other width selects 80 mm.
            PaperWidth.SelectedIndex = printer.NativeWidth == 384 ? 1 : 0;
        }

        private async void OnAddPrinterClicked(object? sender, EventArgs e)
        {
            try
            {
                if (!await ValidateInputsAsync())
                {
                    return;
                }

                // Update mode needs both the flag and the stored printer, as set together by
                // SetEditMode.
                if (_isEditMode && _existingPrinter != null)
                {
                    // Update existing printer
                    var updatedPrinter = UpdateExistingPrinter();
                    UpdatePrinterInPreferences(updatedPrinter);
                    PrinterUpdated?.Invoke(this, updatedPrinter);
                }
                else
                {
                    // Create new printer
                    var newPrinter = CreateBluetoothPrinter();
                    // Null means no Bluetooth device is selected; validation does not check this,
                    // so the method returns without saving and without an alert.
                    if (newPrinter == null)
                    {
                        return;
                    }

                    SavePrinterToPreferences(newPrinter);
                    PrinterAdded?.Invoke(this, newPrinter);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Error adding printer", ex);
            }
        }

        private void OnCancelClicked(object? sender, EventArgs e)
        {
            Cancelled?.Invoke(this, EventArgs.Empty);
        }

        private async Task<bool> ValidateInputsAsync()
        {
            var errors = new List<string>();

            // A missing protocol is reported; the DPI and pixel checks below only apply to FGL at
            // index 0, as ESCPOS overwrites those values.
            if (ProtocolPicker.SelectedIndex < 0)
            {
                errors.Add("Drucker Protokol ist erforderlich");
            }

            if (string.IsNullOrWhiteSpace(PrinterNameEntry.Text))
            {
                errors.Add("Drucker Name ist erforderlich");
            }

            if (ProtocolPicker.SelectedIndex == 0)
            {
                if (string.IsNullOrWhiteSpace(DpiEntry.Text) || !DpiEntry.Text.TrySafeParseFloat(out _))
                {
                    errors.Add("Gültiger DPI Wert ist erforderlich");
                }
                if (string.IsNullOrWhiteSpace(NativeWidthEntry.Text) || !int.TryParse(NativeWidthEntry.Text, out _))
                {
                    errors.Add("Gültige Breite ist erforderlich");
                }
                if (string.IsNullOrWhiteSpace(NativeHeightEntry.Text) || !int.TryParse(NativeHeightEntry.Text, out _))
                {
                    errors.Add("Gültige Höhe ist erforderlich");
                }
            }

            // If no errors, we are good to go
            if (errors.Count == 0) return true;

            // All errors are shown together in one alert, one per line.
            await this.DisplayAlertAsync("Validierungsfehler", string.Join("\n", errors), "OK");
            return false;
        }

        /// <summary>
        /// Writes the form values into the BluetoothPrinter object selected in the picker and
        /// returns that same object, so the list entry and the saved printer are one instance.
        /// </summary>
        private BluetoothPrinter? CreateBluetoothPrinter()
        {
            var selectedPrinterData = BluetoothPicker.SelectedItem as BluetoothPrinter;
            if (selectedPrinterData == null)
            {
                return null;
            }

            var printerName = PrinterNameEntry.Text.Trim();
            DpiEntry.Text.Trim().DefaultIfEmpty("203,2").TrySafeParseFloat(out var dpi);
            var printerProtocol = (string)ProtocolPicker.SelectedItem == "ESCPOS" ? "escpos" : "fgl";
            int.TryParse(NativeWidthEntry.Text.Trim().DefaultIfEmpty("812"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var nativeWidth);
            int.TryParse(NativeHeightEntry.Text.Trim().DefaultIfEmpty("1218"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var nativeHeight);

            // ESCPOS printers are always 150dpi resolution
            if (printerProtocol == "escpos")
            {
                dpi = 150;
                // ESCPOS ignores the DPI and pixel entries: index 1 (58 mm) gives 384 pixels,
                // anything else gives 576, both at 150 DPI.
                nativeWidth = PaperWidth.SelectedIndex == 1 ? 384 : 576;
                nativeHeight = 0; // Dynamic length for thermal rolls
            }

            selectedPrinterData.PrinterProtocol = printerProtocol;
            selectedPrinterData.DpiX = dpi;
            selectedPrinterData.DpiY = dpi;
            selectedPrinterData.NativeWidth = nativeWidth;
            selectedPrinterData.NativeHeight = nativeHeight;
            selectedPrinterData.Name = printerName;

            return selectedPrinterData;
        }

        /// <summary>
        /// Async void, so callers go on saving while bonding runs; only devices from the plugin
        /// that are not yet bonded are bonded, and a failure is logged instead of thrown.
        /// </summary>
        private async void PairBluetoothPrinter(BluetoothPrinter printer)
        {
            if (printer.NativeObject is IDevice device)
            {
                if (device.BondState == DeviceBondState.NotBonded)
                {
                    try
                    {
                        await _bleAdapter.BondAsync(device);
                    }
                    catch (Exception e)
                    {
                        _ = _logger.LogAsync(LogLevel.Error, e.Message, e);
                    }
                }
            }
        }

        /// <summary>
        /// Applies the same form rules as CreateBluetoothPrinter, but writes into _existingPrinter
        /// so its PrinterUid stays the same and UpdatePrinterInPreferences can find its stored
        /// entry.
        /// </summary>
        private BluetoothPrinter UpdateExistingPrinter()
        {
            if (_existingPrinter == null)
            {
                throw new InvalidOperationException("Cannot update printer: no existing printer set");
            }

            var selectedPrinterData = BluetoothPicker.SelectedItem as BluetoothPrinter;
            if (selectedPrinterData == null)
            {
                throw new InvalidOperationException("Cannot update printer: no printer selected");
            }

            var printerName = PrinterNameEntry.Text.Trim();
            DpiEntry.Text.Trim().DefaultIfEmpty("203,2").TrySafeParseFloat(out var dpi);
            var printerProtocol = (string)ProtocolPicker.SelectedItem == "ESCPOS" ? "escpos" : "fgl";
            int.TryParse(NativeWidthEntry.Text.Trim().DefaultIfEmpty("812"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var nativeWidth);
            int.TryParse(NativeHeightEntry.Text.Trim().DefaultIfEmpty("1218"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var nativeHeight);

            // ESCPOS printers are always 150dpi resolution
            if (printerProtocol == "escpos")
            {
                dpi = 150;
                nativeWidth = PaperWidth.SelectedIndex == 1 ? 384 : 576;
                nativeHeight = 0; // Dynamic length for thermal rolls
            }

            // Update the existing printer object
            _existingPrinter.PrinterProtocol = printerProtocol;
            _existingPrinter.DpiX = dpi;
            _existingPrinter.DpiY = dpi;
            _existingPrinter.NativeWidth = nativeWidth;
            _existingPrinter.NativeHeight = nativeHeight;
            _existingPrinter.Name = printerName;
            // Takes the identity and model of the device chosen now, so an edit can move the
            // stored printer to a different device.
            _existingPrinter.NameIdentifier = selectedPrinterData.NameIdentifier;
            _existingPrinter.PrinterModel = selectedPrinterData.PrinterModel;

            return _existingPrinter;
        }

        private void UpdatePrinterInPreferences(BluetoothPrinter updatedPrinter)
        {
            PairBluetoothPrinter(updatedPrinter);

            // Get existing printers from preferences
            var existingPrinters = JsonSerializer.Deserialize<List<BluetoothPrinter>>(
                Microsoft.Maui.Storage.Preferences.Get("SavedBlePrinters", "[]"),
                DriverFactoryConverter.GetSerializerOptions()) ?? [];

            // Find the index of the printer to update
            var printerIndex = existingPrinters.FindIndex(p => p.PrinterUid == updatedPrinter.PrinterUid);
            // A printer not found by PrinterUid is only logged; nothing is written in that case.
            if (printerIndex >= 0)
            {
                existingPrinters[printerIndex] = updatedPrinter;

                var json = JsonSerializer.Serialize(existingPrinters, DriverFactoryConverter.GetSerializerOptions());
                Microsoft.Maui.Storage.Preferences.Set("SavedBlePrinters", json);
            }
            else
            {
                _logger.LogWarning("Could not find printer to update: " + updatedPrinter.PrinterUid, null);
            }
        }

        private void SavePrinterToPreferences(BluetoothPrinter printer)
        {
            PairBluetoothPrinter(printer);

            var savedPrintersJson = Microsoft.Maui.Storage.Preferences.Get("SavedBlePrinters", "[]");
            var savedPrinters = JsonSerializer.Deserialize<List<BluetoothPrinter>>(
                savedPrintersJson,
                DriverFactoryConverter.GetSerializerOptions()) ?? [];

            // Warns when the stored text was neither missing nor "[]" yet gave no printers, for
            // example the stored value "null".
            if (savedPrinters.Count == 0 && savedPrintersJson != "[]")
            {
                _logger.LogWarning("(SavePrinterToPreferences) Invalid saved printers: " + savedPrintersJson, null);
            }

            // Appends with no check for an existing entry for the same device, then writes the
            // whole list back.
            savedPrinters.Add(printer);
            var json = JsonSerializer.Serialize(savedPrinters, DriverFactoryConverter.GetSerializerOptions());
            Microsoft.Maui.Storage.Preferences.Set("SavedBlePrinters", json);
        }

        private void ProtocolPickerOnSelectedIndexChanged(object? sender, EventArgs e)
        {
            // With no protocol selected the cast gives null, which counts as FGL here.
            var protocolValue = (string)ProtocolPicker.SelectedItem == "ESCPOS" ? "escpos" : "fgl";

            var isEscpos = protocolValue == "escpos";

            // ESCPOS shows only the paper width; FGL shows DPI and pixel size, matching the fields
            // that CreateBluetoothPrinter reads for each protocol.
            WidthContainer.IsVisible = isEscpos;

            // Hide DPI and Pixel settings for thermal printers
            DpiContainer.IsVisible = !isEscpos;
            PixelSizeContainer.IsVisible = !isEscpos;
        }


        /// <summary>
        /// Standard dispose pattern: the managed token source is disposed only on an explicit
        /// Dispose, and a second call does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;
            if (disposing)
            {
                _scanCancellationTokenSource?.Dispose();
            }
            _disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
