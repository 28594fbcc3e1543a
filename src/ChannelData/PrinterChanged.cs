/*
 * Describes one printer's identity and capabilities as a value type with full value equality, so
 * two values compare field by field. Only PrinterUid is required and every other field is
 * nullable. Extensions is compared element by element, not by reference, and GetHashCode hashes
 * the same fields in the same order.
 */
namespace BrineRex.ChannelData;

public struct PrinterChanged : IEquatable<PrinterChanged>
{
    public required string PrinterUid { get; set; }
    public string? PrinterName { get; set; }
    public string? PrinterModel { get; set; }
    public string? PrinterType { get; set; }
    public double? NativeWidth { get; set; }
    public double? NativeHeight { get; set; }
    public double? NativeDpiX { get; set; }
    public double? NativeDpiY { get; set; }
    public bool? SupportsColor { get; set; }
    public string[]? Extensions { get; set; }

    /// <summary>
    /// Strings compare ordinally with ==, and nullable members match when both are null or both
    /// hold equal values.
    /// </summary>
    public bool Equals(PrinterChanged other)
    {
        return PrinterUid == other.PrinterUid
               && PrinterName == other.PrinterName
               && PrinterModel == other.PrinterModel
               && PrinterType == other.PrinterType
               && NativeWidth == other.NativeWidth
               && NativeHeight == other.NativeHeight
               && NativeDpiX == other.NativeDpiX
               && NativeDpiY == other.NativeDpiY
               && SupportsColor == other.SupportsColor
               && ExtensionsEqual(Extensions, other.Extensions);
    }

    public override bool Equals(object? obj) => obj is PrinterChanged other && Equals(other);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(PrinterUid);
        hash.Add(PrinterName);
        hash.Add(PrinterModel);
        hash.Add(PrinterType);
        hash.Add(NativeWidth);
        hash.Add(NativeHeight);
        hash.Add(NativeDpiX);
        hash.Add(NativeDpiY);
        hash.Add(SupportsColor);

        // Each element goes into the hash in order, so arrays that ExtensionsEqual accepts hash
        // alike. Null and empty arrays both add nothing and hash the same, even though Equals
        // tells them apart.
        if (Extensions != null)
        {
            foreach (var extension in Extensions)
            {
                hash.Add(extension);
            }
        }

        return hash.ToHashCode();
    }

    public static bool operator ==(PrinterChanged left, PrinterChanged right) => left.Equals(right);

    public static bool operator !=(PrinterChanged left, PrinterChanged right) => !(left == right);

    /// <summary>
    /// The same reference, including both null, counts as equal; one null or a length mismatch does
    /// not, e.g. null against an empty array is false.
    /// </summary>
    private static bool ExtensionsEqual(string[]? left, string[]? right)
    {
        if (ReferenceEquals(left, right))
        {
            return true;
        }

        if (left == null || right == null || left.Length != right.Length)
        {
            return false;
        }

        for (var i = 0; i < left.Length; i++)
        {
            if (left[i] != right[i])
            {
                return false;
            }
        }

        return true;
    }
}
