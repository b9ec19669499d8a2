using ZstdSharp;

namespace WeChatDecrypt.Recovery.Core.Compression;

/// <summary>
/// The zstd dictionaries found under the given folders, by dictionary id. A dictionary file is
/// recognised by its magic number (37 A4 30 EC) and carries its id in the next four bytes.
/// </summary>
public sealed class ZstdDictionaryCatalog : IDisposable
{
    private const uint DictionaryMagic = 0xEC30A437;
    private const long MaxDictionaryBytes = 16 * 1024 * 1024;

    private readonly Dictionary<uint, byte[]> dictionaries = new();
    private readonly Dictionary<uint, Decompressor> decompressors = new();

    public int Count => dictionaries.Count;

    /// <summary>
    /// Scans every file of the folders and their subfolders; unreadable files are skipped, and the
    /// first file of an id wins.
    /// </summary>
    public static ZstdDictionaryCatalog Discover(IEnumerable<string> roots)
    {
        var catalog = new ZstdDictionaryCatalog();
        foreach (var root in roots.Where(Directory.Exists))
        {
            foreach (var path in Directory.EnumerateFiles(root, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }))
            {
                try
                {
                    var info = new FileInfo(path);
                    if (info.Length < 8 || info.Length > MaxDictionaryBytes)
                        continue;
                    var header = new byte[8];
                    using (var stream = info.OpenRead())
                    {
                        if (stream.ReadAtLeast(header, 8, throwOnEndOfStream: false) < 8 || BitConverter.ToUInt32(header, 0) != DictionaryMagic)
                            continue;
                    }
                    catalog.dictionaries.TryAdd(BitConverter.ToUInt32(header, 4), File.ReadAllBytes(path));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
        return catalog;
    }

    public bool TryGetDictionary(uint dictionaryId, out byte[]? dictionary)
        => dictionaries.TryGetValue(dictionaryId, out dictionary);

    public byte[] DecompressWithDictionary(uint dictionaryId, byte[] frame)
    {
        if (!decompressors.TryGetValue(dictionaryId, out var decompressor))
        {
            if (!dictionaries.TryGetValue(dictionaryId, out var dictionary))
                throw new KeyNotFoundException("zstd dictionary " + dictionaryId + " is not in the catalog");
            decompressor = new Decompressor();
            decompressor.LoadDictionary(dictionary);
            decompressors[dictionaryId] = decompressor;
        }
        return decompressor.Unwrap(frame).ToArray();
    }

    public void Dispose()
    {
        foreach (var decompressor in decompressors.Values)
            decompressor.Dispose();
        decompressors.Clear();
    }
}

/// <summary>
/// Decompresses zstd frames made without a dictionary.
/// </summary>
public sealed class ZstdDecompressor : IDisposable
{
    private readonly Decompressor decompressor = new();

    /// <summary>Strict UTF-8: invalid bytes throw.</summary>
    public string DecompressToString(byte[] frame)
        => new System.Text.UTF8Encoding(false, true).GetString(decompressor.Unwrap(frame));

    public void Dispose() => decompressor.Dispose();
}
