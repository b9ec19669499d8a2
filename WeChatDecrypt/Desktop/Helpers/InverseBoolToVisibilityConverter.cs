/*
 * Mirror of BoolToVisibilityConverter: true collapses the element, while false, null or a non-bool
 * value shows it. ConvertBack yields false only for Visible, so Hidden, Collapsed and
 * non-Visibility input become true.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace WeChatDecrypt.Desktop.Helpers;

public class InverseBoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool boolValue)
        {
            return boolValue ? Visibility.Collapsed : Visibility.Visible;
        }
        return Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is Visibility visibility)
        {
            return visibility != Visibility.Visible;
        }
        return true;
    }
}
