/*
 * Avalonia converter that turns a TimeFrameType into a Polish label for the current or previous
 * month. Any other enum value or non-enum input gives an empty string, and converting back throws
 * NotSupportedException.
 */
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace Pridedor.Models;

public class TimeFrameToFilterNameConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is TimeFrameType timeFrameType)
        {
            return timeFrameType switch
            {
                TimeFrameType.CurrentMonth => "Bieżący miesiąc",
                TimeFrameType.PreviousMonth => "Poprzedni miesiąc",
                _ => ""
            };
        }
        return string.Empty;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
