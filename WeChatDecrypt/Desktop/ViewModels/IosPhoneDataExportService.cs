using System.IO;
using System.Text.Json;
using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.ViewModels;

/// <summary>
/// The iPhone raw-JSON exports that the phone-data panels show. Each export file in the export
/// folder is one envelope: {"domain": "com.apple.…", "records": [{"id", "serialNumber",
/// "sourceRelativePath", "sourceTable", "sourceField", "sourceValue"}, …], plus the domain's own
/// arrays (contacts, recentCalls, conversations, assets, notes, recordings, events, reminders,
/// bookmarks)}. The newest file of a domain is the one shown.
/// </summary>
internal static class IosPhoneDataExportService
{
    public sealed record DomainExport(string Domain);

    /// <summary>One loaded envelope: its parsed root and the provenance records by id.</summary>
    public readonly record struct Envelope(
        string FilePath,
        string Domain,
        JsonElement Root,
        IReadOnlyList<IosPhoneDataSourceRecord> Records,
        IReadOnlyDictionary<string, IosPhoneDataSourceRecord> RecordById);

    public sealed record LoadedExports(IReadOnlyDictionary<string, Envelope?> LatestByDomain);

    public sealed record MergedExports(IReadOnlyList<string> Sources, IReadOnlyList<Envelope> Envelopes);

    /// <summary>The domains in the order the panels refresh them.</summary>
    public static readonly DomainExport[] DefaultExports =
    {
        new("com.apple.AddressBook"),
        new("com.apple.CallHistory"),
        new("com.apple.MobileSMS"),
        new("com.apple.mobileslideshow"),
        new("com.apple.mobilenotes"),
        new("com.apple.VoiceMemos"),
        new("com.apple.mobilecal"),
        new("com.apple.reminders"),
        new("com.apple.SafariBookmarks"),
    };

    /// <summary>The folder the exports are read from; tests point it elsewhere.</summary>
    public static string ExportDirectory { get; set; } =
        Path.Combine(global::Records.DataPaths.GetDataDirectory(), "ios-phone-data");

    /// <summary>The newest envelope of every default domain; a domain without a file maps to null.</summary>
    public static LoadedExports LoadIfPresent()
    {
        var latest = DefaultExports.ToDictionary(export => export.Domain, _ => (Envelope?)null, StringComparer.Ordinal);
        foreach (var envelope in LoadAll().OrderBy(envelope => File.GetLastWriteTimeUtc(envelope.FilePath)))
        {
            latest[envelope.Domain] = envelope;
        }

        return new LoadedExports(latest);
    }

    /// <summary>Every envelope in the export folder.</summary>
    public static MergedExports LoadMerged()
    {
        var envelopes = LoadAll();
        return new MergedExports(envelopes.Select(envelope => envelope.FilePath).ToList(), envelopes);
    }

    private static List<Envelope> LoadAll()
    {
        var envelopes = new List<Envelope>();
        if (!Directory.Exists(ExportDirectory))
        {
            return envelopes;
        }

        foreach (var path in Directory.EnumerateFiles(ExportDirectory, "*.json").Order(StringComparer.Ordinal))
        {
            JsonElement root;
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(path));
                root = document.RootElement.Clone();
            }
            catch (JsonException)
            {
                continue;
            }

            var domain = IosPhoneDataJsonHelper.StringValue(root, "domain");
            if (domain.Length == 0)
            {
                continue;
            }

            var records = new List<IosPhoneDataSourceRecord>();
            if (root.TryGetProperty("records", out var items) && items.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in items.EnumerateArray())
                {
                    records.Add(new IosPhoneDataSourceRecord
                    {
                        RecordIdentity = IosPhoneDataJsonHelper.StringValue(item, "id"),
                        ExportFilePath = path,
                        SerialNumber = IosPhoneDataJsonHelper.IntValue(item, "serialNumber"),
                        SourceRelativePath = IosPhoneDataJsonHelper.StringValue(item, "sourceRelativePath"),
                        SourceTable = IosPhoneDataJsonHelper.StringValue(item, "sourceTable"),
                        SourceField = IosPhoneDataJsonHelper.StringValue(item, "sourceField"),
                        SourceValueText = IosPhoneDataJsonHelper.StringValue(item, "sourceValue"),
                    });
                }
            }

            var byId = new Dictionary<string, IosPhoneDataSourceRecord>(StringComparer.Ordinal);
            foreach (var record in records)
            {
                byId[record.RecordIdentity] = record;
            }

            envelopes.Add(new Envelope(path, domain, root, records, byId));
        }

        return envelopes;
    }
}

/// <summary>
/// Serialises the replacements of the panels' bound collections, so two refreshes never clear
/// and refill the same collection at once.
/// </summary>
internal static class IosPhoneDataOperationGate
{
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>Runs the replacement alone; with skipWhenBusy it is dropped when another one is running.</summary>
    public static async Task RunReplacementAsync(Func<Task> replacement, bool skipWhenBusy = false)
    {
        if (skipWhenBusy)
        {
            if (!await Gate.WaitAsync(0))
            {
                return;
            }
        }
        else
        {
            await Gate.WaitAsync();
        }

        try
        {
            await replacement();
        }
        finally
        {
            Gate.Release();
        }
    }
}
