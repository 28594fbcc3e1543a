/*
 * Declares interop types for the native printing core: a byte-buffer struct, enums mirrored from
 * the core, the printer stream handle contract, and an error-lifting contract.
 */
namespace uniffi.printcore;

using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

/// <summary>
/// Sequential layout keeps the length before the data pointer, so the field order must stay as
/// declared for native calls.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
struct ForeignBytes
{
	public int length;
    public IntPtr data;
}

public enum BluetoothAddressType {
    
    Public,
    Random
}

public enum BluetoothDeviceType {
    
    Unknown,
    Classic,
    LowEnergy,
    Dual
}

public enum PaperWidth {
    
    Mm57,
    Mm80,
    Native
}

public enum PrinterProtocol {
    
    EscPos,
    Fgl
}


public interface IPrinterStreamHandle {
    
    void Flush();
    byte[] Read(ulong maximumBytes);
    void Write(byte[] data);
}

internal interface CallStatusErrorHandler<E> where E: Exception {
    E Lift(RustBuffer error_buf);
}
