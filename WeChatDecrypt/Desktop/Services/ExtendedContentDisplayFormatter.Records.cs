using System.Text.Json;
using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// The record-level formatting that the main view model's extended-content page uses: the shown
/// title and summary, the indented payload and which source tables count as technical.
/// </summary>
public static partial class ExtendedContentDisplayFormatter
{
    /// <summary>The title and summary shown for one record.</summary>
    public readonly record struct DisplayText(string Title, string Summary);

    /// <summary>The record's own title and summary with HTML removed and raw ids replaced by display names.</summary>
    public static DisplayText Format(ExtendedContentRecord record, IReadOnlyDictionary<string, string> displayNames)
    {
        var title = NormalizeHtmlText(record.Title) ?? string.Empty;
        var summary = NormalizeHtmlText(record.Summary) ?? string.Empty;
        return new DisplayText(ResolveDisplayName(title, displayNames), summary);
    }

    /// <summary>The payload JSON indented for reading; text that is not JSON is returned as it is.</summary>
    public static string FormatPayloadForDisplay(string? payloadJson)
    {
        if (string.IsNullOrWhiteSpace(payloadJson))
        {
            return string.Empty;
        }

        try
        {
            using var document = JsonDocument.Parse(payloadJson);
            return JsonSerializer.Serialize(document.RootElement, new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            });
        }
        catch (JsonException)
        {
            return payloadJson;
        }
    }

    /// <summary>Rows of the auxiliary modules (service chats, WeClaw, group solitaire) are technical records.</summary>
    public static bool IsTechnicalRecord(ExtendedContentDomain domain, string sourceTable) =>
        domain is ExtendedContentDomain.BizChat or ExtendedContentDomain.WeClaw or ExtendedContentDomain.Solitaire;
}
