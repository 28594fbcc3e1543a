/*
 * Turns true into false and false into true for bindings such as "not shared".
 */
using System.Globalization;

namespace BrineRex.Converter;

public class InvertedBoolConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;
}
