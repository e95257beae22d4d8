/*
 * Maps a bound bool to Visible or Collapsed; any other value, null included, also gives Collapsed.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SODA_PLUS_MAIN.Views;

public class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool boolValue)
            return boolValue ? Visibility.Visible : Visibility.Collapsed;
        return Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Binding back from Visibility to bool is not supported.
        throw new NotSupportedException();
    }
}
