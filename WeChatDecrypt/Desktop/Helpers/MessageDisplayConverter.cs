/*
 * Lets XAML bind any piece of a message's display through one converter. The ConverterParameter
 * names the piece, and the converter forwards to the matching MessageDisplayFormatter call. Text
 * pieces come back as strings, with null turned into an empty string, and the Has... pieces come
 * back as Visibility. IsNotMobileBackupMessage and HasMediaBubble return their formatter result
 * unconverted. Bindings are one-way only, since ConvertBack throws.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Helpers;

public class MessageDisplayConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not MessageInfo message)
        {
            // With no message, parameters ending in Visibility or starting with Has get Collapsed
            // and every other parameter gets an empty string.
            return parameter is string s && (s.EndsWith("Visibility", StringComparison.Ordinal)
                                             || s.StartsWith("Has", StringComparison.Ordinal))
                ? Visibility.Collapsed
                : string.Empty;
        }

        // An unknown or null parameter gives an empty string here, even for a name ending in
        // Visibility, unlike the no-message branch above.
        return (parameter as string) switch
        {
            "Title" => MessageDisplayFormatter.GetTitle(message),
            "Subtitle" => MessageDisplayFormatter.GetSubtitle(message) ?? string.Empty,
            "Detail" => MessageDisplayFormatter.GetDetail(message) ?? string.Empty,
            "SystemText" => MessageDisplayFormatter.GetSystemText(message),
            "ReferQuoteText" => MessageDisplayFormatter.GetReferQuoteText(message) ?? string.Empty,
            "HasReferQuote" => Bool(MessageDisplayFormatter.GetReferQuote(message) != null),
            "ImagePath" => MessageDisplayFormatter.GetImagePath(message) ?? string.Empty,
            "ImageActionLabel" => MessageDisplayFormatter.GetImageActionLabel(message),
            "IsNotMobileBackupMessage" => !MessageDisplayFormatter.IsMobileWechatBackupMessage(message),
            "VideoThumbPath" => MessageDisplayFormatter.GetVideoThumbnailPath(message) ?? string.Empty,
            "MediaDetail" => MessageDisplayFormatter.GetMediaDetailText(message) ?? string.Empty,
            "MediaStatus" => MessageDisplayFormatter.GetMediaStatusText(message) ?? string.Empty,
            "HasMediaBubble" => MessageDisplayFormatter.HasOpenableMedia(message),
            "HasSubtitle" => Bool(MessageDisplayFormatter.GetSubtitle(message) != null),
            "HasDetail" => Bool(MessageDisplayFormatter.GetDetail(message) != null),
            "HasImage" => Bool(MessageDisplayFormatter.GetImagePath(message) != null),
            "HasNoImage" => Bool(MessageDisplayFormatter.GetImagePath(message) == null),
            "HasVideoThumb" => Bool(MessageDisplayFormatter.GetVideoThumbnailPath(message) != null),
            "HasMediaDetail" => Bool(MessageDisplayFormatter.GetMediaDetailText(message) != null),
            "HasMediaStatus" => Bool(MessageDisplayFormatter.GetMediaStatusText(message) != null),
            "HasMediaOriginalImage" => Bool(MessageDisplayFormatter.GetOriginalImagePath(message) != null),
            _ => string.Empty
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();

    /// <summary>
    /// Maps a condition to Visible or Collapsed, never Hidden, so hidden elements take no layout
    /// space.
    /// </summary>
    private static object Bool(bool value) =>
        value ? Visibility.Visible : Visibility.Collapsed;
}
