/*
 * Turns BACnet object type values from bindings into enum member names for display, and parses
 * such names back into raw unsigned numbers.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using ElviZo.Contracts.Sources.Bacnet;

namespace Norrelio.Converters;

/// <summary>
/// Converts BACnet object type values (raw numbers or BacnetObjectTypes)
/// into readable strings.
/// </summary>
public class BacnetObjectTypeConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is uint rawUint)
        {
            return ((BacnetObjectTypes)rawUint).ToString();
        }
        
        if (value is int rawInt)
        {
            // A negative int is reinterpreted bit for bit, so -1 becomes 4294967295; numbers
            // without a named member print as plain digits.
            return ((BacnetObjectTypes)(uint)rawInt).ToString();
        }

        if (value is BacnetObjectTypes enumVal)
        {
            return enumVal.ToString();
        }

        // Other values pass through unchanged and null shows as empty.
        return value ?? string.Empty;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is string str && Enum.TryParse<BacnetObjectTypes>(str, out var parsed))
        {
            return (uint)parsed;
        }
        return 0;
    }
}
