/*
 * Turns a JSON manifest into checked override entries and merges them into a built-in catalog of
 * downloadable asset descriptors. ParseJson reads and checks each asset object, then hands the
 * list to the constructor, which repeats the id and base URL checks so that manifests built in
 * code follow the same rules. ApplyManifest matches entries to catalog items by exact id and
 * resolves each override location to an absolute URL through ResolveUrl and the validation
 * helpers. It fills only the fields an entry supplies, keeps catalog order, and fails the whole
 * merge when any entry id is absent from the catalog.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace WeChatDecrypt.Recovery.Core.Packaging.OnDemandAssets;

/// <summary>
/// Declarative overrides for on-demand assets. A matching entry can replace the
/// package-time source as well as the published URL, integrity, and expected size.
/// </summary>
public sealed class OnDemandAssetManifest
{
    /// <summary>
    /// Every entry is checked before anything is stored, so the first null, unsafe or repeated id
    /// throws and no manifest object exists; ids compare ordinally, so "Foo" and "foo" count as
    /// different ids.
    /// </summary>
    public OnDemandAssetManifest(
        IReadOnlyList<OnDemandAssetManifestEntry> entries,
        string? baseUrl = null)
    {
        ArgumentNullException.ThrowIfNull(entries);

        var normalized = new List<OnDemandAssetManifestEntry>(entries.Count);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            if (entry is null)
            {
                throw new ArgumentException("Manifest entries cannot be null.", nameof(entries));
            }

            if (!OnDemandAssetValidation.IsSafeAssetId(entry.Id))
            {
                throw new ArgumentException("Invalid asset manifest id: " + entry.Id, nameof(entries));
            }

            if (!seen.Add(entry.Id))
            {
                throw new ArgumentException("Duplicate asset manifest id: " + entry.Id, nameof(entries));
            }

            normalized.Add(entry);
        }

        if (!string.IsNullOrWhiteSpace(baseUrl) &&
            !OnDemandAssetValidation.IsAbsoluteHttpUri(baseUrl.Trim()))
        {
            throw new ArgumentException("Manifest baseUrl must be an absolute HTTP(S) URL.", nameof(baseUrl));
        }

        // The list is wrapped as read-only and normalized is not reachable elsewhere, so Entries
        // cannot change after construction.
        Entries = new System.Collections.ObjectModel.ReadOnlyCollection<OnDemandAssetManifestEntry>(normalized);
        BaseUrl = string.IsNullOrWhiteSpace(baseUrl) ? null : baseUrl.Trim();
    }

    public IReadOnlyList<OnDemandAssetManifestEntry> Entries { get; }

    public string? BaseUrl { get; }

    public static OnDemandAssetManifest ParseJson(string json)
    {
        // Empty or whitespace input fails here with a plain message instead of a JSON reader
        // error.
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new ArgumentException("Manifest JSON is empty.", nameof(json));
        }

        JsonDocument document;
        try
        {
            // Syntax errors, comments, trailing commas and nesting deeper than 16 levels all
            // surface as JsonException and are rethrown as ArgumentException, so callers catch one
            // exception type.
            document = JsonDocument.Parse(json, JsonOptions);
        }
        catch (JsonException exception)
        {
            throw new ArgumentException("Invalid asset manifest JSON: " + exception.Message, nameof(json), exception);
        }

        // The document holds pooled memory, so it is disposed on every path, including the throws
        // inside the loop.
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw new ArgumentException("Asset manifest root must be an object.", nameof(json));
            }

            // baseUrl is optional and arrives trimmed or null; its URL format is checked later by
            // the constructor.
            var baseUrl = ReadOptionalString(root, "baseUrl");
            if (!root.TryGetProperty("assets", out var assets) || assets.ValueKind != JsonValueKind.Array)
            {
                throw new ArgumentException("Asset manifest requires an assets array.", nameof(json));
            }

            var entries = new List<OnDemandAssetManifestEntry>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // index counts array positions for error messages; it advances only after an entry is
            // accepted, and every rejection throws, so it always names the current element.
            var index = 0;
            foreach (var assetElement in assets.EnumerateArray())
            {
                if (assetElement.ValueKind != JsonValueKind.Object)
                {
                    throw new ArgumentException($"Manifest asset #{index} must be an object.", nameof(json));
                }

                var id = ReadOptionalString(assetElement, "id");
                if (!OnDemandAssetValidation.IsSafeAssetId(id))
                {
                    throw new ArgumentException($"Manifest asset #{index} has an invalid id.", nameof(json));
                }

                // The null-forgiving operator holds because IsSafeAssetId returns false for null;
                // catching the duplicate here gives a message with the array position.
                if (!seen.Add(id!))
                {
                    throw new ArgumentException($"Manifest asset #{index} duplicates id {id}.", nameof(json));
                }

                var url = ReadOptionalString(assetElement, "url");
                var relativePath = ReadOptionalString(assetElement, "relativePath");
                var sha256 = ReadOptionalString(assetElement, "sha256");
                var target = ReadOptionalString(assetElement, "relativeTargetPath");
                var maxBytes = ReadOptionalInt64(assetElement, "maxBytes", index, json);
                var estimated = ReadOptionalInt64(assetElement, "estimatedSizeBytes", index, json);
                // url and relativePath are alternative sources, so having both is ambiguous;
                // having neither keeps the catalog URL. Blank strings were already read as null,
                // so "url": "" counts as absent.
                if (url is not null && relativePath is not null)
                {
                    throw new ArgumentException($"Manifest asset {id} cannot define both url and relativePath.", nameof(json));
                }

                if (!string.IsNullOrWhiteSpace(sha256) && !OnDemandAssetValidation.IsValidSha256Hex(sha256))
                {
                    throw new ArgumentException($"Manifest asset {id} has an invalid sha256 value.", nameof(json));
                }

                if (target is not null && !OnDemandAssetValidation.IsSafeRelativeTargetPath(target))
                {
                    throw new ArgumentException($"Manifest asset {id} has an invalid relativeTargetPath.", nameof(json));
                }

                // Absent sizes stay null so the catalog value survives in ApplyManifest;
                // "maxBytes": 0 throws, while "maxBytes": null keeps the catalog limit.
                if ((maxBytes.HasValue && maxBytes.Value <= 0) ||
                    (estimated.HasValue && estimated.Value <= 0))
                {
                    throw new ArgumentException($"Manifest asset {id} has a non-positive size value.", nameof(json));
                }

                // The blank-to-null mapping keeps the entry fields null rather than empty, which
                // lets the ?? merge in ApplyManifest fall back to catalog values.
                entries.Add(new OnDemandAssetManifestEntry(
                    id!,
                    url,
                    relativePath,
                    string.IsNullOrWhiteSpace(sha256) ? null : sha256.Trim(),
                    maxBytes,
                    estimated,
                    string.IsNullOrWhiteSpace(target) ? null : target.Trim()));
                index++;
            }

            return new OnDemandAssetManifest(entries, baseUrl);
        }
    }

    /// <summary>
    /// Applies only overrides that match known catalog ids. Unknown ids fail closed so a
    /// typo cannot silently keep an unverified or stale download source.
    /// </summary>
    public static IReadOnlyList<OnDemandAssetDescriptor> ApplyManifest(
        IReadOnlyList<OnDemandAssetDescriptor> baseCatalog,
        OnDemandAssetManifest manifest,
        string? baseUrlOverride = null)
    {
        ArgumentNullException.ThrowIfNull(baseCatalog);
        ArgumentNullException.ThrowIfNull(manifest);

        var effectiveBaseUrl = string.IsNullOrWhiteSpace(baseUrlOverride)
            ? manifest.BaseUrl
            : baseUrlOverride.Trim();
        if (!string.IsNullOrWhiteSpace(effectiveBaseUrl) &&
            !OnDemandAssetValidation.IsAbsoluteHttpUri(effectiveBaseUrl))
        {
            throw new ArgumentException("Manifest base URL must be an absolute HTTP(S) URL.", nameof(baseUrlOverride));
        }

        // Ids are already unique, so assignment never drops an entry; the dictionary gives one
        // lookup per catalog item.
        var byId = new Dictionary<string, OnDemandAssetManifestEntry>(StringComparer.Ordinal);
        foreach (var entry in manifest.Entries)
        {
            byId[entry.Id] = entry;
        }

        var resolved = new List<OnDemandAssetDescriptor>(baseCatalog.Count);
        foreach (var asset in baseCatalog)
        {
            if (asset is null)
            {
                throw new ArgumentException("Base asset catalog contains a null descriptor.", nameof(baseCatalog));
            }

            // Catalog items without an override pass through unchanged and keep their position.
            if (!byId.TryGetValue(asset.Id, out var entry))
            {
                resolved.Add(asset);
                continue;
            }

            // Starts from the catalog URL; url wins over relativePath, and an entry with neither
            // only changes the other fields.
            var downloadUrl = asset.DownloadUrl;
            if (!string.IsNullOrWhiteSpace(entry.Url))
            {
                // url may itself be relative; ResolveUrl returns absolute http(s) values as they
                // are and combines anything else with the base.
                downloadUrl = ResolveUrl(entry.Url, effectiveBaseUrl, asset.Id);
            }
            else if (!string.IsNullOrWhiteSpace(entry.RelativePath))
            {
                if (string.IsNullOrWhiteSpace(effectiveBaseUrl))
                {
                    throw new ArgumentException(
                        "Asset " + asset.Id + " uses relativePath but no manifest/base URL was supplied.",
                        nameof(manifest));
                }

                downloadUrl = ResolveUrl(entry.RelativePath, effectiveBaseUrl, asset.Id);
            }

            // The with expression copies the record, and each ?? keeps the catalog value where the
            // entry left a field null, so an entry giving only sha256 changes nothing else.
            var updated = asset with
            {
                RelativeTargetPath = entry.RelativeTargetPath ?? asset.RelativeTargetPath,
                DownloadUrl = downloadUrl,
                ExpectedSha256 = entry.Sha256 ?? asset.ExpectedSha256,
                MaxBytes = entry.MaxBytes ?? asset.MaxBytes,
                EstimatedSizeBytes = entry.EstimatedSizeBytes ?? asset.EstimatedSizeBytes
            };

            // Checked on the merged record, so a catalog path that an overridden asset keeps must
            // also pass; assets without an override are not checked.
            if (!OnDemandAssetValidation.IsSafeRelativeTargetPath(updated.RelativeTargetPath))
            {
                throw new ArgumentException(
                    "Manifest produces an unsafe relative target path for asset " + asset.Id + ".",
                    nameof(manifest));
            }

            if (!string.IsNullOrWhiteSpace(updated.ExpectedSha256) &&
                !OnDemandAssetValidation.IsValidSha256Hex(updated.ExpectedSha256))
            {
                throw new ArgumentException("Manifest produces an invalid sha256 for asset " + asset.Id + ".", nameof(manifest));
            }

            resolved.Add(updated);
        }

        // Runs after the merge, so one unknown id fails the call even when every known override
        // resolved; each id is matched by a linear scan of the catalog.
        foreach (var id in byId.Keys)
        {
            var knownAsset = false;
            foreach (var asset in baseCatalog)
            {
                if (string.Equals(asset.Id, id, StringComparison.Ordinal))
                {
                    knownAsset = true;
                    break;
                }
            }

            if (!knownAsset)
            {
                throw new ArgumentException("Manifest references unknown on-demand asset: " + id, nameof(manifest));
            }
        }

        return new System.Collections.ObjectModel.ReadOnlyCollection<OnDemandAssetDescriptor>(resolved);
    }

    private static string ResolveUrl(string location, string? baseUrl, string assetId)
    {
        var trimmed = location.Trim();
        if (OnDemandAssetValidation.IsAbsoluteHttpUri(trimmed))
        {
            return trimmed;
        }

        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            throw new ArgumentException("Manifest relative URL requires baseUrl for asset " + assetId + ".", nameof(location));
        }

        if (!OnDemandAssetValidation.TryCombineUrl(baseUrl, trimmed, out var combined))
        {
            throw new ArgumentException(
                "Manifest cannot resolve asset " + assetId + " against base URL: " + location,
                nameof(location));
        }

        // combined is set whenever TryCombineUrl returns true; AbsoluteUri yields the escaped
        // absolute form.
        return combined!.AbsoluteUri;
    }

    /// <summary>
    /// Missing, null, blank and whitespace-only values all read as null, and other strings come
    /// back trimmed; a non-string value such as a number throws, naming the property but not the
    /// asset index.
    /// </summary>
    private static string? ReadOptionalString(JsonElement element, string property)
    {
        if (!element.TryGetProperty(property, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        if (value.ValueKind != JsonValueKind.String)
        {
            throw new ArgumentException("Manifest property " + property + " must be a string.", "json");
        }

        var text = value.GetString();
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }

    /// <summary>
    /// Accepts JSON numbers that fit a long with no fractional part, so 1.5, the string "10" or a
    /// value beyond the long range all throw; json is used only for its name in the exception.
    /// </summary>
    private static long? ReadOptionalInt64(JsonElement element, string property, int index, string json)
    {
        if (!element.TryGetProperty(property, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out var parsed))
        {
            throw new ArgumentException(
                $"Manifest asset #{index} property {property} must be an integer.",
                nameof(json));
        }

        return parsed;
    }

    /// <summary>
    /// Strict parsing turns comments and trailing commas into errors; a depth of 16 covers the
    /// root, the assets array and each flat asset object.
    /// </summary>
    private static readonly JsonDocumentOptions JsonOptions = new()
    {
        AllowTrailingCommas = false,
        CommentHandling = JsonCommentHandling.Disallow,
        MaxDepth = 16
    };
}
