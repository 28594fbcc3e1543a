/*
 * Exposes the native printcore library's printer operations as static C# methods and converts USB
 * device lists across the native boundary. Each PrintcoreMethods call converts its C# arguments
 * into native form through per-type converter singletons, makes one native call inside a helper
 * that fills a UniffiRustCallStatus, and converts the result back into a C# type. Calls that talk
 * to a printer pass FfiConverterTypePrinterErrorFFI, so native failures are raised as
 * PrinterErrorFfi. The constructors and device listings use the plain call helper. The
 * DriverOptions and PrintOptions built by the constructors are the inputs that the print, status
 * and stream calls take.
 */
using System.Linq;
using System.Collections.Immutable;

namespace uniffi.printcore {
    /// <summary>
    /// Converts UsbDeviceInfo arrays to and from a RustBuffer, laid out as a big-endian 32-bit
    /// count followed by each element in order, each encoded by the shared
    /// FfiConverterTypeUsbDeviceInfo instance.
    /// </summary>
    class FfiConverterSequenceTypeUsbDeviceInfo : FfiConverterRustBuffer<UsbDeviceInfo[]> {
        /// <summary>
        /// Shared stateless instance, used by ListUsbDevices to turn the native result into an
        /// array.
        /// </summary>
        public static FfiConverterSequenceTypeUsbDeviceInfo INSTANCE = new FfiConverterSequenceTypeUsbDeviceInfo();

        /// <summary>
        /// Reads the count first, then exactly that many elements; a count of 0 gives an empty
        /// array, so a null array written by Write comes back empty rather than null.
        /// </summary>
        public override UsbDeviceInfo[] Read(BigEndianStream stream) {
            var length = stream.ReadInt();
            if (length == 0) {
                return [];
            }
            var result = new UsbDeviceInfo[length];
            var valueConverter = FfiConverterTypeUsbDeviceInfo.INSTANCE;
            for (int i = 0; i < length; i++) {
                result[i] = valueConverter.Read(stream);
            }
            return result;
        }

        /// <summary>
        /// Returns the number of bytes Write will produce, so the buffer can be sized before
        /// writing; it sums each item's own size instead of assuming a fixed element width.
        /// </summary>
        public override int AllocationSize(UsbDeviceInfo[] value) {
            int sizeForLength = 4;
            // Check for null sequence
            if (value == null) {
                // A null array is written as just a zero count, so only the prefix is needed.
                return sizeForLength;
            }
            var valueConverter = FfiConverterTypeUsbDeviceInfo.INSTANCE;
            var sizeForItems = value.Sum(item => valueConverter.AllocationSize(item));
            // For example, three items of 20 bytes each give 4 + 60 = 64 bytes.
            return sizeForLength + sizeForItems;
        }

        /// <summary>
        /// Must emit exactly the layout Read consumes and exactly the bytes AllocationSize counted:
        /// the count, then each element in array order.
        /// </summary>
        public override void Write(UsbDeviceInfo[] value, BigEndianStream stream) {
            // Check for null sequence
            if (value == null) {
                // A zero count keeps the stream readable, but Read cannot tell this apart from an
                // empty array.
                stream.WriteInt(0);
                return;
            }
            stream.WriteInt(value.Length);
            var valueConverter = FfiConverterTypeUsbDeviceInfo.INSTANCE;
            value.ForEach(item => valueConverter.Write(item, stream));
        }
    }

    
    /// <summary>
    /// Native entry points; every method here is stateless and synchronous, returning only when the
    /// native call has finished.
    /// </summary>
    public static class PrintcoreMethods
    {
        /// <summary>
        /// The native sbyte result becomes a bool; failures reported by the native side are raised
        /// as PrinterErrorFfi through the error converter instead of being returned.
        /// </summary>
        public static bool GetPrinterOnlineStatus(DriverOptions driver) {
            return FfiConverterBoolean.INSTANCE.Lift(
            _UniffiHelpers.RustCallWithError<sbyte, PrinterErrorFfi>(FfiConverterTypePrinterErrorFFI.INSTANCE, (ref UniffiRustCallStatus _status) =>
                _UniFFILib.uniffi_printcore_fn_func_get_printer_online_status(
                FfiConverterTypeDriverOptions.INSTANCE.Lower(driver), ref _status)
            ));
        }
        
        /// <summary>
        /// The whole PDF byte array is converted into a native buffer for the call, and nothing is
        /// returned, so success means no exception was raised.
        /// </summary>
        public static void PrintPdf(DriverOptions driver, byte[] pdfData, PrintOptions print) {
            _UniffiHelpers.RustCallWithError<PrinterErrorFfi>(FfiConverterTypePrinterErrorFFI.INSTANCE, (ref UniffiRustCallStatus _status) =>
                _UniFFILib.uniffi_printcore_fn_func_print_pdf(
                FfiConverterTypeDriverOptions.INSTANCE.Lower(driver),
                    FfiConverterByteArray.INSTANCE.Lower(pdfData),
                    FfiConverterTypePrintOptions.INSTANCE.Lower(print), ref _status)
            );
            
        }
        
        /// <summary>
        /// Takes the same DriverOptions and PrintOptions inputs as PrintPdf but sends no document
        /// data.
        /// </summary>
        public static void PrintTestPage(DriverOptions driver, PrintOptions print) {
            _UniffiHelpers.RustCallWithError<PrinterErrorFfi>(FfiConverterTypePrinterErrorFFI.INSTANCE, (ref UniffiRustCallStatus _status) =>
                _UniFFILib.uniffi_printcore_fn_func_print_test_page(
                FfiConverterTypeDriverOptions.INSTANCE.Lower(driver),
                    FfiConverterTypePrintOptions.INSTANCE.Lower(print), ref _status)
            );
            
        }
        /// Constructs a new `DriverOptions` for use over a Bluetooth connection.
        public static DriverOptions ConstructDriverOptionsBluetooth(string bluetoothAddress, PrinterProtocol printerProtocol) {
            // Uses the plain call helper with no error converter; the address string is only
            // encoded here and is not checked on the C# side.
            return FfiConverterTypeDriverOptions.INSTANCE.Lift(
            _UniffiHelpers.RustCall((ref UniffiRustCallStatus _status) =>
                _UniFFILib.uniffi_printcore_fn_func_construct_driver_options_bluetooth(
                FfiConverterString.INSTANCE.Lower(bluetoothAddress),
                    FfiConverterTypePrinterProtocol.INSTANCE.Lower(printerProtocol), ref _status)
            ));
        }
        /// Constructs a new `DriverOptions` for use over a LAN/IP connection.
        public static DriverOptions ConstructDriverOptionsIp(string ip, int port, PrinterProtocol printerProtocol) {
            // The port is passed as a 32-bit int, and its range is not checked here.
            return FfiConverterTypeDriverOptions.INSTANCE.Lift(
            _UniffiHelpers.RustCall((ref UniffiRustCallStatus _status) =>
                _UniFFILib.uniffi_printcore_fn_func_construct_driver_options_ip(
                FfiConverterString.INSTANCE.Lower(ip),
                    FfiConverterInt32.INSTANCE.Lower(port),
                    FfiConverterTypePrinterProtocol.INSTANCE.Lower(printerProtocol), ref _status)
            ));
        }
        /// Constructs a new `DriverOptions` for use with a raw file descriptor stream.
        public static DriverOptions ConstructDriverOptionsRawStream(long fileDescriptor, PrinterProtocol printerProtocol) {
            // Takes a 64-bit descriptor in place of an address or vendor and product IDs, like the
            // USB descriptor variant below.
            return FfiConverterTypeDriverOptions.INSTANCE.Lift(
            _UniffiHelpers.RustCall((ref UniffiRustCallStatus _status) =>
                _UniFFILib.uniffi_printcore_fn_func_construct_driver_options_raw_stream(
                FfiConverterInt64.INSTANCE.Lower(fileDescriptor),
                    FfiConverterTypePrinterProtocol.INSTANCE.Lower(printerProtocol), ref _status)
            ));
        }
        /// Constructs a new `DriverOptions` for use over a USB connection
        /// to the device with the given vendor and product IDs.
        public static DriverOptions ConstructDriverOptionsUsb(int usbVendorId, int usbProductId, PrinterProtocol printerProtocol) {
            return FfiConverterTypeDriverOptions.INSTANCE.Lift(
            _UniffiHelpers.RustCall((ref UniffiRustCallStatus _status) =>
                _UniFFILib.uniffi_printcore_fn_func_construct_driver_options_usb(
                FfiConverterInt32.INSTANCE.Lower(usbVendorId),
                    FfiConverterInt32.INSTANCE.Lower(usbProductId),
                    FfiConverterTypePrinterProtocol.INSTANCE.Lower(printerProtocol), ref _status)
            ));
        }
        /// Constructs a new `DriverOptions` for use over a USB file descriptor.
        public static DriverOptions ConstructDriverOptionsUsbFd(long fileDescriptor, PrinterProtocol printerProtocol) {
            return FfiConverterTypeDriverOptions.INSTANCE.Lift(
            _UniffiHelpers.RustCall((ref UniffiRustCallStatus _status) =>
                _UniFFILib.uniffi_printcore_fn_func_construct_driver_options_usb_fd(
                FfiConverterInt64.INSTANCE.Lower(fileDescriptor),
                    FfiConverterTypePrinterProtocol.INSTANCE.Lower(printerProtocol), ref _status)
            ));
        }
        /// Opens a raw byte stream to the printer, returning a handle to be used by the platform.
        public static PrinterStreamHandle OpenRawPrinterStream(DriverOptions driver, ulong timeoutMs) {
            // The timeout is an unsigned 64-bit millisecond count; the native ulong result becomes
            // a PrinterStreamHandle, and failures to open are raised as PrinterErrorFfi.
            return FfiConverterTypePrinterStreamHandle.INSTANCE.Lift(
            _UniffiHelpers.RustCallWithError<ulong, PrinterErrorFfi>(FfiConverterTypePrinterErrorFFI.INSTANCE, (ref UniffiRustCallStatus _status) =>
                _UniFFILib.uniffi_printcore_fn_func_open_raw_printer_stream(
                FfiConverterTypeDriverOptions.INSTANCE.Lower(driver),
                    FfiConverterUInt64.INSTANCE.Lower(timeoutMs), ref _status)
            ));
        }
        /// Constructs a new `PrintOptions` struct from a resolution and a paper width.
        public static PrintOptions ConstructPrintOptions(int dpi, PaperWidth paperWidth) {
            // The returned PrintOptions is what PrintPdf and PrintTestPage take as their print
            // argument.
            return FfiConverterTypePrintOptions.INSTANCE.Lift(
            _UniffiHelpers.RustCall((ref UniffiRustCallStatus _status) =>
                _UniFFILib.uniffi_printcore_fn_func_construct_print_options(
                FfiConverterInt32.INSTANCE.Lower(dpi),
                    FfiConverterTypePaperWidth.INSTANCE.Lower(paperWidth), ref _status)
            ));
        }
        /// Constructs a new `PrintOptions` struct from a size and an offset.
        public static PrintOptions ConstructPrintOptionsNative(int width, int height, int offsetX, int offsetY) {
            // The values go in the order width, height, offsetX, offsetY, all 32-bit ints;
            // swapping two of them still compiles but changes the layout.
            return FfiConverterTypePrintOptions.INSTANCE.Lift(
            _UniffiHelpers.RustCall((ref UniffiRustCallStatus _status) =>
                _UniFFILib.uniffi_printcore_fn_func_construct_print_options_native(
                FfiConverterInt32.INSTANCE.Lower(width),
                    FfiConverterInt32.INSTANCE.Lower(height),
                    FfiConverterInt32.INSTANCE.Lower(offsetX),
                    FfiConverterInt32.INSTANCE.Lower(offsetY), ref _status)
            ));
        }
        /// Synchronously lists Bluetooth devices.
        public static BluetoothDeviceInfo[] ListBluetoothDevices() {
            // No error converter is passed here, so the BluetoothDeviceInfo sequence converter
            // only decodes the returned buffer.
            return FfiConverterSequenceTypeBluetoothDeviceInfo.INSTANCE.Lift(
            _UniffiHelpers.RustCall((ref UniffiRustCallStatus _status) =>
                _UniFFILib.uniffi_printcore_fn_func_list_bluetooth_devices(ref _status)
            ));
        }
        /// Synchronously lists connected USB devices.
        public static UsbDeviceInfo[] ListUsbDevices() {
            // Decoded by FfiConverterSequenceTypeUsbDeviceInfo above, so an empty result arrives
            // as an empty array, not null.
            return FfiConverterSequenceTypeUsbDeviceInfo.INSTANCE.Lift(
            _UniffiHelpers.RustCall((ref UniffiRustCallStatus _status) =>
                _UniFFILib.uniffi_printcore_fn_func_list_usb_devices(ref _status)
            ));
        }
        
    }
}
