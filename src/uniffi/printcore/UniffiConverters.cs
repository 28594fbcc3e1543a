/*
 * Encodes and decodes print settings, USB and Bluetooth device data, printer protocol values and
 * printer errors to and from a byte stream. Each converter class pairs three methods: Read
 * rebuilds a value from the stream, Write emits it, and AllocationSize predicts how many bytes
 * Write needs. Record converters hand each field to the converter for that field's type through
 * the class's INSTANCE, so PrintOptions reaches FfiConverterTypePaperWidth and UsbDeviceInfo
 * reaches FfiConverterOptionalString. Enums and errors go out as an integer tag starting at 1,
 * followed by any payload. Strings that may be absent carry a one-byte presence flag, and arrays
 * carry an integer count before their items. The three methods of one type must agree on field
 * order and encoding, or later reads pick up the wrong bytes.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Linq;

using System.Buffers;
using System.Buffers.Binary;

namespace uniffi.printcore {
/// <summary>
/// Immutable print settings. As a positional record it compares by value, and its parameter order
/// is the order in which the converter below reads and writes the fields.
/// </summary>
public record PrintOptions (
    uint Dpi, 
    PaperWidth PaperWidth, 
    uint WidthPx, 
    uint HeightPx, 
    uint OffsetX, 
    uint OffsetY
) {
}
/// <summary>
/// Converts PrintOptions as its six fields laid end to end, with no header or count. The byte
/// layout is therefore set only by the field order in Read, AllocationSize and Write.
/// </summary>
class FfiConverterTypePrintOptions : FfiConverterRustBuffer<PrintOptions> {
    public static FfiConverterTypePrintOptions INSTANCE = new FfiConverterTypePrintOptions();

    /// <summary>
    /// C# evaluates constructor arguments left to right, so the stream is consumed in parameter
    /// order: Dpi, paper width tag, WidthPx, HeightPx, OffsetX, OffsetY. Swapping two of these
    /// lines would silently give one field's bytes to another.
    /// </summary>
    public override PrintOptions Read(BigEndianStream stream) {
        return new PrintOptions(
            FfiConverterUInt32.INSTANCE.Read(stream),
            FfiConverterTypePaperWidth.INSTANCE.Read(stream),
            FfiConverterUInt32.INSTANCE.Read(stream),
            FfiConverterUInt32.INSTANCE.Read(stream),
            FfiConverterUInt32.INSTANCE.Read(stream),
            FfiConverterUInt32.INSTANCE.Read(stream)
        );
    }

    /// <summary>
    /// Sums the sizes reported by each field's converter. It has to cover the same fields as Write,
    /// so that a buffer sized from it fits what Write emits.
    /// </summary>
    public override int AllocationSize(PrintOptions value) {
        return
            FfiConverterUInt32.INSTANCE.AllocationSize(value.Dpi) +
            FfiConverterTypePaperWidth.INSTANCE.AllocationSize(value.PaperWidth) +
            FfiConverterUInt32.INSTANCE.AllocationSize(value.WidthPx) +
            FfiConverterUInt32.INSTANCE.AllocationSize(value.HeightPx) +
            FfiConverterUInt32.INSTANCE.AllocationSize(value.OffsetX) +
            FfiConverterUInt32.INSTANCE.AllocationSize(value.OffsetY);
    }

    public override void Write(PrintOptions value, BigEndianStream stream) {
            FfiConverterUInt32.INSTANCE.Write(value.Dpi, stream);
            // The paper width goes out between Dpi and WidthPx as the integer tag chosen in
            // FfiConverterTypePaperWidth.Write, not as the enum's C# value.
            FfiConverterTypePaperWidth.INSTANCE.Write(value.PaperWidth, stream);
            FfiConverterUInt32.INSTANCE.Write(value.WidthPx, stream);
            FfiConverterUInt32.INSTANCE.Write(value.HeightPx, stream);
            FfiConverterUInt32.INSTANCE.Write(value.OffsetX, stream);
            FfiConverterUInt32.INSTANCE.Write(value.OffsetY, stream);
    }


}

/// <summary>
/// Description of a USB device: numeric identifiers, then Name and Version, which are non-nullable,
/// then three text fields that may be null.
/// </summary>
public record UsbDeviceInfo (
    ushort VendorId, 
    ushort ProductId, 
    byte Class, 
    byte Subclass, 
    byte Protocol, 
    string Name, 
    string Version, 
    string? ProductName, 
    string? Manufacturer, 
    string? SerialNumber
) {
}
/// <summary>
/// Converts UsbDeviceInfo field by field in record parameter order. The two ushorts and three bytes
/// come first, then two plain strings, then three strings encoded with a presence flag.
/// </summary>
class FfiConverterTypeUsbDeviceInfo : FfiConverterRustBuffer<UsbDeviceInfo> {
    public static FfiConverterTypeUsbDeviceInfo INSTANCE = new FfiConverterTypeUsbDeviceInfo();

    /// <summary>
    /// Argument order must match both the record's parameters and the order in Write. The last
    /// three reads go through FfiConverterOptionalString, so a zero flag byte yields null instead
    /// of a string.
    /// </summary>
    public override UsbDeviceInfo Read(BigEndianStream stream) {
        return new UsbDeviceInfo(
            FfiConverterUInt16.INSTANCE.Read(stream),
            FfiConverterUInt16.INSTANCE.Read(stream),
            FfiConverterUInt8.INSTANCE.Read(stream),
            FfiConverterUInt8.INSTANCE.Read(stream),
            FfiConverterUInt8.INSTANCE.Read(stream),
            FfiConverterString.INSTANCE.Read(stream),
            FfiConverterString.INSTANCE.Read(stream),
            FfiConverterOptionalString.INSTANCE.Read(stream),
            FfiConverterOptionalString.INSTANCE.Read(stream),
            FfiConverterOptionalString.INSTANCE.Read(stream)
        );
    }

    public override int AllocationSize(UsbDeviceInfo value) {
        return
            FfiConverterUInt16.INSTANCE.AllocationSize(value.VendorId) +
            FfiConverterUInt16.INSTANCE.AllocationSize(value.ProductId) +
            FfiConverterUInt8.INSTANCE.AllocationSize(value.Class) +
            FfiConverterUInt8.INSTANCE.AllocationSize(value.Subclass) +
            FfiConverterUInt8.INSTANCE.AllocationSize(value.Protocol) +
            FfiConverterString.INSTANCE.AllocationSize(value.Name) +
            FfiConverterString.INSTANCE.AllocationSize(value.Version) +
            FfiConverterOptionalString.INSTANCE.AllocationSize(value.ProductName) +
            FfiConverterOptionalString.INSTANCE.AllocationSize(value.Manufacturer) +
            FfiConverterOptionalString.INSTANCE.AllocationSize(value.SerialNumber);
    }

    public override void Write(UsbDeviceInfo value, BigEndianStream stream) {
            FfiConverterUInt16.INSTANCE.Write(value.VendorId, stream);
            FfiConverterUInt16.INSTANCE.Write(value.ProductId, stream);
            FfiConverterUInt8.INSTANCE.Write(value.Class, stream);
            FfiConverterUInt8.INSTANCE.Write(value.Subclass, stream);
            FfiConverterUInt8.INSTANCE.Write(value.Protocol, stream);
            FfiConverterString.INSTANCE.Write(value.Name, stream);
            FfiConverterString.INSTANCE.Write(value.Version, stream);
            // A null ProductName costs one flag byte here. A present one costs the flag byte plus
            // the string's own encoding, matching what AllocationSize counts.
            FfiConverterOptionalString.INSTANCE.Write(value.ProductName, stream);
            FfiConverterOptionalString.INSTANCE.Write(value.Manufacturer, stream);
            FfiConverterOptionalString.INSTANCE.Write(value.SerialNumber, stream);
    }


}



/// <summary>
/// Address kind of a Bluetooth device. Its C# values start at 0 but the stream tags start at 1, so
/// the converter maps them explicitly and reordering members does not change the tags.
/// </summary>
public enum BluetoothAddressType {
    Public,
    Random
}

class FfiConverterTypeBluetoothAddressType : FfiConverterRustBuffer<BluetoothAddressType> {
    public static FfiConverterTypeBluetoothAddressType INSTANCE = new FfiConverterTypeBluetoothAddressType();

    /// <summary>
    /// Maps tag 1 to Public and tag 2 to Random. Any other tag, including 0, throws
    /// InternalException rather than producing an undeclared enum value.
    /// </summary>
    public override BluetoothAddressType Read(BigEndianStream stream) {
        var value = stream.ReadInt();
        return value switch {
            1 => BluetoothAddressType.Public,
            2 => BluetoothAddressType.Random,
            _ => throw new InternalException(String.Format("invalid enum value '{0}' in FfiConverterTypeBluetoothAddressType.Read()", value)),
        };
    }

    /// <summary>
    /// Every value is written as one int tag, so the size is the same whatever the value.
    /// </summary>
    public override int AllocationSize(BluetoothAddressType value) {
        return 4;
    }

    public override void Write(BluetoothAddressType value, BigEndianStream stream) {
        switch (value) {
            case BluetoothAddressType.Public: {
                stream.WriteInt(1);
                break;
            }
            case BluetoothAddressType.Random: {
                stream.WriteInt(2);
                break;
            }
            // Reached only for a value outside the declared members, such as an arbitrary int cast
            // to the enum. A member added without a case here would make Write throw for it.
            default:
                throw new InternalException(String.Format("invalid enum value '{0}' in FfiConverterTypeBluetoothAddressType.Write()", value));
        }
    }
}

/// <summary>
/// Bluetooth device kind. Each wire tag is the member's declaration index plus one; for example,
/// LowEnergy (C# value 2) is written as 3.
/// </summary>
public enum BluetoothDeviceType {
    Unknown,
    Classic,
    LowEnergy,
    Dual
}

class FfiConverterTypeBluetoothDeviceType : FfiConverterRustBuffer<BluetoothDeviceType> {
    public static FfiConverterTypeBluetoothDeviceType INSTANCE = new FfiConverterTypeBluetoothDeviceType();

    /// <summary>
    /// Tag 1 maps to Unknown as an ordinary member. A zero or out-of-range tag is therefore an
    /// error, not a fallback to Unknown.
    /// </summary>
    public override BluetoothDeviceType Read(BigEndianStream stream) {
        var value = stream.ReadInt();
        return value switch {
            1 => BluetoothDeviceType.Unknown,
            2 => BluetoothDeviceType.Classic,
            3 => BluetoothDeviceType.LowEnergy,
            4 => BluetoothDeviceType.Dual,
            _ => throw new InternalException(String.Format("invalid enum value '{0}' in FfiConverterTypeBluetoothDeviceType.Read()", value)),
        };
    }

    public override int AllocationSize(BluetoothDeviceType value) {
        return 4;
    }

    public override void Write(BluetoothDeviceType value, BigEndianStream stream) {
        switch (value) {
            case BluetoothDeviceType.Unknown: {
                stream.WriteInt(1);
                break;
            }
            case BluetoothDeviceType.Classic: {
                stream.WriteInt(2);
                break;
            }
            case BluetoothDeviceType.LowEnergy: {
                stream.WriteInt(3);
                break;
            }
            case BluetoothDeviceType.Dual: {
                stream.WriteInt(4);
                break;
            }
            default:
                throw new InternalException(String.Format("invalid enum value '{0}' in FfiConverterTypeBluetoothDeviceType.Write()", value));
        }
    }
}

/// <summary>
/// Paper width choice carried inside PrintOptions. It is public because PrintOptions, also public,
/// exposes it.
/// </summary>
public enum PaperWidth {
    Mm57,
    Mm80,
    Native
}

/// <summary>
/// Shared instance that FfiConverterTypePrintOptions calls for the PaperWidth field.
/// </summary>
class FfiConverterTypePaperWidth : FfiConverterRustBuffer<PaperWidth> {
    public static FfiConverterTypePaperWidth INSTANCE = new FfiConverterTypePaperWidth();

    /// <summary>
    /// Example: a stream holding the int 2 yields Mm80, whose C# value is 1. Reading 0 or 4 throws.
    /// </summary>
    public override PaperWidth Read(BigEndianStream stream) {
        var value = stream.ReadInt();
        return value switch {
            1 => PaperWidth.Mm57,
            2 => PaperWidth.Mm80,
            3 => PaperWidth.Native,
            _ => throw new InternalException(String.Format("invalid enum value '{0}' in FfiConverterTypePaperWidth.Read()", value)),
        };
    }

    public override int AllocationSize(PaperWidth value) {
        return 4;
    }

    public override void Write(PaperWidth value, BigEndianStream stream) {
        switch (value) {
            case PaperWidth.Mm57: {
                stream.WriteInt(1);
                break;
            }
            case PaperWidth.Mm80: {
                stream.WriteInt(2);
                break;
            }
            case PaperWidth.Native: {
                stream.WriteInt(3);
                break;
            }
            default:
                throw new InternalException(String.Format("invalid enum value '{0}' in FfiConverterTypePaperWidth.Write()", value));
        }
    }
}



/// <summary>
/// Printer failure passed across the stream. Its own constructors are private, so only the three
/// nested kinds can be created, each carrying one text payload in v1.
/// </summary>
public class PrinterErrorFfi: UniffiException {
    PrinterErrorFfi() : base() {}
    PrinterErrorFfi(string Message): base(Message) {}

    public class Io : PrinterErrorFfi {
        public string v1;
        public Io(string v1) : base("@v1=" + v1) {
            this.v1 = v1;
        }
    }
    public class Input : PrinterErrorFfi {
        public string v1;
        public Input(string v1) : base("@v1=" + v1) {
            this.v1 = v1;
        }
    }
    public class InvalidResponse : PrinterErrorFfi {
        public string v1;
        public InvalidResponse(string v1) : base("@v1=" + v1) {
            this.v1 = v1;
        }
    }
}

/// <summary>
/// Converts printer errors as an integer kind tag (1 Io, 2 Input, 3 InvalidResponse) followed by
/// the payload string. The class also implements CallStatusErrorHandler for this error type.
/// </summary>
class FfiConverterTypePrinterErrorFFI : FfiConverterRustBuffer<PrinterErrorFfi>, CallStatusErrorHandler<PrinterErrorFfi> {
    public static FfiConverterTypePrinterErrorFFI INSTANCE = new FfiConverterTypePrinterErrorFFI();

    /// <summary>
    /// The tag selects the subclass before the payload is read, so the string must follow the tag
    /// directly. An unknown tag throws InternalException and leaves the payload unread.
    /// </summary>
    public override PrinterErrorFfi Read(BigEndianStream stream) {
        var value = stream.ReadInt();
        return value switch {
            1 => new PrinterErrorFfi.Io(FfiConverterString.INSTANCE.Read(stream)),
            2 => new PrinterErrorFfi.Input(FfiConverterString.INSTANCE.Read(stream)),
            3 => new PrinterErrorFfi.InvalidResponse(FfiConverterString.INSTANCE.Read(stream)),
            _ => throw new InternalException(String.Format("invalid error value '{0}' in FfiConverterTypePrinterErrorFFI.Read()", value)),
        };
    }

    /// <summary>
    /// Each kind costs four bytes for the tag plus the payload size reported by FfiConverterString.
    /// A value matching none of the three type patterns, null included, falls to the default branch
    /// and throws.
    /// </summary>
    public override int AllocationSize(PrinterErrorFfi value) {
        switch (value) {
            case PrinterErrorFfi.Io error:
                return 4 + FfiConverterString.INSTANCE.AllocationSize(error.v1);
            case PrinterErrorFfi.Input error:
                return 4 + FfiConverterString.INSTANCE.AllocationSize(error.v1);
            case PrinterErrorFfi.InvalidResponse error:
                return 4 + FfiConverterString.INSTANCE.AllocationSize(error.v1);
            default:
                throw new InternalException(String.Format("invalid error value '{0}' in FfiConverterTypePrinterErrorFFI.AllocationSize()", value));
        }
    }

    /// <summary>
    /// Writes the same tags that Read expects, then the payload. Case order does not matter here
    /// because each case tests a distinct type.
    /// </summary>
    public override void Write(PrinterErrorFfi value, BigEndianStream stream) {
        switch (value) {
            case PrinterErrorFfi.Io error:
                stream.WriteInt(1);
                FfiConverterString.INSTANCE.Write(error.v1, stream);
                break;
            case PrinterErrorFfi.Input error:
                stream.WriteInt(2);
                FfiConverterString.INSTANCE.Write(error.v1, stream);
                break;
            case PrinterErrorFfi.InvalidResponse error:
                stream.WriteInt(3);
                FfiConverterString.INSTANCE.Write(error.v1, stream);
                break;
            default:
                throw new InternalException(String.Format("invalid error value '{0}' in FfiConverterTypePrinterErrorFFI.Write()", value));
        }
    }

}


/// <summary>
/// Printer command language. It is tagged 1 for EscPos and 2 for Fgl in the stream.
/// </summary>
public enum PrinterProtocol {
    EscPos,
    Fgl
}

class FfiConverterTypePrinterProtocol : FfiConverterRustBuffer<PrinterProtocol> {
    public static FfiConverterTypePrinterProtocol INSTANCE = new FfiConverterTypePrinterProtocol();

    public override PrinterProtocol Read(BigEndianStream stream) {
        var value = stream.ReadInt();
        return value switch {
            1 => PrinterProtocol.EscPos,
            2 => PrinterProtocol.Fgl,
            _ => throw new InternalException(String.Format("invalid enum value '{0}' in FfiConverterTypePrinterProtocol.Read()", value)),
        };
    }

    public override int AllocationSize(PrinterProtocol value) {
        return 4;
    }

    public override void Write(PrinterProtocol value, BigEndianStream stream) {
        switch (value) {
            case PrinterProtocol.EscPos: {
                stream.WriteInt(1);
                break;
            }
            case PrinterProtocol.Fgl: {
                stream.WriteInt(2);
                break;
            }
            default:
                throw new InternalException(String.Format("invalid enum value '{0}' in FfiConverterTypePrinterProtocol.Write()", value));
        }
    }
}

/// <summary>
/// Encodes a string that may be null as one flag byte, 0 for null and 1 for present. The string's
/// own encoding follows only when it is present.
/// </summary>
class FfiConverterOptionalString: FfiConverterRustBuffer<string?> {
    public static FfiConverterOptionalString INSTANCE = new FfiConverterOptionalString();

    public override string? Read(BigEndianStream stream) {
        // Any non-zero flag byte counts as present, not only 1.
        if (stream.ReadByte() == 0) {
            return null;
        }
        return FfiConverterString.INSTANCE.Read(stream);
    }

    /// <summary>
    /// Example: null takes 1 byte, and a present string takes 1 plus the size FfiConverterString
    /// reports for it.
    /// </summary>
    public override int AllocationSize(string? value) {
        if (value == null) {
            return 1;
        } else {
            return 1 + FfiConverterString.INSTANCE.AllocationSize(value);
        }
    }

    public override void Write(string? value, BigEndianStream stream) {
        if (value == null) {
            stream.WriteByte(0);
        } else {
            stream.WriteByte(1);
            FfiConverterString.INSTANCE.Write(value, stream);
        }
    }
}

/// <summary>
/// Converts an array of BluetoothDeviceInfo as an int count followed by each item's encoding in
/// array order.
/// </summary>
class FfiConverterSequenceTypeBluetoothDeviceInfo: FfiConverterRustBuffer<BluetoothDeviceInfo[]> {
    public static FfiConverterSequenceTypeBluetoothDeviceInfo INSTANCE = new FfiConverterSequenceTypeBluetoothDeviceInfo();

    public override BluetoothDeviceInfo[] Read(BigEndianStream stream) {
        var len = stream.ReadInt();
        // A zero count returns an empty array without creating a reader delegate. A negative count
        // makes the array creation below throw OverflowException.
        if (len == 0) {
            return [];
        }
        var result = new BluetoothDeviceInfo[len];
        Func<BigEndianStream, BluetoothDeviceInfo> readerFn = FfiConverterTypeBluetoothDeviceInfo.INSTANCE.Read;
        for (int i = 0; i < len; i++) {
            result[i] = readerFn(stream);
        }
        return result;
    }

    public override int AllocationSize(BluetoothDeviceInfo[] value) {
        var sizeForLength = 4;

        // A null array is counted as just the length field, matching Write, which emits a count of
        // 0 for null. Such a value therefore reads back as an empty array, not null.
        if (value == null) {
            return sizeForLength;
        }
        Func<BluetoothDeviceInfo, int> allocationSizeFn = FfiConverterTypeBluetoothDeviceInfo.INSTANCE.AllocationSize;
        // Example: three items whose encodings take 10, 12 and 8 bytes give 4 + 30 = 34.
        var sizeForItems = value.Sum(item => allocationSizeFn(item));
        return sizeForLength + sizeForItems;
    }

    public override void Write(BluetoothDeviceInfo[] value, BigEndianStream stream) {
        if (value == null) {
            stream.WriteInt(0);
            return;
        }

        // The count must come before the items because Read sizes its array from it before
        // decoding any item.
        stream.WriteInt(value.Length);
        Action<BluetoothDeviceInfo, BigEndianStream> writerFn = FfiConverterTypeBluetoothDeviceInfo.INSTANCE.Write;
        value.ForEach(item => writerFn(item, stream));
    }
}
}
