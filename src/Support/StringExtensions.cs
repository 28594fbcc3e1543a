/*
 * Parsing helpers for the printer forms: a fallback for empty entries and a float parser that
 * takes a comma or a point as decimal mark ("203,2" and "203.2" both give 203.2).
 */
using System.Globalization;

namespace BrineRex.Support;

public static class StringExtensions
{
    public static string DefaultIfEmpty(this string value, string fallback) =>
        string.IsNullOrEmpty(value) ? fallback : value;

    public static bool TrySafeParseFloat(this string value, out float result) =>
        float.TryParse(value.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out result);

    public static float SafeParseFloat(this string value) =>
        value.TrySafeParseFloat(out var result) ? result : throw new FormatException($"not a number: {value}");
}
