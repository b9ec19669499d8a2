using System.Globalization;
using System.Windows.Data;

namespace WeChatDecrypt.Desktop.Views;

/// <summary>
/// Flips bools both ways; a null or non-bool source converts to true.
/// </summary>
public sealed class InverseBooleanConverter : IValueConverter
{
    // 调用 Convert 执行这段逻辑。
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // 非布尔值视为 true，布尔值取反。
        return value is not bool b || !b;
    }

    // 调用 ConvertBack 执行这段逻辑。
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // 如果 b 满足要求，就这里处理。
        if (value is not bool b)
        {
            // 返回 Binding.DoNothing，把当前流程的结果交回给调用方继续往下走。
            return Binding.DoNothing;
        }


        // True maps back to false and false to true; a non-bool leaves the source unchanged.
        return !b;
    }
}
