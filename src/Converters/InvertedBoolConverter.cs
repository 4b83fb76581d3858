using System.Globalization;

namespace PC.doc_Connect_Maui.Converters;

/// <summary>
/// Binds a control to the opposite of a bool, e.g. a button enabled while no search runs.
/// </summary>
public class InvertedBoolConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is bool b ? !b : value;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is bool b ? !b : value;
}
