using System.IO;
using System.Text.Json;
using WeChatDecrypt.Recovery.Core.Packaging.OnDemandAssets;

namespace WeChatDecrypt.Desktop.ViewModels;

/// <summary>The downloadable assets the program knows: the Whisper base speech model.</summary>
internal static class OnDemandAssetCatalog
{
    /// <summary>
    /// No download source is built in: the settings file or the environment variable names it,
    /// together with its SHA-256.
    /// </summary>
    public static readonly OnDemandAssetDescriptor WhisperBaseModel = new(
        "whisper-ggml-base",
        "Whisper base",
        OnDemandAssetCategory.Model,
        "models",
        "ggml-base.bin",
        string.Empty,
        null,
        148L * 1024 * 1024,
        256L * 1024 * 1024,
        "MIT",
        "WECHATDECRYPT_WHISPER_BASE_URL");

    public static IReadOnlyList<OnDemandAssetDescriptor> All { get; } = new[] { WhisperBaseModel };
}

/// <summary>
/// The download settings of the on-demand assets, read from ondemand-assets.json in the data
/// folder: {"manifestUrl", "baseUrl", "whisperBaseUrl", "whisperBaseSha256"}; a missing file or
/// field leaves that setting empty.
/// </summary>
internal sealed class OnDemandAssetSettings
{
    public string? ManifestUrl { get; init; }
    public string? BaseUrl { get; init; }
    public string? WhisperBaseUrl { get; init; }
    public string? WhisperBaseSha256 { get; init; }

    public static string SettingsFilePath => Path.Combine(global::Records.DataPaths.GetDataDirectory(), "ondemand-assets.json");

    public static OnDemandAssetSettings Load()
    {
        if (!File.Exists(SettingsFilePath))
        {
            return new OnDemandAssetSettings();
        }

        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(SettingsFilePath));
            var root = document.RootElement;
            string? Read(string name) => IosPhoneDataJsonHelper.StringValue(root, name) is { Length: > 0 } value ? value : null;
            return new OnDemandAssetSettings
            {
                ManifestUrl = Read("manifestUrl"),
                BaseUrl = Read("baseUrl"),
                WhisperBaseUrl = Read("whisperBaseUrl"),
                WhisperBaseSha256 = Read("whisperBaseSha256"),
            };
        }
        catch (JsonException)
        {
            return new OnDemandAssetSettings();
        }
    }

    /// <summary>The catalog's Whisper entry with the source and hash these settings (or its environment variable) give.</summary>
    public OnDemandAssetDescriptor CreateWhisperBaseAsset()
    {
        var asset = OnDemandAssetCatalog.WhisperBaseModel;
        var url = Environment.GetEnvironmentVariable(asset.EnvironmentOverrideVar) ?? WhisperBaseUrl ?? asset.DownloadUrl;
        return asset with { DownloadUrl = url, ExpectedSha256 = WhisperBaseSha256 ?? asset.ExpectedSha256 };
    }
}
