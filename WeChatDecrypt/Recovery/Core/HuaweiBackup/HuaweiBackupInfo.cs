/*
 * Holds the parsed description of an encrypted backup and the results of unpacking it.
 * HuaweiBackupInfo carries the key material, check message and file list, and each file entry
 * splits its check text into path and value pairs. The payload records report what extraction
 * produced and whether the password and content checks passed.
 */
namespace WeChatDecrypt.Recovery.Core.HuaweiBackup;

public sealed class HuaweiBackupInfo(byte[] pwKeySalt, byte[] ePerBackupKey, byte[] checkMsg, IReadOnlyList<HuaweiBackupFileEntry> files)
{
    private readonly byte[] _pwKeySalt = pwKeySalt;
    private readonly byte[] _ePerBackupKey = ePerBackupKey;
    private readonly byte[] _checkMsg = checkMsg;
    private readonly IReadOnlyList<HuaweiBackupFileEntry> _files = files;

    public byte[] PwKeySalt => _pwKeySalt;
    public byte[] EPerBackupKey => _ePerBackupKey;
    public byte[] CheckMsg => _checkMsg;
    public IReadOnlyList<HuaweiBackupFileEntry> Files => _files;
    public int? TypeAttach { get; init; }

    /// <summary>
    /// True only when both the salt and the wrapped key are empty; an empty salt alone does not
    /// count.
    /// </summary>
    public bool IsDirectPasswordMode => PwKeySalt.Length == 0 && EPerBackupKey.Length == 0;
}

public sealed class HuaweiBackupFileEntry(string name, string table, byte[] encMsgV3)
{
    /// <summary>
    /// A check value must be exactly this many hex characters to be accepted.
    /// </summary>
    private const int CheckValueLength = 128;

    private static readonly string[] CheckMsgV3Separators = [Resources.Messages.aZg()];

    private readonly string _name = name;
    private readonly string _table = table;
    private readonly byte[] _encMsgV3 = encMsgV3;

    public string Name => _name;
    public string Table => _table;
    public byte[] EncMsgV3 => _encMsgV3;
    public string? CheckMsgV3 { get; init; }

    public static IReadOnlyList<(string? RelativePath, string Value)> TryParseCheckMsgV3Entries(string? checkMsgV3)
    {
        // Null and whitespace-only input both end up as an empty list.
        string trimmed = checkMsgV3?.Trim() ?? string.Empty;
        List<(string?, string)> parsed = [];
        if (trimmed.Length == 0)
        {
            return parsed.AsReadOnly();
        }

        // A lone 128-hex-digit string counts as one value with no path, and it is returned in
        // lowercase.
        if (trimmed.Length == CheckValueLength && IsHexString(trimmed))
        {
            parsed.Add((null, trimmed.ToLowerInvariant()));
            return parsed.AsReadOnly();
        }

        // Otherwise each piece must read as value, underscore, path. For example, "<128
        // hex>_db/a.db" has its first underscore at index 128, which gives the path "db/a.db".
        string[] split = trimmed.Split(CheckMsgV3Separators, StringSplitOptions.None);
        foreach (string s in split)
        {
            string item = s.Trim();
            int separator = item.IndexOf('_');
            // A piece is dropped without error if its first underscore is anywhere else, its path
            // is empty, or its value is not hex.
            if (separator == CheckValueLength)
            {
                string candidate = item[..separator];
                string relativePath = item[(separator + 1)..];
                if (relativePath.Length > 0 && IsHexString(candidate))
                {
                    parsed.Add((relativePath, candidate.ToLowerInvariant()));
                }
            }
        }

        return parsed.AsReadOnly();
    }

    private static bool IsHexString(string value)
    {
        foreach (char ch in value)
        {
            // Both letter cases pass here, and the parser lowercases the value afterwards.
            if (!Uri.IsHexDigit(ch))
            {
                return false;
            }
        }

        return true;
    }
}

public sealed record HuaweiDecryptedPayload(string RelativePath, long Bytes);

public sealed record HuaweiPayloadExtractionResult(
    string RootPath,
    IReadOnlyList<HuaweiDecryptedPayload> Files,
    long TotalBytes,
    bool PasswordVerified,
    bool ContentAuthenticated)
{
    public int ExpandedArchives { get; init; }
    public int ExpandedFiles { get; init; }
    public IReadOnlyList<string> ExpandedRoots { get; init; } = Array.Empty<string>();
    public HuaweiBackupKeyVersion KeyVersion { get; init; } = HuaweiBackupKeyVersion.V3;
    public int SkippedIncompatibleEntries { get; init; }
}
