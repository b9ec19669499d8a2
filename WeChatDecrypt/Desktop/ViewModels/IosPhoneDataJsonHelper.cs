using System.Globalization;
using System.Text.Json;

namespace WeChatDecrypt.Desktop.ViewModels;

/// <summary>
/// Reads the fields of the iOS phone-data export JSON: text, counts and dates, each empty or zero
/// when the property is missing or of another kind.
/// </summary>
internal static class IosPhoneDataJsonHelper
{
    public static string StringValue(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.String => element.GetString() ?? string.Empty,
        JsonValueKind.Number => element.GetRawText(),
        JsonValueKind.True => bool.TrueString,
        JsonValueKind.False => bool.FalseString,
        _ => string.Empty,
    };

    public static string StringValue(JsonElement element, string propertyName) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(propertyName, out var value)
            ? StringValue(value)
            : string.Empty;

    public static int IntValue(JsonElement element, string propertyName)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(propertyName, out var value))
        {
            return 0;
        }

        return value.ValueKind switch
        {
            JsonValueKind.Number when value.TryGetInt32(out var number) => number,
            JsonValueKind.String when int.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) => parsed,
            _ => 0,
        };
    }

    /// <summary>An ISO date or Unix seconds, shown in local time; anything else is shown as written.</summary>
    public static string DateValue(JsonElement element, string propertyName)
    {
        var text = StringValue(element, propertyName);
        if (text.Length == 0)
        {
            return string.Empty;
        }

        if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds))
        {
            return DateTimeOffset.FromUnixTimeSeconds(seconds).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date)
            ? date.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
            : text;
    }
}
