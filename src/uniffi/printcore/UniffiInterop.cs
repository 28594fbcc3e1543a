/*
 * Declares interop types for the native printing core: a byte-buffer struct,
 * the printer stream handle contract, and an error-lifting contract.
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

public interface IPrinterStreamHandle {
    
    void Flush();
    byte[] Read(ulong maximumBytes);
    void Write(byte[] data);
}

internal interface CallStatusErrorHandler<E> where E: Exception {
    E Lift(RustBuffer error_buf);
}
