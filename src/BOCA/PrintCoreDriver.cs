/*
 * Wraps a native printer-core stream handle as an IDriver, and builds such drivers from Bluetooth,
 * file-descriptor or USB vendor/product settings. Each factory maps its protocol string to the
 * native protocol enum and asks the native core for connection options of its kind. It then opens
 * a raw stream and hands it to a new PrintCoreDriver through Open. The driver passes writes
 * (flushed each time) and reads to that handle, and disposes it on Close or Dispose. Factory
 * settings carry JSON names so they can be serialized, while properties marked JsonIgnore are left
 * out.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json.Serialization;
using PDFiumCore;
using BrineRex.BOCA;
using BrineRex.Support;

namespace BrineRex.BOCA;

/// <summary>
/// Driver that speaks the printer-core wire protocol through a shared
/// <see cref="uniffi.printcore.PrinterStreamHandle"/>.
/// </summary>
public class PrintCoreDriver : IDriver
{
	/// <summary>
	/// Null until Open is called, and Write and ReadAsync check it before touching the stream.
	/// </summary>
	private uniffi.printcore.PrinterStreamHandle? _printerStreamHandle;
	private bool _disposed;

	/// <summary>
	/// Adopts an already opened printer stream (see the
	/// <c>PrintcoreMethods.OpenRawPrinterStream</c> family) for use by the driver.
	/// </summary>
	public void Open(uniffi.printcore.PrinterStreamHandle printerStreamHandle) => _printerStreamHandle = printerStreamHandle;

	/// <summary>
	/// Flushes after every write so each chunk is pushed to the printer before the call returns;
	/// throws when Open was never called.
	/// </summary>
	public virtual void Write(byte[] data)
	{
		if (_printerStreamHandle is not null)
		{
			_printerStreamHandle.Write(data);
			_printerStreamHandle.Flush();
			return;
		}

		throw new Exception("no connection to printer");
	}

	/// <summary>
	/// Without a handle this returns an empty array instead of throwing, unlike Write; otherwise
	/// the handle's Read is called with bufferSize as the maximum byte count.
	/// </summary>
	public virtual async Task<byte[]> ReadAsync(int bufferSize, CancellationToken cancellationToken = default)
	{
		if (_printerStreamHandle is null)
			return [];

		return _printerStreamHandle.Read((ulong)bufferSize);
	}

	/// <summary>
	/// Close and Dispose are the same operation, so closing the driver also disposes its stream
	/// handle.
	/// </summary>
	public virtual void Close() => this.Dispose();

	/// <summary>
	/// The _disposed flag makes repeated calls no-ops; the handle is disposed only on the explicit
	/// Dispose path, since the finalizer path (disposing false) must not touch managed objects.
	/// </summary>
	protected virtual void Dispose(bool disposing)
	{
		if (_disposed)
			return;

		if (disposing)
			_printerStreamHandle?.Dispose();

		_disposed = true;
	}

	public void Dispose()
	{
		// Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
		Dispose(disposing: true);
		GC.SuppressFinalize(this);
	}

	~PrintCoreDriver()
	{
		// Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
		Dispose(disposing: false);
	}
}

/// <summary>
/// Creates a <see cref="PrintCoreDriver"/> over a Bluetooth connection.
/// </summary>
public class PrintCoreDriverFactoryBluetooth : IDriverFactory<PrintCoreDriver>, IAsyncDriverFactory<PrintCoreDriver>
{
	public PrintCoreDriverFactoryBluetooth(string bluetoothAddress, string printerProtocol)
	{
		this.PrinterProtocol = printerProtocol;
		this.BluetoothAddress = bluetoothAddress;
	}

	[JsonPropertyName("print_protocol")]
	public string PrinterProtocol { get; set; }

	/// <summary>
	/// Bluetooth address, e.g. <c>12:34:56:78:9A:BC</c>.
	/// </summary>
	[JsonPropertyName("bluetooth")]
	public string BluetoothAddress { get; set; }

	/// <summary>
	/// Explicit implementation that awaits the typed CreateAsync, so the same factory also serves
	/// callers that expect the base IDriver.
	/// </summary>
	async Task<IDriver> IDriverFactory<PrintCoreDriver>.CreateAsync() => await this.CreateAsync();

	public async Task<PrintCoreDriver> CreateAsync()
	{
		uniffi.printcore.PrinterProtocol protocol;
		// Protocol text is matched case-insensitively: "ESCPOS" gives EscPos, "fgl" gives Fgl, and
		// any other value, such as "zpl", also becomes Fgl.
		switch (this.PrinterProtocol.ToLower(CultureInfo.InvariantCulture))
		{
			case "fgl":
				protocol = uniffi.printcore.PrinterProtocol.Fgl;
				break;
			case "escpos":
				protocol = uniffi.printcore.PrinterProtocol.EscPos;
				break;
			default:
				protocol = uniffi.printcore.PrinterProtocol.Fgl;
				break;
		}

		// The native core builds connection options from the address and protocol, and the raw
		// stream is opened from those options.
		var options = uniffi.printcore.PrintcoreMethods.ConstructDriverOptionsBluetooth(this.BluetoothAddress, protocol);
		var handle = uniffi.printcore.PrintcoreMethods.OpenRawPrinterStream(options, 3000);

		var driver = new PrintCoreDriver();
		driver.Open(handle);
		return driver;
	}
}

/// <summary>
/// Creates a <see cref="PrintCoreDriver"/> over an already opened
/// <see cref="FileDescriptor"/>, either a USB device or a raw byte stream.
/// </summary>
public class PrintCoreDriverFactory : IDriverFactory<PrintCoreDriver>, IAsyncDriverFactory<PrintCoreDriver>
{
	public PrintCoreDriverFactory(long fileDescriptor, bool usb, string printerProtocol)
	{
		this.PrinterProtocol = printerProtocol;
		this.FileDescriptor = fileDescriptor;
		this.Usb = usb;
	}

	[JsonPropertyName("print_protocol")]
	public string PrinterProtocol { get; set; }

	/// <summary>
	/// The descriptor and USB flag are left out of JSON, so a serialized factory keeps only its
	/// protocol.
	/// </summary>
	[JsonIgnore]
	public long FileDescriptor { get; set; }

	[JsonIgnore]
	public bool Usb { get; set; }

	async Task<IDriver> IDriverFactory<PrintCoreDriver>.CreateAsync() => await this.CreateAsync();

	public async Task<PrintCoreDriver> CreateAsync()
	{
		uniffi.printcore.PrinterProtocol protocol;
		// Same mapping as the Bluetooth factory: unrecognised protocol names fall back to Fgl.
		switch (this.PrinterProtocol.ToLower(CultureInfo.InvariantCulture))
		{
			case "fgl":
				protocol = uniffi.printcore.PrinterProtocol.Fgl;
				break;
			case "escpos":
				protocol = uniffi.printcore.PrinterProtocol.EscPos;
				break;
			default:
				protocol = uniffi.printcore.PrinterProtocol.Fgl;
				break;
		}

		// Usb decides how the native core treats the descriptor, either as a USB device or as a
		// plain byte stream.
		var options = this.Usb
			? uniffi.printcore.PrintcoreMethods.ConstructDriverOptionsUsbFd(this.FileDescriptor, protocol)
			: uniffi.printcore.PrintcoreMethods.ConstructDriverOptionsRawStream(this.FileDescriptor, protocol);

		var handle = uniffi.printcore.PrintcoreMethods.OpenRawPrinterStream(options, 3000);

		var driver = new PrintCoreDriver();
		driver.Open(handle);
		return driver;
	}
}

/// <summary>
/// Creates a <see cref="PrintCoreDriver"/> over a USB printer identified by its
/// vendor and product id.
/// </summary>
public class PrintCoreDriverFactoryUsb : IDriverFactory<PrintCoreDriver>, IAsyncDriverFactory<PrintCoreDriver>
{
	public PrintCoreDriverFactoryUsb(int usbVendorId, int usbProductId, string printerProtocol, UsbPrinter printer = null)
	{
		this.UsbVendorId = usbVendorId;
		this.UsbProductId = usbProductId;
		this.PrinterProtocol = printerProtocol;
		this.printer = printer;
	}

	[JsonPropertyName("usb_vendor_id")]
	public int UsbVendorId { get; set; }

	[JsonPropertyName("usb_product_id")]
	public int UsbProductId { get; set; }

	[JsonPropertyName("print_protocol")]
	public string PrinterProtocol { get; set; }

	[JsonIgnore]
	public UsbPrinter printer { get; set; }

	async Task<IDriver> IDriverFactory<PrintCoreDriver>.CreateAsync() => await this.CreateAsync();

	public async Task<PrintCoreDriver> CreateAsync()
	{
		uniffi.printcore.PrinterProtocol protocol;
		// Same case-insensitive mapping, with Fgl as the fallback.
		switch (this.PrinterProtocol.ToLower(CultureInfo.InvariantCulture))
		{
			case "fgl":
				protocol = uniffi.printcore.PrinterProtocol.Fgl;
				break;
			case "escpos":
				protocol = uniffi.printcore.PrinterProtocol.EscPos;
				break;
			default:
				protocol = uniffi.printcore.PrinterProtocol.Fgl;
				break;
		}

		// The native core locates the printer by vendor and product id rather than by a
		// descriptor.
		var options = uniffi.printcore.PrintcoreMethods.ConstructDriverOptionsUsb(this.UsbVendorId, this.UsbProductId, protocol);
		var handle = uniffi.printcore.PrintcoreMethods.OpenRawPrinterStream(options, 3000);

		var driver = new PrintCoreDriver();
		driver.Open(handle);
		return driver;
	}
}
