/*
 * Runtime glue for the printcore bindings: the native buffer and call-status structs, the
 * big-endian stream the converters read and write, the base converters for primitive types,
 * strings and byte arrays, the native entry points, and the handle types (DriverOptions,
 * PrinterStreamHandle) and records (BluetoothDeviceInfo) that the native library hands out.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace uniffi.printcore {

/// <summary>
/// Calls into the native printcore library follow one pattern: _UniffiHelpers runs an extern from
/// _UniFFILib with a fresh UniffiRustCallStatus and turns a failed status into an exception, while
/// the FfiConverter classes move values across. Simple values pass directly through Lift and Lower;
/// compound values are written big-endian into a BigEndianStream, copied into a native RustBuffer
/// and read back the same way, with a lifted buffer freed once read. DriverOptions and
/// PrinterStreamHandle wrap a native pointer or handle number and free it once on Dispose.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct RustBuffer {
    /// <summary>
    /// Field order and types must match the native struct exactly, since the struct is passed by
    /// value across the boundary.
    /// </summary>
    public ulong capacity;
    public ulong len;
    public IntPtr data;

    /// <summary>
    /// The memory comes from the native allocator, so it is released with Free, not by the garbage
    /// collector.
    /// </summary>
    public static RustBuffer Alloc(int size) {
        return _UniffiHelpers.RustCall((ref UniffiRustCallStatus status) =>
            _UniFFILib.ffi_printcore_rustbuffer_alloc((ulong)size, ref status));
    }

    public static void Free(RustBuffer buffer) {
        _UniffiHelpers.RustCall((ref UniffiRustCallStatus status) =>
            _UniFFILib.ffi_printcore_rustbuffer_free(buffer, ref status));
    }

    /// <summary>
    /// Copies len bytes into a managed array, so the stream stays readable after the buffer is
    /// freed; for len 0 the copy is skipped.
    /// </summary>
    public BigEndianStream AsStream() {
        var bytes = new byte[(int)len];
        if (len > 0) {
            Marshal.Copy(data, bytes, 0, (int)len);
        }
        return new BigEndianStream(bytes);
    }
}

[StructLayout(LayoutKind.Sequential)]
internal struct UniffiRustCallStatus {
    /// <summary>
    /// 0 is success, 1 a declared error described in error_buf, 2 a panic; any other value becomes
    /// an unknown-code InternalException.
    /// </summary>
    public sbyte code;
    public RustBuffer error_buf;

    public bool IsSuccess() => code == 0;
    public bool IsError() => code == 1;
    public bool IsPanic() => code == 2;
}

/// <summary>
/// The call helpers throw only UniffiException or its subclasses, since the error handler's type is
/// constrained to it, so one catch covers every native call.
/// </summary>
public class UniffiException : Exception {
    public UniffiException() : base() {}
    public UniffiException(string message) : base(message) {}
}

public class InternalException : UniffiException {
    public InternalException(string message) : base(message) {}
}

public class UndeclaredErrorException : UniffiException {
    public UndeclaredErrorException(string message) : base(message) {}
}

/// <summary>
/// Reads and writes big-endian values over a byte list; the native side uses the same order.
/// </summary>
internal class BigEndianStream {
    /// <summary>
    /// Reads advance _position from the start while writes always append at the end, so a stream
    /// serves either for reading one buffer or for building one.
    /// </summary>
    readonly List<byte> _bytes;
    int _position;

    public BigEndianStream(byte[]? bytes = null) {
        _bytes = new List<byte>(bytes ?? []);
    }

    public bool HasRemaining() => _position < _bytes.Count;

    public byte[] ToArray() => _bytes.ToArray();

    /// <summary>
    /// Throws before moving _position: at position 6 of 8 bytes, asking for 4 raises buffer
    /// underflow and leaves the position at 6.
    /// </summary>
    byte[] ReadBytes(int length) {
        if (_position + length > _bytes.Count) {
            throw new InternalException("buffer underflow");
        }
        var result = _bytes.GetRange(_position, length).ToArray();
        _position += length;
        return result;
    }

    /// <summary>
    /// The int 1 arrives as 00 00 00 01; on a little-endian host it is reversed to 01 00 00 00 so
    /// BitConverter reads 1, and on a big-endian host it is used as is.
    /// </summary>
    byte[] ReadReversed(int length) {
        var bytes = ReadBytes(length);
        if (BitConverter.IsLittleEndian) {
            Array.Reverse(bytes);
        }
        return bytes;
    }

    /// <summary>
    /// Reverses the array it is given in place; the callers pass fresh arrays from
    /// BitConverter.GetBytes.
    /// </summary>
    void WriteReversed(byte[] bytes) {
        if (BitConverter.IsLittleEndian) {
            Array.Reverse(bytes);
        }
        _bytes.AddRange(bytes);
    }

    public byte ReadByte() => ReadBytes(1)[0];
    public ushort ReadUShort() => BitConverter.ToUInt16(ReadReversed(2));
    public uint ReadUInt() => BitConverter.ToUInt32(ReadReversed(4));
    public int ReadInt() => BitConverter.ToInt32(ReadReversed(4));
    public ulong ReadULong() => BitConverter.ToUInt64(ReadReversed(8));
    public long ReadLong() => BitConverter.ToInt64(ReadReversed(8));
    public byte[] ReadBytesOf(int length) => ReadBytes(length);

    public void WriteByte(byte value) => _bytes.Add(value);
    public void WriteUShort(ushort value) => WriteReversed(BitConverter.GetBytes(value));
    public void WriteUInt(uint value) => WriteReversed(BitConverter.GetBytes(value));
    public void WriteInt(int value) => WriteReversed(BitConverter.GetBytes(value));
    public void WriteULong(ulong value) => WriteReversed(BitConverter.GetBytes(value));
    public void WriteLong(long value) => WriteReversed(BitConverter.GetBytes(value));
    public void WriteBytes(byte[] value) => _bytes.AddRange(value);
}

/// <summary>
/// Lift and Lower convert a value passed directly as a call argument or return value; Read and
/// Write handle the same value nested inside a stream; AllocationSize gives the byte count Write
/// adds.
/// </summary>
internal abstract class FfiConverter<CsType, FfiType> {
    public abstract CsType Lift(FfiType value);
    public abstract FfiType Lower(CsType value);
    public abstract CsType Read(BigEndianStream stream);
    public abstract int AllocationSize(CsType value);
    public abstract void Write(CsType value, BigEndianStream stream);
}

/// <summary>
/// Types that cross the boundary inside a RustBuffer: lowering writes them into a new buffer,
/// lifting reads them back and frees the buffer.
/// </summary>
internal abstract class FfiConverterRustBuffer<CsType> : FfiConverter<CsType, RustBuffer> {
    /// <summary>
    /// The finally frees the buffer whether Read succeeds, throws, or leaves bytes unread; leftover
    /// bytes are treated as an error.
    /// </summary>
    public override CsType Lift(RustBuffer value) {
        try {
            var stream = value.AsStream();
            var item = Read(stream);
            if (stream.HasRemaining()) {
                throw new InternalException("junk remaining in buffer after lifting");
            }
            return item;
        } finally {
            RustBuffer.Free(value);
        }
    }

    /// <summary>
    /// Writes into a managed stream first, then copies the finished bytes into one native buffer of
    /// exactly that size.
    /// </summary>
    public override RustBuffer Lower(CsType value) {
        var stream = new BigEndianStream();
        Write(value, stream);
        return FfiConverterBytes.Lower(stream.ToArray());
    }
}

static class FfiConverterBytes {
    public static RustBuffer Lower(byte[] bytes) {
        var buffer = RustBuffer.Alloc(bytes.Length);
        if (bytes.Length > 0) {
            Marshal.Copy(bytes, 0, buffer.data, bytes.Length);
        }
        // The copy does not touch len, so it is set here to the byte count.
        buffer.len = (ulong)bytes.Length;
        return buffer;
    }
}

internal abstract class FfiConverterPrimitive<CsType, FfiType> : FfiConverter<CsType, FfiType> {
    /// <summary>
    /// The size of the FFI type: 1 for byte, 2 for ushort, 4 for int and uint, 8 for long and
    /// ulong, matching what each Write adds.
    /// </summary>
    public override int AllocationSize(CsType value) => Marshal.SizeOf<FfiType>();
}

/// <summary>
/// Each primitive converter passes the value through unchanged when direct and uses the matching
/// big-endian read or write when nested.
/// </summary>
class FfiConverterUInt8 : FfiConverterPrimitive<byte, byte> {
    public static FfiConverterUInt8 INSTANCE = new FfiConverterUInt8();
    public override byte Lift(byte value) => value;
    public override byte Lower(byte value) => value;
    public override byte Read(BigEndianStream stream) => stream.ReadByte();
    public override void Write(byte value, BigEndianStream stream) => stream.WriteByte(value);
}

class FfiConverterUInt16 : FfiConverterPrimitive<ushort, ushort> {
    public static FfiConverterUInt16 INSTANCE = new FfiConverterUInt16();
    public override ushort Lift(ushort value) => value;
    public override ushort Lower(ushort value) => value;
    public override ushort Read(BigEndianStream stream) => stream.ReadUShort();
    public override void Write(ushort value, BigEndianStream stream) => stream.WriteUShort(value);
}

class FfiConverterUInt32 : FfiConverterPrimitive<uint, uint> {
    public static FfiConverterUInt32 INSTANCE = new FfiConverterUInt32();
    public override uint Lift(uint value) => value;
    public override uint Lower(uint value) => value;
    public override uint Read(BigEndianStream stream) => stream.ReadUInt();
    public override void Write(uint value, BigEndianStream stream) => stream.WriteUInt(value);
}

class FfiConverterInt32 : FfiConverterPrimitive<int, int> {
    public static FfiConverterInt32 INSTANCE = new FfiConverterInt32();
    public override int Lift(int value) => value;
    public override int Lower(int value) => value;
    public override int Read(BigEndianStream stream) => stream.ReadInt();
    public override void Write(int value, BigEndianStream stream) => stream.WriteInt(value);
}

class FfiConverterUInt64 : FfiConverterPrimitive<ulong, ulong> {
    public static FfiConverterUInt64 INSTANCE = new FfiConverterUInt64();
    public override ulong Lift(ulong value) => value;
    public override ulong Lower(ulong value) => value;
    public override ulong Read(BigEndianStream stream) => stream.ReadULong();
    public override void Write(ulong value, BigEndianStream stream) => stream.WriteULong(value);
}

class FfiConverterInt64 : FfiConverterPrimitive<long, long> {
    public static FfiConverterInt64 INSTANCE = new FfiConverterInt64();
    public override long Lift(long value) => value;
    public override long Lower(long value) => value;
    public override long Read(BigEndianStream stream) => stream.ReadLong();
    public override void Write(long value, BigEndianStream stream) => stream.WriteLong(value);
}

class FfiConverterBoolean : FfiConverter<bool, sbyte> {
    public static FfiConverterBoolean INSTANCE = new FfiConverterBoolean();
    /// <summary>
    /// Any nonzero byte reads as true; writing always produces 1 or 0.
    /// </summary>
    public override bool Lift(sbyte value) => value != 0;
    public override sbyte Lower(bool value) => value ? (sbyte)1 : (sbyte)0;
    public override bool Read(BigEndianStream stream) => Lift((sbyte)stream.ReadByte());
    public override int AllocationSize(bool value) => 1;
    public override void Write(bool value, BigEndianStream stream) => stream.WriteByte((byte)Lower(value));
}

/// <summary>
/// A string travels alone as the UTF-8 bytes of its buffer, and inside other values as an int
/// byte count followed by those bytes.
/// </summary>
class FfiConverterString : FfiConverter<string, RustBuffer> {
    public static FfiConverterString INSTANCE = new FfiConverterString();

    /// <summary>
    /// A string lifted on its own has no length prefix: the whole buffer is its UTF-8 text, and the
    /// buffer is freed even if decoding throws.
    /// </summary>
    public override string Lift(RustBuffer value) {
        try {
            return Encoding.UTF8.GetString(value.AsStream().ToArray());
        } finally {
            RustBuffer.Free(value);
        }
    }

    public override RustBuffer Lower(string value) => FfiConverterBytes.Lower(Encoding.UTF8.GetBytes(value));

    /// <summary>
    /// Nested form: "hé" is written as 00 00 00 03 68 C3 A9, a byte count of 3 and then the UTF-8
    /// bytes, and AllocationSize gives 4 + 3 = 7.
    /// </summary>
    public override string Read(BigEndianStream stream) {
        var length = stream.ReadInt();
        return Encoding.UTF8.GetString(stream.ReadBytesOf(length));
    }

    public override int AllocationSize(string value) => 4 + Encoding.UTF8.GetByteCount(value);

    public override void Write(string value, BigEndianStream stream) {
        var bytes = Encoding.UTF8.GetBytes(value);
        stream.WriteInt(bytes.Length);
        stream.WriteBytes(bytes);
    }
}

/// <summary>
/// Unlike a lone string, a lone byte array keeps its length prefix inside the buffer, because it
/// goes through FfiConverterRustBuffer: a lowered 2-byte array fills a 6-byte buffer.
/// </summary>
class FfiConverterByteArray : FfiConverterRustBuffer<byte[]> {
    public static FfiConverterByteArray INSTANCE = new FfiConverterByteArray();

    public override byte[] Read(BigEndianStream stream) => stream.ReadBytesOf(stream.ReadInt());
    public override int AllocationSize(byte[] value) => 4 + value.Length;

    public override void Write(byte[] value, BigEndianStream stream) {
        stream.WriteInt(value.Length);
        stream.WriteBytes(value);
    }
}

/// <summary>
/// A Bluetooth device as the native library reports it.
/// </summary>
public record BluetoothDeviceInfo (
    string Address,
    string? Name,
    BluetoothAddressType AddressType,
    BluetoothDeviceType DeviceType
) {
}

/// <summary>
/// Fields are read and written in the record's declaration order; the native side must use the same
/// order, since the stream carries no field names.
/// </summary>
class FfiConverterTypeBluetoothDeviceInfo : FfiConverterRustBuffer<BluetoothDeviceInfo> {
    public static FfiConverterTypeBluetoothDeviceInfo INSTANCE = new FfiConverterTypeBluetoothDeviceInfo();

    public override BluetoothDeviceInfo Read(BigEndianStream stream) {
        return new BluetoothDeviceInfo(
            FfiConverterString.INSTANCE.Read(stream),
            FfiConverterOptionalString.INSTANCE.Read(stream),
            FfiConverterTypeBluetoothAddressType.INSTANCE.Read(stream),
            FfiConverterTypeBluetoothDeviceType.INSTANCE.Read(stream)
        );
    }

    public override int AllocationSize(BluetoothDeviceInfo value) {
        return
            FfiConverterString.INSTANCE.AllocationSize(value.Address) +
            FfiConverterOptionalString.INSTANCE.AllocationSize(value.Name) +
            FfiConverterTypeBluetoothAddressType.INSTANCE.AllocationSize(value.AddressType) +
            FfiConverterTypeBluetoothDeviceType.INSTANCE.AllocationSize(value.DeviceType);
    }

    public override void Write(BluetoothDeviceInfo value, BigEndianStream stream) {
            FfiConverterString.INSTANCE.Write(value.Address, stream);
            FfiConverterOptionalString.INSTANCE.Write(value.Name, stream);
            FfiConverterTypeBluetoothAddressType.INSTANCE.Write(value.AddressType, stream);
            FfiConverterTypeBluetoothDeviceType.INSTANCE.Write(value.DeviceType, stream);
    }
}

/// <summary>
/// Connection options held by the native library; the C# side keeps only its pointer.
/// </summary>
public class DriverOptions : IDisposable {
    /// <summary>
    /// Zero marks an instance already disposed; Lower then passes zero.
    /// </summary>
    internal IntPtr Pointer { get; private set; }

    internal DriverOptions(IntPtr pointer) {
        Pointer = pointer;
    }

    /// <summary>
    /// Frees the native options when Dispose was never called.
    /// </summary>
    ~DriverOptions() {
        Dispose();
    }

    /// <summary>
    /// The pointer is cleared before the native free, so a second Dispose or a later finalizer does
    /// nothing; a free that throws has already cleared it and is not retried.
    /// </summary>
    public void Dispose() {
        if (Pointer != IntPtr.Zero) {
            var pointer = Pointer;
            Pointer = IntPtr.Zero;
            _UniffiHelpers.RustCall((ref UniffiRustCallStatus status) =>
                _UniFFILib.uniffi_printcore_fn_free_driveroptions(pointer, ref status));
        }
        GC.SuppressFinalize(this);
    }
}

class FfiConverterTypeDriverOptions : FfiConverter<DriverOptions, IntPtr> {
    public static FfiConverterTypeDriverOptions INSTANCE = new FfiConverterTypeDriverOptions();
    public override DriverOptions Lift(IntPtr value) => new DriverOptions(value);
    public override IntPtr Lower(DriverOptions value) => value.Pointer;
    /// <summary>
    /// A pointer nested in a stream travels as an 8-byte long.
    /// </summary>
    public override DriverOptions Read(BigEndianStream stream) => Lift(new IntPtr(stream.ReadLong()));
    public override int AllocationSize(DriverOptions value) => 8;
    public override void Write(DriverOptions value, BigEndianStream stream) => stream.WriteLong(Lower(value).ToInt64());
}

/// <summary>
/// An open raw byte stream to a printer, known to the native library by its handle number.
/// </summary>
public class PrinterStreamHandle : IPrinterStreamHandle, IDisposable {
    /// <summary>
    /// Zero marks a closed stream; the native library hands out the number and Dispose frees it.
    /// </summary>
    ulong _handle;

    internal PrinterStreamHandle(ulong handle) {
        _handle = handle;
    }

    /// <summary>
    /// Declared native errors come back as PrinterErrorFfi through FfiConverterTypePrinterErrorFFI;
    /// a panic or an unknown code still becomes InternalException.
    /// </summary>
    public void Flush() {
        _UniffiHelpers.RustCallWithError<PrinterErrorFfi>(FfiConverterTypePrinterErrorFFI.INSTANCE, (ref UniffiRustCallStatus status) =>
            _UniFFILib.uniffi_printcore_fn_method_printerstreamhandle_flush(_handle, ref status));
    }

    /// <summary>
    /// The native reply is a buffer holding one length-prefixed byte array; Lift reads it, checks
    /// that nothing follows, and frees it.
    /// </summary>
    public byte[] Read(ulong maximumBytes) {
        return FfiConverterByteArray.INSTANCE.Lift(
            _UniffiHelpers.RustCallWithError<RustBuffer, PrinterErrorFfi>(FfiConverterTypePrinterErrorFFI.INSTANCE, (ref UniffiRustCallStatus status) =>
                _UniFFILib.uniffi_printcore_fn_method_printerstreamhandle_read(_handle, maximumBytes, ref status)));
    }

    /// <summary>
    /// The data is lowered into a new native buffer with a 4-byte length prefix, so 10 bytes become
    /// a 14-byte buffer.
    /// </summary>
    public void Write(byte[] data) {
        _UniffiHelpers.RustCallWithError<PrinterErrorFfi>(FfiConverterTypePrinterErrorFFI.INSTANCE, (ref UniffiRustCallStatus status) =>
            _UniFFILib.uniffi_printcore_fn_method_printerstreamhandle_write(_handle, FfiConverterByteArray.INSTANCE.Lower(data), ref status));
    }

    /// <summary>
    /// The class has no finalizer, so the native stream is released only when Dispose is called;
    /// clearing _handle first makes repeated calls do nothing.
    /// </summary>
    public void Dispose() {
        if (_handle != 0) {
            var handle = _handle;
            _handle = 0;
            _UniffiHelpers.RustCall((ref UniffiRustCallStatus status) =>
                _UniFFILib.uniffi_printcore_fn_free_printerstreamhandle(handle, ref status));
        }
    }
}

class FfiConverterTypePrinterStreamHandle : FfiConverter<PrinterStreamHandle, ulong> {
    public static FfiConverterTypePrinterStreamHandle INSTANCE = new FfiConverterTypePrinterStreamHandle();
    public override PrinterStreamHandle Lift(ulong value) => new PrinterStreamHandle(value);
    /// <summary>
    /// Handles only travel from native to managed code, so lowering, and with it Write, always
    /// throws.
    /// </summary>
    public override ulong Lower(PrinterStreamHandle value) => throw new InternalException("stream handles are not passed back");
    public override PrinterStreamHandle Read(BigEndianStream stream) => Lift(stream.ReadULong());
    public override int AllocationSize(PrinterStreamHandle value) => 8;
    public override void Write(PrinterStreamHandle value, BigEndianStream stream) => stream.WriteULong(Lower(value));
}

static class UniffiArrayExtensions {
    /// <summary>
    /// Gives arrays a List-style ForEach.
    /// </summary>
    public static void ForEach<T>(this T[] items, Action<T> action) => Array.ForEach(items, action);
}

/// <summary>
/// The status is passed by ref so the native function fills in the caller's own struct.
/// </summary>
internal delegate TReturn RustCallFunc<TReturn>(ref UniffiRustCallStatus status);
internal delegate void RustCallAction(ref UniffiRustCallStatus status);

class NullCallStatusErrorHandler : CallStatusErrorHandler<UniffiException> {
    public static NullCallStatusErrorHandler INSTANCE = new NullCallStatusErrorHandler();
    /// <summary>
    /// Frees the error buffer unread and returns a fixed message, since calls made through RustCall
    /// declare no error type.
    /// </summary>
    public UniffiException Lift(RustBuffer error_buf) {
        RustBuffer.Free(error_buf);
        return new UndeclaredErrorException("library has returned an error not declared in UNIFFI interface file");
    }
}

/// <summary>
/// Runs one native call with a fresh call status and turns a failed status into an exception:
/// code 1 through the error handler, code 2 (panic) as InternalException with the panic text.
/// </summary>
static class _UniffiHelpers {
    /// <summary>
    /// A fresh status starts with code 0, so a native function that leaves it untouched counts as
    /// success; on any other code the callback's result is discarded.
    /// </summary>
    public static TReturn RustCallWithError<TReturn, E>(CallStatusErrorHandler<E> errorHandler, RustCallFunc<TReturn> callback) where E : UniffiException {
        var status = new UniffiRustCallStatus();
        var result = callback(ref status);
        if (status.IsSuccess()) {
            return result;
        } else if (status.IsError()) {
            throw errorHandler.Lift(status.error_buf);
        } else if (status.IsPanic()) {
            // The panic text is lifted as a plain string, which also frees the buffer; an empty
            // buffer gives the fixed "rust panic" text.
            if (status.error_buf.len > 0) {
                throw new InternalException(FfiConverterString.INSTANCE.Lift(status.error_buf));
            }
            throw new InternalException("rust panic");
        } else {
            throw new InternalException($"unknown status code: {status.code}");
        }
    }

    /// <summary>
    /// The void form wraps the action in a function returning a dummy 0, so both forms share one
    /// status check.
    /// </summary>
    public static void RustCallWithError<E>(CallStatusErrorHandler<E> errorHandler, RustCallAction callback) where E : UniffiException {
        RustCallWithError(errorHandler, (ref UniffiRustCallStatus status) => {
            callback(ref status);
            return 0;
        });
    }

    public static TReturn RustCall<TReturn>(RustCallFunc<TReturn> callback) =>
        RustCallWithError(NullCallStatusErrorHandler.INSTANCE, callback);

    public static void RustCall(RustCallAction callback) =>
        RustCallWithError(NullCallStatusErrorHandler.INSTANCE, callback);
}

static class _UniFFILib {
    /// <summary>
    /// The runtime resolves this base name to the platform's library file, such as printcore.dll or
    /// libprintcore.so.
    /// </summary>
    const string Library = "printcore";

    /// <summary>
    /// Every extern takes the call status as its last ref argument.
    /// </summary>
    [DllImport(Library)] public static extern RustBuffer ffi_printcore_rustbuffer_alloc(ulong size, ref UniffiRustCallStatus status);
    [DllImport(Library)] public static extern void ffi_printcore_rustbuffer_free(RustBuffer buffer, ref UniffiRustCallStatus status);
    [DllImport(Library)] public static extern sbyte uniffi_printcore_fn_func_get_printer_online_status(IntPtr driver, ref UniffiRustCallStatus status);
    [DllImport(Library)] public static extern void uniffi_printcore_fn_func_print_pdf(IntPtr driver, RustBuffer pdfData, RustBuffer print, ref UniffiRustCallStatus status);
    [DllImport(Library)] public static extern void uniffi_printcore_fn_func_print_test_page(IntPtr driver, RustBuffer print, ref UniffiRustCallStatus status);
    /// <summary>
    /// The driver option constructors return a native pointer, the form
    /// FfiConverterTypeDriverOptions lifts into DriverOptions.
    /// </summary>
    [DllImport(Library)] public static extern IntPtr uniffi_printcore_fn_func_construct_driver_options_bluetooth(RustBuffer bluetoothAddress, RustBuffer printerProtocol, ref UniffiRustCallStatus status);
    [DllImport(Library)] public static extern IntPtr uniffi_printcore_fn_func_construct_driver_options_ip(RustBuffer ip, int port, RustBuffer printerProtocol, ref UniffiRustCallStatus status);
    [DllImport(Library)] public static extern IntPtr uniffi_printcore_fn_func_construct_driver_options_raw_stream(long fileDescriptor, RustBuffer printerProtocol, ref UniffiRustCallStatus status);
    [DllImport(Library)] public static extern IntPtr uniffi_printcore_fn_func_construct_driver_options_usb(int usbVendorId, int usbProductId, RustBuffer printerProtocol, ref UniffiRustCallStatus status);
    [DllImport(Library)] public static extern IntPtr uniffi_printcore_fn_func_construct_driver_options_usb_fd(long fileDescriptor, RustBuffer printerProtocol, ref UniffiRustCallStatus status);
    /// <summary>
    /// Returns a handle number of the form PrinterStreamHandle wraps.
    /// </summary>
    [DllImport(Library)] public static extern ulong uniffi_printcore_fn_func_open_raw_printer_stream(IntPtr driver, ulong timeoutMs, ref UniffiRustCallStatus status);
    [DllImport(Library)] public static extern RustBuffer uniffi_printcore_fn_func_construct_print_options(int dpi, RustBuffer paperWidth, ref UniffiRustCallStatus status);
    [DllImport(Library)] public static extern RustBuffer uniffi_printcore_fn_func_construct_print_options_native(int width, int height, int offsetX, int offsetY, ref UniffiRustCallStatus status);
    [DllImport(Library)] public static extern RustBuffer uniffi_printcore_fn_func_list_bluetooth_devices(ref UniffiRustCallStatus status);
    [DllImport(Library)] public static extern RustBuffer uniffi_printcore_fn_func_list_usb_devices(ref UniffiRustCallStatus status);
    /// <summary>
    /// Each free function takes the same pointer or handle number that the matching class holds.
    /// </summary>
    [DllImport(Library)] public static extern void uniffi_printcore_fn_free_driveroptions(IntPtr driver, ref UniffiRustCallStatus status);
    [DllImport(Library)] public static extern void uniffi_printcore_fn_method_printerstreamhandle_flush(ulong handle, ref UniffiRustCallStatus status);
    [DllImport(Library)] public static extern RustBuffer uniffi_printcore_fn_method_printerstreamhandle_read(ulong handle, ulong maximumBytes, ref UniffiRustCallStatus status);
    [DllImport(Library)] public static extern void uniffi_printcore_fn_method_printerstreamhandle_write(ulong handle, RustBuffer data, ref UniffiRustCallStatus status);
    [DllImport(Library)] public static extern void uniffi_printcore_fn_free_printerstreamhandle(ulong handle, ref UniffiRustCallStatus status);
}
}
