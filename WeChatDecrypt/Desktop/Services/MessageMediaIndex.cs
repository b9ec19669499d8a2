using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// Holds the three per-account media indexes side by side. The counts below only pass through for
/// reporting. Some values appear under two names, so both names of a pair always match.
/// </summary>
public sealed class MessageMediaIndex
{
    private readonly MessageImageResourceIndex images;
    private readonly VoiceMediaIndex voices;
    private readonly MessageFileMediaIndex files;

    private MessageMediaIndex(
        MessageImageResourceIndex images,
        VoiceMediaIndex voices,
        MessageFileMediaIndex files)
    {
        this.images = images;
        this.voices = voices;
        this.files = files;
    }

    public MessageImageResourceIndex Images => images;
    public VoiceMediaIndex Voices => voices;
    public MessageFileMediaIndex Files => files;

    public int ImageResourceCount => images.ResourceCount;
    public int ImageFileCount => images.MappedCount;
    public int VoiceResourceCount => voices.RawCount;
    public int VoiceFileCount => voices.ExportedCount;

    public int ImageRawCount => images.RawCount;
    public int ImageParsedCount => images.ParsedCount;
    public int ImageRejectedCount => images.RejectedCount;
    public int ImageMappedCount => images.MappedCount;
    public int ImageHardlinkMappedCount => images.HardlinkMappedCount;
    public int ImageFallbackMappedCount => images.FallbackMappedCount;
    public IReadOnlyDictionary<string, int> ImageRejectionReasons => images.RejectionReasons;

    public int VoiceRawCount => voices.RawCount;
    public int VoiceParsedCount => voices.ParsedCount;
    public int VoiceRejectedCount => voices.RejectedCount;
    public int VoiceExportedCount => voices.ExportedCount;
    public IReadOnlyDictionary<string, int> VoiceRejectionReasons => voices.RejectionReasons;

    public int VideoResourceCount => files.VideoResourceCount;
    public int VideoMappedCount => files.VideoMappedCount;
    public int VideoFileScannedCount => files.VideoFileScannedCount;
    public int FileScannedCount => files.FileScannedCount;

    public static Task<MessageMediaIndex> CreateAsync(
        string decryptedResourceDatabase,
        string accountDirectory,
        CancellationToken cancellationToken = default)
        => CreateAsync(
            decryptedResourceDatabase,
            accountDirectory,
            decryptedMediaDatabase: null,
            voiceOutputDirectory: null,
            cancellationToken);

    public static async Task<MessageMediaIndex> CreateAsync(
        string decryptedResourceDatabase,
        string accountDirectory,
        string? decryptedMediaDatabase,
        string? voiceOutputDirectory,
        CancellationToken cancellationToken = default)
    {
        return await CreateAsync(
            decryptedResourceDatabase,
            accountDirectory,
            decryptedMediaDatabase,
            voiceOutputDirectory,
            hardlinkRecords: null,
            cancellationToken);
    }

    /// <summary>
    /// This is the full overload; the shorter ones pass null for the media database, the voice
    /// output directory and the hardlink records. The image and file indexes read the same resource
    /// database and account directory, while voices use only the media database.
    /// </summary>
    public static async Task<MessageMediaIndex> CreateAsync(
        string? decryptedResourceDatabase,
        string accountDirectory,
        string? decryptedMediaDatabase,
        string? voiceOutputDirectory,
        IReadOnlyList<HardlinkMediaRecord>? hardlinkRecords,
        CancellationToken cancellationToken = default)
    {
        var imagesTask = MessageImageResourceIndex.CreateAsync(
            decryptedResourceDatabase,
            accountDirectory,
            hardlinkRecords,
            cancellationToken);
        var voicesTask = VoiceMediaIndex.CreateAsync(
            decryptedMediaDatabase,
            voiceOutputDirectory,
            cancellationToken);
        var filesTask = MessageFileMediaIndex.CreateAsync(
            decryptedResourceDatabase,
            accountDirectory,
            cancellationToken);
        // The three builds run at once and share one token. If any of them fails or is cancelled,
        // WhenAll throws and no index is returned. After it, awaiting each finished task only
        // unwraps its result.
        await Task.WhenAll(imagesTask, voicesTask, filesTask);
        return new MessageMediaIndex(await imagesTask, await voicesTask, await filesTask);
    }

    public void Enrich(MessageInfo message)
    {
        // Type 34 goes to voices and 43 or 49 to files. Every other type, including messages with
        // no media, reaches the image index, so a new media type lands there unless it gets its
        // own branch.
        if (message.MessageType == 34)
        {
            voices.Enrich(message);
        }
        else if (message.MessageType is 43 or 49)
        {
            files.Enrich(message);
        }
        else
        {
            images.Enrich(message);
        }
    }
}
