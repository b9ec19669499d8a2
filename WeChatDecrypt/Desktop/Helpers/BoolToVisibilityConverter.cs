/*
 * WPF binding converter that shows an element for true and collapses it for false, null or any
 * non-bool value. ConvertBack maps only Visible to true, so Hidden and Collapsed both become
 * false.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace WeChatDecrypt.Desktop.Helpers;

public class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool boolValue)
        {
            return boolValue ? Visibility.Visible : Visibility.Collapsed;
        }
        return Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is Visibility visibility)
        {
            return visibility == Visibility.Visible;
        }
        return false;
    }
}
