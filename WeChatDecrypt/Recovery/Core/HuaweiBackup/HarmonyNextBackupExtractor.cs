/*
 * Reads a backup's JSON manifest, matches the modules it lists against module folders on disk, and
 * extracts each selected module below a destination folder. Each module's archive parts and each
 * file named in its list entry are read whole into memory and decrypted with AES-GCM keys derived
 * through PBKDF2. ExtractModules drives the run: it derives one master key from the password,
 * derives a per-module key from that, and hands each module folder to ExtractModuleInto, which
 * unpacks plain or gzip-wrapped tar parts itself. One ExtractionWriter is shared by all modules,
 * so the file and byte limits and the reported counts span the whole run. Keys and decrypted
 * buffers are zeroed after use.
 */
using System;
using System.Buffers;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace WeChatDecrypt.Recovery.Core.HuaweiBackup;

/// <summary>Extracts Huawei Backup's HarmonyNext encrypted, TAR and nested-GZip archives.</summary>
public static partial class HarmonyNextBackupExtractor
{
    /// <summary>
    /// Upper bound for the manifest, the list entry and in-memory tar name records: 8 * 1024 * 1024
    /// = 8,388,608 bytes.
    /// </summary>
    private const int DefaultManifestMaxBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Tar headers and the padding unit of tar data are both this many bytes.
    /// </summary>
    private const int HeaderLength = 512;
    /// <summary>
    /// AES-GCM tag size expected at the end of every encrypted payload.
    /// </summary>
    private const int GcmTagLength = 16;
    private const int HeaderPrefixLength = 28;
    private const int NonceLength = 12;
    private const int Pbkdf2Iterations = 10_000;

    /// <summary>
    /// Throws on invalid UTF-8 and writes no BOM; ParseManifest relies on the throw, and Utf8Clean
    /// turns it into null.
    /// </summary>
    private static readonly UTF8Encoding Utf8Strict = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    /// <summary>
    /// Used for every directory listing, so reparse points are never returned as parts or module
    /// folders.
    /// </summary>
    private static readonly EnumerationOptions ReparsePointSkippingEnumerationOptions = new()
    {
        AttributesToSkip = FileAttributes.ReparsePoint
    };
    /// <summary>
    /// Searched in this order beneath the segment root; when two of them hold module folders with
    /// the same name, ignoring case, the earlier one wins because the index keeps the first entry.
    /// </summary>
    private static readonly string[] SegmentDirectoryNames =
    [
        Resources.Messages.ayM(),
        Resources.Messages.aym(),
        Resources.Messages.ayN()
    ];
    /// <summary>
    /// Pairs the public module info with its folder on disk, null when none was found, and with the
    /// manifest array element it came from, which is an undefined element for folders the manifest
    /// does not list.
    /// </summary>
    private sealed record ModuleEntry(HarmonyNextBackupModuleInfo Module, string? ModuleDirectory, JsonElement ManifestElement);
    /// <summary>
    /// Wraps the case-insensitive name-to-path map so it can be filled through a ref parameter.
    /// </summary>
    private struct DirectoryIndex
    {
        public Dictionary<string, string> Entries;
    }

    /// <summary>Determines whether the selected directory is a HarmonyNext backup root.</summary>
    public static bool IsHarmonyNextBackupDirectory(string directoryPath)
    {
        // Any failure, from a missing folder to malformed JSON, means the folder is not treated as
        // a backup.
        try
        {
            using JsonDocument manifest = ParseManifest(Path.GetFullPath(directoryPath));
            return IsHarmonyNextBackupManifest(manifest.RootElement);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Reads the backup manifest without opening encrypted payloads.</summary>
    public static HarmonyNextBackupManifest InspectManifest(string backupRoot)
    {
        // Normalizing once gives the same root string to ParseManifest and to the relative paths
        // reported for each module.
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(backupRoot));
        using JsonDocument manifest = ParseManifest(root);
        JsonElement metadata = manifest.RootElement;
        JsonElement fileTypeInfo = PropertyOrUndefined(metadata, Resources.Messages.aYP());
        // The backup counts as encrypted when the file-type info has its encrypted flag set, or
        // carries a non-empty value for any of the three key-material properties.
        bool hasEncryptedModule = BoolOrFlags(fileTypeInfo,
            Resources.Messages.aYp(),
            Resources.Messages.aYQ(),
            Resources.Messages.aYq());
        HarmonyNextBackupModuleInfo[] modules = EnumerateModuleCandidates(root, metadata, hasEncryptedModule)
            .Select(moduleEntry => moduleEntry.Module)
            .ToArray();
        // The encrypted flag is also set when any single module is marked encrypted, even if the
        // backup-level fields are empty.
        return new HarmonyNextBackupManifest(
            root,
            IsHarmonyNextBackupManifest(metadata),
            hasEncryptedModule || modules.Any(module => module.IsEncrypted),
            StringOrFirstMatching(metadata, fileTypeInfo, Resources.Messages.aYR(), Resources.Messages.aYr()),
            StringOrFirstMatching(metadata, fileTypeInfo, Resources.Messages.aYS())
                ?? StringOrFirstMatching(metadata, fileTypeInfo, Resources.Messages.jV()),
            Array.AsReadOnly(modules))
        {
            ProductModel = StringOrFirstMatching(metadata, fileTypeInfo, Resources.Messages.aYs()),
            VersionName = StringOrFirstMatching(metadata, fileTypeInfo, Resources.Messages.aYT())
        };
    }

    /// <summary>Extracts the selected modules of a HarmonyNext backup into destinationRoot.</summary>
    public static HarmonyNextExtractionResult ExtractModules(
        string backupRoot,
        string? password,
        string destinationRoot,
        HarmonyNextExtractionOptions? options = null,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Defaults are 16 GiB in total, 500,000 files and 512 MiB for any single part or file,
        // with no module names or path filter, so everything is selected.
        options ??= new HarmonyNextExtractionOptions(null, null, 16L * 1024 * 1024 * 1024, 500_000, 512L * 1024 * 1024);
        // A zero total or file limit is allowed and makes the first write fail; the part limit
        // must be positive because every read is checked against it.
        if (options.MaxTotalBytes < 0 || options.MaxFiles < 0 || options.MaxPartBytes <= 0)
            throw new ArgumentOutOfRangeException(nameof(options), Resources.Messages.aYt());
        cancellationToken.ThrowIfCancellationRequested();

        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(backupRoot));
        string destination = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destinationRoot));
        // Example: with root /b and destination /b/out the relative path is "out", which is
        // neither rooted nor above the root, so the call is rejected; destination /x gives "../x"
        // and is accepted.
        string destinationRelativeToRoot = Path.GetRelativePath(root, destination);
        // Reject destinations inside this backup, including the backup root itself.
        if (destinationRelativeToRoot == "." ||
            (!Path.IsPathRooted(destinationRelativeToRoot) &&
             destinationRelativeToRoot != ".." &&
             !destinationRelativeToRoot.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal)))
            throw new ArgumentException("The destination directory is inside the backup source.", nameof(destinationRoot));

        using JsonDocument manifest = ParseManifest(root);
        JsonElement metadata = manifest.RootElement;
        // Checked before anything is written, so a folder without the expected manifest shape is
        // never read further.
        if (!IsHarmonyNextBackupManifest(metadata))
            throw new InvalidDataException("The selected path is not a HarmonyNext backup.");

        JsonElement fileTypeInfo = PropertyOrUndefined(metadata, Resources.Messages.aYP());
        // Modules with no folder on disk are dropped here, as are those that do not match
        // options.ModuleNames and encrypted folders that the manifest does not list, which have no
        // key metadata.
        ModuleEntry[] moduleEntries = EnumerateModuleCandidates(root, metadata,
                BoolOrFlags(fileTypeInfo, Resources.Messages.aYp(), Resources.Messages.aYQ(), Resources.Messages.aYq()))
            .Where(moduleEntry => moduleEntry.ModuleDirectory is not null && MatchesPattern(moduleEntry.Module.ModuleName, options.ModuleNames) &&
                                  !(moduleEntry.Module.IsEncrypted && moduleEntry.ManifestElement.ValueKind == JsonValueKind.Undefined))
            .ToArray();

        byte[]? moduleKey = null;
        try
        {
            // The password is used only when at least one selected module is encrypted; an
            // unencrypted selection never reads the key fields.
            if (moduleEntries.Any(moduleEntry => moduleEntry.Module.IsEncrypted))
                moduleKey = DeriveMasterKey(fileTypeInfo, password);
            var exportedModules = new List<string>();
            var writer = new ExtractionWriter(destination, options, cancellationToken);
            foreach (ModuleEntry moduleEntry in moduleEntries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                byte[]? contentKey = null;
                byte[] moduleIv = [];
                try
                {
                    if (moduleEntry.Module.IsEncrypted)
                    {
                        // The value read here is passed on as the IV for every payload of the
                        // module, so it must be a 12- or 16-byte GCM IV.
                        moduleIv = Base64Value(moduleEntry.ManifestElement, Resources.Messages.aYv());
                        byte[] salt = Base64Value(moduleEntry.ManifestElement, Resources.Messages.aYW());
                        if (moduleIv.Length is not 12 and not 16 || salt.Length == 0)
                            throw new InvalidDataException("Encrypted module metadata is incomplete.");
                        // Each module key is PBKDF2 over the master key with the module's own
                        // salt, 10,000 iterations and 32 bytes, so different salts give different
                        // content keys.
                        contentKey = HuaweiBackupCrypto.Pbkdf2(moduleKey!, salt, 10_000, 32);
                    }
                    // Comparing the count before and after leaves a module that produced no files,
                    // because all were skipped or filtered, out of the exported list.
                    int before = writer.FileCount;
                    if (progress is not null)
                        progress.Report(moduleEntry.Module.ModuleName);
                    ExtractModuleInto(moduleEntry.ModuleDirectory!, moduleEntry.Module.ModuleName, contentKey, moduleIv,
                        writer, options, cancellationToken);
                    if (writer.FileCount > before)
                        exportedModules.Add(moduleEntry.Module.ModuleName);
                }
                finally
                {
                    if (contentKey is not null) CryptographicOperations.ZeroMemory(contentKey);
                }
            }
            // The counts come from the shared writer, so they cover every module of the run.
            return new HarmonyNextExtractionResult(exportedModules.Count, writer.FileCount, writer.TotalBytes,
                writer.SkippedCount, exportedModules.AsReadOnly());
        }
        finally
        {
            // Zeroed even when a module throws, since the master key is derived before the loop.
            if (moduleKey is not null) CryptographicOperations.ZeroMemory(moduleKey);
        }
    }

    /// <summary>
    /// Builds the module list from two sources: first the entries of the manifest's module array in
    /// array order, then any module folders found on disk that the array did not name. Names are
    /// compared ignoring case throughout.
    /// </summary>
    private static List<ModuleEntry> EnumerateModuleCandidates(string root, JsonElement metadata, bool hasEncryptedModule)
    {
        var builder = new DirectoryIndex
        {
            Entries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        };
        // Folders are indexed from the three fixed subfolders of this directory; when it is
        // missing or is a reparse point, the index stays empty.
        string segmentRoot = Path.Combine(root, Resources.Messages.aYX());
        if (IsUsableDirectory(segmentRoot))
            foreach (string name in SegmentDirectoryNames)
                CollectCaseInsensitiveChildren(Path.Combine(segmentRoot, name), ref builder);

        var candidates = new List<ModuleEntry>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        JsonElement moduleArray = PropertyOrUndefined(metadata, Resources.Messages.aYx());
        if (moduleArray.ValueKind == JsonValueKind.Array)
            foreach (JsonElement moduleElement in moduleArray.EnumerateArray())
            {
                string name = StringProperty(moduleElement, Resources.Messages.aYY());
                // Names that fail the file-name rules are dropped, and so are repeated names,
                // ignoring case; the first entry for a name wins.
                if (!IsValidFileName(name) || !seen.Add(name)) continue;
                builder.Entries.TryGetValue(name, out string? directory);
                // A listed module missing from the index is also looked for directly under the
                // root; if neither exists, its directory stays null and extraction later filters
                // it out.
                if (directory is null && IsUsableDirectory(Path.Combine(root, name))) directory = Path.Combine(root, name);
                JsonElement encryptedValue = PropertyOrUndefined(moduleElement, Resources.Messages.aYy());
                // An explicit JSON boolean decides; otherwise the module is treated as encrypted
                // when the backup is, or when it carries a non-empty value for either key
                // property.
                bool encrypted = encryptedValue.ValueKind switch
                {
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    _ => hasEncryptedModule || BoolOrFlags(moduleElement, Resources.Messages.aYv(), Resources.Messages.aYW())
                };
                // The first of four property names that holds an integer, as a number or a numeric
                // string, supplies the size.
                long? encryptedSize = LongProperty(moduleElement, Resources.Messages.aYZ())
                    ?? LongProperty(moduleElement, Resources.Messages.aYz())
                    ?? LongProperty(moduleElement, Resources.Messages.ayA())
                    ?? LongProperty(moduleElement, Resources.Messages.aya());
                candidates.Add(new(
                    new(name, RelativeMetadataPath(root, directory, name), encrypted, encryptedSize),
                    directory,
                    moduleElement));
            }

        // Module directories that the manifest does not list are added as well.
        foreach (var (directoryName, directory) in builder.Entries)
            if (seen.Add(directoryName))
                candidates.Add(new(new(
                    directoryName,
                    RelativeMetadataPath(root, directory, directoryName),
                    hasEncryptedModule,
                    null),
                    directory,
                    default));
        return candidates;
    }

    /// <summary>
    /// Reports the module folder relative to the root with forward slashes, e.g. root /b and folder
    /// /b/x/y give x/y; without a folder, the manifest name stands in.
    /// </summary>
    private static string? RelativeMetadataPath(string root, string? directory, string fallback)
    {
        if (directory is null) return fallback;
        return Path.GetRelativePath(root, directory).Replace(Path.DirectorySeparatorChar, '/');
    }

    /// <summary>
    /// A null or empty pattern list selects every module. A pattern ending in '*' matches by
    /// prefix, so "app*" matches "Apple"; any other pattern must match exactly. Both forms ignore
    /// case.
    /// </summary>
    private static bool MatchesPattern(string value, IReadOnlyCollection<string>? patterns)
        => patterns is null || patterns.Count == 0 ||
           patterns.Any(pattern => pattern.EndsWith('*')
               ? value.StartsWith(pattern[..^1], StringComparison.OrdinalIgnoreCase)
               : value.Equals(pattern, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Searches six containers in a fixed order: the root, the file-type info, then four nested
    /// objects of the root. Within each it tries the names in the given order; the first string or
    /// number wins, and a number comes back as its raw JSON text.
    /// </summary>
    private static string? StringOrFirstMatching(JsonElement primary, JsonElement secondary, params string[] names)
    {
        JsonElement[] containers = [primary, secondary, PropertyOrUndefined(primary, Resources.Messages.ayB()),
            PropertyOrUndefined(primary, Resources.Messages.ayb()), PropertyOrUndefined(primary, Resources.Messages.ayC()),
            PropertyOrUndefined(primary, Resources.Messages.ayc())];
        foreach (JsonElement container in containers)
            foreach (string name in names)
            {
                var property = PropertyOrUndefined(container, name);
                if (property.ValueKind is JsonValueKind.String or JsonValueKind.Number)
                    return property.ToString();
            }
        return null;
    }
    private static long? LongProperty(JsonElement element, string propertyName)
    {
        // Accepts a JSON integer that fits in a long, or a string holding one, e.g. 123 or "123";
        // 1.5, "12a" or a missing property give null.
        var property = PropertyOrUndefined(element, propertyName);
        if (property.ValueKind == JsonValueKind.Number && property.TryGetInt64(out long value)) return value;
        return property.ValueKind == JsonValueKind.String && long.TryParse(property.GetString(), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out value) ? value : null;
    }
    /// <summary>
    /// True when the element's encrypted property is the JSON literal true, or when any listed
    /// property holds a non-empty string; a string "true" for the flag does not count.
    /// </summary>
    private static bool BoolOrFlags(JsonElement element, params string[] keys)
        => PropertyOrUndefined(element, Resources.Messages.aYy()).ValueKind == JsonValueKind.True ||
           keys.Any(name => StringProperty(element, name).Length != 0);
    /// <summary>
    /// The shape test is loose: a module array or a file-type object at the top level is enough.
    /// </summary>
    private static bool IsHarmonyNextBackupManifest(JsonElement element)
        => PropertyOrUndefined(element, Resources.Messages.aYx()).ValueKind == JsonValueKind.Array ||
           PropertyOrUndefined(element, Resources.Messages.aYP()).ValueKind == JsonValueKind.Object;

    private static JsonDocument ParseManifest(string root)
    {
        // The manifest must sit directly in the root, and both the root and the file must be real
        // entries, not reparse points.
        string path = Path.Combine(root, Resources.Messages.ayD());
        // Reparse points are rejected via FileAttributes before the manifest is opened.
        if (!IsUsableDirectory(Path.TrimEndingDirectorySeparator(root)) ||
            !IsRegularFile(path))
            throw new FileNotFoundException(Resources.Messages.ayd());
        // No cancellation token is passed here; the 8 MiB limit bounds the read.
        return ParseManifest(ReadFileIntoBuffer(path, DefaultManifestMaxBytes, CancellationToken.None));
    }
    private static JsonDocument ParseManifest(byte[] data)
    {
        using var stream = new MemoryStream(data, writable: false);
        // A BOM, if present, is honoured and skipped; invalid UTF-8 throws instead of being
        // replaced, so a damaged manifest fails to parse.
        using var reader = new StreamReader(stream, Utf8Strict, detectEncodingFromByteOrderMarks: true);
        // The returned document must be disposed by the caller, as every caller does with using.
        return JsonDocument.Parse(reader.ReadToEnd());
    }

    /// <summary>
    /// Turns the password into the master key: PBKDF2 over the password and the file salt yields a
    /// key-encryption key, which opens an AES-GCM sealed header. The header is a 12-byte nonce, a
    /// 16-byte value, the ciphertext and a 16-byte tag. The decrypted plaintext is returned as the
    /// master key, and the caller must zero it.
    /// </summary>
    public static byte[] DeriveMasterKey(JsonElement backupFileTypeInfo, string? password)
    {
        byte[] fileSalt = Base64Value(backupFileTypeInfo, Resources.Messages.aYQ());
        byte[] headerKey = Base64Value(backupFileTypeInfo, Resources.Messages.aYq());
        byte[] header = Base64Value(backupFileTypeInfo, Resources.Messages.aYp());
        // At least 45 bytes are needed so the ciphertext is non-empty, since 12 + 16 + 16 = 44
        // bytes are framing. Example: a 76-byte header leaves 76 - 44 = 32 bytes of ciphertext.
        if (fileSalt.Length == 0 || header.Length <= 12 + 16 + 16)
            throw new InvalidDataException("The encrypted HarmonyNext header is too short.");
        byte[] passwordBytes = Encoding.UTF8.GetBytes(password!);
        byte[]? kek = null;
        try
        {
            // 10,000 iterations producing 32 bytes, a 256-bit AES key.
            kek = HuaweiBackupCrypto.Pbkdf2(passwordBytes, fileSalt, 10_000, 32);
            byte[] headerGcmKey = header.AsSpan(12, 16).ToArray();
            ReadOnlySpan<byte> nonce = header.AsSpan(0, 12);
            ReadOnlySpan<byte> cipherText = header.AsSpan(12 + 16, header.Length - 12 - 16 - 16);
            ReadOnlySpan<byte> tag = header.AsSpan(header.Length - 16);
            // Try each IV and AAD layout until one authenticates.
            byte[]? materialKey = DecryptAead(kek, headerKey, cipherText, tag, ReadOnlySpan<byte>.Empty);
            materialKey ??= DecryptAead(kek, headerGcmKey, cipherText, tag, ReadOnlySpan<byte>.Empty);
            materialKey ??= DecryptAead(kek, headerKey, cipherText, tag, nonce);
            materialKey ??= DecryptAead(kek, headerGcmKey, cipherText, tag, nonce);
            // The last layout treats everything before the tag, nonce included, as ciphertext;
            // when all five layouts fail, the password or the header is wrong.
            materialKey ??= DecryptAead(kek, headerKey, header.AsSpan(0, header.Length - 16), tag, ReadOnlySpan<byte>.Empty)
                ?? throw new CryptographicException("Authenticated decryption of the HarmonyNext content key failed.");
            return materialKey;
        }
        finally
        {
            // Both intermediate secrets are wiped whether or not a layout authenticated.
            CryptographicOperations.ZeroMemory(passwordBytes);
            if (kek is not null) CryptographicOperations.ZeroMemory(kek);
        }
    }

    // 12-byte IVs use AesGcm directly; 16-byte IVs go through the helper routines because AesGcm only accepts 12-byte nonces.
    private static byte[]? DecryptAead(byte[] key, byte[] iv, ReadOnlySpan<byte> cipherText, ReadOnlySpan<byte> tag,
        ReadOnlySpan<byte> aad)
    {
        // Any other IV size fails this layout instead of throwing, so callers can chain attempts
        // with ??.
        if (iv.Length is not 12 and not 16) return null;
        if (iv.Length == 12)
        {
            var gcmPlaintext = new byte[cipherText.Length];
            try
            {
                // The tag size of 16 matches the tag slices cut by every caller.
                using var gcm = new AesGcm(key, 16);
                gcm.Decrypt(iv, cipherText, tag, gcmPlaintext, aad);
                return gcmPlaintext;
            }
            catch (AuthenticationTagMismatchException)
            {
                // A wrong key or layout ends here; the partial output is wiped before returning
                // null.
                CryptographicOperations.ZeroMemory(gcmPlaintext);
                return null;
            }
        }

        // With no AAD, the helper checks the tag first and only then decrypts.
        if (aad.Length == 0) return HuaweiBackupCrypto.GcmVerifyTag(key, iv, cipherText, tag) ?
            HuaweiBackupCrypto.GcmDecryptNoVerify(key, iv, cipherText) : null;
        // With AAD, the text is decrypted without a check, re-encrypted with the AAD to recompute
        // the tag, and the tags are compared in constant time; the plaintext is returned only on a
        // match and wiped otherwise.
        byte[] plaintext = HuaweiBackupCrypto.GcmDecryptNoVerify(key, iv, cipherText);
        bool verified = false;
        try
        {
            var (reencrypted, expectedTag) = HuaweiBackupCrypto.GcmEncrypt(key, iv, plaintext, aad);
            CryptographicOperations.ZeroMemory(reencrypted);
            verified = CryptographicOperations.FixedTimeEquals(expectedTag, tag);
            return verified ? plaintext : null;
        }
        finally { if (!verified) CryptographicOperations.ZeroMemory(plaintext); }
    }

    // Tries the payload as ciphertext plus tag, then with its first 12 bytes as AAD; a 16-byte IV is retried truncated to 12 bytes.
    private static byte[] DecryptListEntry(byte[] contentKey, byte[] iv, byte[] payload)
    {
        // Example: a 100-byte payload gives 84 bytes of ciphertext and a 16-byte tag; the AAD
        // attempt then uses bytes 0 to 11 as AAD and the remaining 72 as ciphertext.
        if (payload.Length < GcmTagLength) throw new InvalidDataException("The encrypted ListEntry header is too short.");
        ReadOnlySpan<byte> cipherText = payload.AsSpan(0, payload.Length - GcmTagLength);
        ReadOnlySpan<byte> tag = payload.AsSpan(payload.Length - GcmTagLength);
        // Used only when the full 16-byte IV fails both layouts.
        byte[] stripped = iv.Length == 16 ? iv[..12] : iv;
        byte[]? plaintext = DecryptAead(contentKey, iv, cipherText, tag, ReadOnlySpan<byte>.Empty);
        if (plaintext is null && cipherText.Length > 12)
            plaintext = DecryptAead(contentKey, iv, cipherText[12..], tag, cipherText[..12]);
        if (plaintext is null && iv.Length == 16)
        {
            plaintext = DecryptAead(contentKey, stripped, cipherText, tag, ReadOnlySpan<byte>.Empty);
            if (plaintext is null && cipherText.Length > 12)
                plaintext = DecryptAead(contentKey, stripped, cipherText[12..], tag, cipherText[..12]);
        }
        // Throws rather than returning null, so a bad key stops the whole run.
        return plaintext ?? throw new CryptographicException(Resources.Messages.ayf());
    }

    private static void ExtractModuleInto(string moduleDirectory, string moduleName, byte[]? contentKey,
        byte[] moduleIv, ExtractionWriter extractor, HarmonyNextExtractionOptions options,
        CancellationToken cancellationToken)
    {
        // Holds the names of parts already unpacked, so the list below does not write them a
        // second time as plain files.
        var partNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Parts are taken in numeric order of their part number, with ties and unnumbered names in
        // ordinal order; each part is unpacked on its own, so a file in a later part overwrites
        // one with the same path from an earlier part.
        foreach (string file in Directory.EnumerateFiles(moduleDirectory, Resources.Messages.ayG(), ReparsePointSkippingEnumerationOptions)
                     .Where(IsRegularFile)
                     .OrderBy(TarPartNumber)
                     .ThenBy(file => file, StringComparer.Ordinal))
        {
            byte[] data = ReadSegmentPayload(file, contentKey, moduleIv, options.MaxPartBytes, cancellationToken);
            try
            {
                using (var payload = new MemoryStream(data, writable: false))
                using (Stream? gzip = data.Length >= 2 && data[0] == 0x1f && data[1] == 0x8b
                           ? new GZipStream(payload, CompressionMode.Decompress, leaveOpen: false)
                           : null)
                {
                    // The part size limit also bounds the tar bytes consumed, which matters when
                    // gzip expands the data.
                    ExtractTarStream(gzip ?? payload, moduleName, extractor, options.MaxPartBytes, cancellationToken);
                    // Recorded only after the tar stream was read to its end without throwing.
                    partNames.Add(Path.GetFileName(file));
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(data);
            }
        }

        // The module's list entry file is optional; without it, only the tar parts are extracted.
        string listEntry = Path.Combine(moduleDirectory, Resources.Messages.ayg());
        if (!IsRegularFile(listEntry)) return;
        using JsonDocument listDocument = ParseListEntry(listEntry, contentKey, moduleIv,
            Math.Min(DefaultManifestMaxBytes, options.MaxPartBytes), cancellationToken);
        JsonElement plaintextList = listDocument.RootElement;
        // The list is either a bare array or an object that holds the array.
        if (plaintextList.ValueKind == JsonValueKind.Object)
        {
            var slices = PropertyOrUndefined(plaintextList, Resources.Messages.Ho());
            // When the object has no array under the first name, the second property is tried; a
            // non-array there ends processing quietly below.
            plaintextList = slices.ValueKind == JsonValueKind.Array ? slices : PropertyOrUndefined(plaintextList, Resources.Messages.aYX());
        }
        if (plaintextList.ValueKind != JsonValueKind.Array) return;
        foreach (JsonElement slice in plaintextList.EnumerateArray())
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The file name comes from one of two properties, and the output path from the slice
            // header or, failing that, from the slice itself.
            string name = StringProperty(slice, Resources.Messages.ayH());
            if (name.Length == 0) name = StringProperty(slice, Resources.Messages.HA());
            if (partNames.Contains(name)) continue;
            var header = PropertyOrUndefined(slice, Resources.Messages.ayh());
            string officialPath = StringProperty(header, Resources.Messages.FZ());
            if (officialPath.Length == 0) officialPath = StringProperty(slice, Resources.Messages.FZ());
            // A listed file that is missing, is a reparse point or is badly named is counted as
            // skipped, not raised as an error.
            if (!IsValidFileName(name) || !IsRegularFile(Path.Combine(moduleDirectory, name)))
            {
                extractor.SkipEntry();
                continue;
            }
            string? target = extractor.ResolveSafePath(moduleName, officialPath);
            // A rejected path was already counted as skipped by the resolver.
            if (target is null) continue;
            byte[] data = ReadSegmentPayload(Path.Combine(moduleDirectory, name), contentKey, moduleIv,
                options.MaxPartBytes, cancellationToken);
            // Each listed file is decrypted whole in memory and written at its decrypted length.
            try { using var stream = new MemoryStream(data, writable: false); extractor.WriteFile(target, stream, stream.Length); }
            finally { CryptographicOperations.ZeroMemory(data); }
        }
    }
    // Reads and decrypts a module's list entry file, then parses it as JSON; the plaintext is wiped.
    private static JsonDocument ParseListEntry(string path, byte[]? key, byte[] iv, long maximumBytes,
        CancellationToken cancellationToken)
    {
        byte[] data = ReadSegmentPayload(path, key, iv, maximumBytes, cancellationToken);
        try { return ParseManifest(data); }
        finally { CryptographicOperations.ZeroMemory(data); }
    }
    // Reads a file within the size limit and decrypts it when a key is given.
    private static byte[] ReadSegmentPayload(string path, byte[]? key, byte[] iv, long maximumBytes,
        CancellationToken cancellationToken)
    {
        // The file is read whole up to maximumBytes, since decryption needs the tag at the end of
        // the data.
        byte[] ciphertext = ReadFileIntoBuffer(path, maximumBytes, cancellationToken);
        // With no key, the buffer read is returned as is and the caller wipes it; with a key, the
        // ciphertext buffer is wiped here and the plaintext is returned.
        try { return key is null ? ciphertext : DecryptListEntry(key, iv, ciphertext); }
        finally { if (key is not null) CryptographicOperations.ZeroMemory(ciphertext); }
    }
    private static byte[] ReadFileIntoBuffer(string path, long maximumBytes, CancellationToken cancellationToken)
    {
        using FileStream stream = File.OpenRead(path);
        // Checked before allocating, so an oversized file fails without being read; the
        // Array.MaxLength check keeps the cast to int below from failing.
        if (stream.Length > maximumBytes || stream.Length > Array.MaxLength)
            throw new InvalidDataException("A backup payload exceeds the maximum safe in-memory size.");
        var data = new byte[checked((int)stream.Length)];
        int offset = 0;
        while (offset < data.Length)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Reading in 64 KiB steps lets cancellation be noticed during large reads.
            int read = Math.Min(data.Length - offset, 64 * 1024);
            // ReadExactly throws if the file ends early, e.g. when it shrank after its length was
            // read.
            stream.ReadExactly(data.AsSpan(offset, read));
            offset += read;
        }
        return data;
    }

    // Part numbers that cannot be parsed sort last.
    private static int TarPartNumber(string fileName)
        => int.TryParse(Path.GetFileNameWithoutExtension(fileName).AsSpan(Resources.Messages.ayi().Length),
               NumberStyles.None, CultureInfo.InvariantCulture, out int part)
            ? part : int.MaxValue;

    /// <summary>
    /// Reads a tar stream header by header and writes regular files through the writer. Long-name
    /// (L) and pax (x, g) records set the path of the next entry, and every other non-regular entry
    /// is skipped and counted. Each entry's data and padding are always consumed, so reading stays
    /// aligned on 512-byte headers.
    /// </summary>
    private static void ExtractTarStream(Stream input, string moduleName, ExtractionWriter extractor,
        long maximumTarBytes, CancellationToken cancellationToken)
    {
        // The header buffer lives on the stack and is reused for every entry.
        Span<byte> header = stackalloc byte[HeaderLength];
        byte[] copyBuffer = ArrayPool<byte>.Shared.Rent(64 * 1024);
        string? pendingPath = null;
        // Entry sizes come from the payload, so headers, data and padding together are bounded by the part size limit.
        long remainingTarBytes = maximumTarBytes;
        try
        {
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // ReadAtLeast returns fewer bytes only at the end of the stream; zero means the
                // stream ended cleanly between entries.
                int read = input.ReadAtLeast(header, header.Length, throwOnEndOfStream: false);
                if (read == 0) break;
                // An all-zero header marks the end of the archive, and anything after it is
                // ignored.
                if (read == header.Length && header.IndexOfAnyExcept((byte)0) < 0) return;
                // A short header, a bad checksum or a non-octal size aborts the whole part.
                if (read != header.Length || !ValidTarChecksum(header) ||
                    !TryParseTarNumber(header.Slice(124, 12), out long size))
                    throw new InvalidDataException("Malformed tar stream.");

                // The name field is 100 bytes; invalid UTF-8 yields null, which later makes the
                // resolver reject the entry.
                string? entryName = ParseTarString(header[..100]);
                byte type = header[156];
                // Decides how many data bytes follow the header. Regular, contiguous, long-name,
                // long-link and pax records take the header size; link, device, directory and fifo
                // types take none; any other type takes the size only when its name is one of the
                // special names.
                long skippedBytes = type is 0 or (byte)'0' or (byte)'7' or (byte)'L' or (byte)'K' or (byte)'g' or (byte)'x'
                    ? size
                    : type is >= (byte)'1' and <= (byte)'6' ? 0
                    : IsSpecialEntryName(entryName) ? size : 0;
                long dataBytes = skippedBytes;
                // Every header costs 512 bytes of the budget, so a stream of headers alone cannot
                // run past the part limit.
                remainingTarBytes -= HeaderLength;
                // Rounds the data up to the next 512-byte boundary: 700 bytes give (512 - 700 %
                // 512) % 512 = 324 bytes of padding, while 1024 bytes give none.
                long padBytes = (HeaderLength - dataBytes % HeaderLength) % HeaderLength;
                // Written as a subtraction so the check cannot overflow; once the budget is
                // negative, any further header fails here.
                if (dataBytes > remainingTarBytes || padBytes > remainingTarBytes - dataBytes)
                    throw new InvalidDataException("Malformed tar stream.");
                remainingTarBytes -= dataBytes + padBytes;

                if (type is (byte)'L' or (byte)'x' or (byte)'g')
                {
                    // A record larger than 8 MiB is not read; its data stays in dataBytes and is
                    // skipped below, and the next entry keeps its own name.
                    if (dataBytes <= DefaultManifestMaxBytes)
                    {
                        byte[] data = new byte[checked((int)dataBytes)];
                        input.ReadExactly(data);
                        // A long-name record holds the path as a NUL-terminated string, and a pax
                        // record holds path= lines; if parsing fails, the earlier pending path is
                        // kept.
                        pendingPath = type == (byte)'L' ? ParseTarString(data) ?? pendingPath : ParsePaxPath(data) ?? pendingPath;
                        // The record was consumed in full, so only padding remains to skip.
                        dataBytes = 0;
                    }
                    // Metadata records are counted as skipped entries.
                    extractor.SkipEntry();
                }
                else if (type == (byte)'K')
                {
                    extractor.SkipEntry();
                }
                else
                {
                    // A pending long name or pax path takes precedence over both the name field
                    // and the ustar prefix.
                    bool hasOverride = pendingPath is not null;
                    if (hasOverride) entryName = pendingPath;
                    else if (header.Slice(257, 6).SequenceEqual("ustar\0"u8) && header[345] is not 0)
                    {
                        // The ustar prefix holds the leading folders in 155 bytes; invalid UTF-8
                        // in either part drops the name.
                        string? prefix = ParseTarString(header.Slice(345, 155));
                        entryName = prefix is null || entryName is null ? null : prefix + '/' + entryName;
                    }
                    // A pending path applies to exactly one following entry.
                    pendingPath = null;

                    // Only regular and contiguous files are written; special names are skipped
                    // unless a long name or pax path gave the entry its name.
                    if (type is 0 or (byte)'0' or (byte)'7' && (hasOverride || !IsSpecialEntryName(entryName)))
                    {
                        string? target = extractor.ResolveSafePath(moduleName, entryName);
                        if (target is not null)
                        {
                            // The writer reads exactly dataBytes from the stream, so nothing but
                            // padding is left to skip.
                            extractor.WriteFile(target, input, dataBytes);
                            dataBytes = 0;
                        }
                    }
                    else extractor.SkipEntry();
                }

                // Data of skipped entries and the padding of all entries are read and discarded to
                // reach the next header; a truncated stream throws.
                SkipExact(input, null, dataBytes + padBytes, copyBuffer, cancellationToken);
            }
        }
        finally { ArrayPool<byte>.Shared.Return(copyBuffer, clearArray: true); }
    }

    private static bool IsSpecialEntryName([NotNullWhen(true)] string? value)
    {
        // Null is never special.
        if (value is null) return false;
        // Only the last path segment is compared, ordinally, against the two names; e.g. for x/y/z
        // only z is compared.
        var comparison = value.AsSpan(value.LastIndexOf('/') + 1);
        return comparison.SequenceEqual(Resources.Messages.ayK().AsSpan()) ||
               comparison.SequenceEqual(Resources.Messages.ayk().AsSpan());
    }

    /// <summary>
    /// Reads the stored checksum field and recomputes the sum over all 512 bytes, counting the
    /// checksum field itself as eight spaces as the tar format requires.
    /// </summary>
    private static bool ValidTarChecksum(ReadOnlySpan<byte> header)
    {
        if (!TryParseTarNumber(header.Slice(148, 8), out long checksum)) return false;
        int unsignedSum = 0;
        int signedSum = 0;
        for (int i = 0; i < header.Length; i++)
        {
            byte value = i is >= 148 and < 156 ? (byte)32 : header[i];
            signedSum += unchecked((sbyte)value);
            unsignedSum += value;
        }
        // Both the unsigned and the signed byte sum are accepted, since some tar writers sum
        // signed bytes.
        return checksum == unsignedSum || checksum == signedSum;
    }

    // Octal fields may have leading spaces and trailing NUL or space padding.
    private static bool TryParseTarNumber(ReadOnlySpan<byte> value, out long result)
    {
        // Example: "0000644\0" parses as 6*64 + 4*8 + 4 = 420 and " 17 " as 15, while "12a" fails.
        result = 0;
        int i = 0;
        while (i < value.Length && value[i] == (byte)' ') i++;
        int start = i;
        while (i < value.Length && value[i] is >= (byte)'0' and <= (byte)'7')
            result = checked(result * 8 + (value[i++] - (byte)'0'));
        // A field with no octal digits, such as an all-NUL or binary-encoded size, is rejected.
        if (i == start) return false;
        while (i < value.Length && value[i] is 0 or (byte)' ') i++;
        // Anything other than NUL or space after the digits rejects the field.
        return i == value.Length;
    }

    private static string? ParseTarString(ReadOnlySpan<byte> value)
    {
        // Text ends at the first NUL; a field with none uses all of its bytes.
        int end = value.IndexOf((byte)0);
        return Utf8Clean(end < 0 ? value : value[..end]);
    }

    private static string? Utf8Clean(ReadOnlySpan<byte> value)
    {
        // Invalid UTF-8 becomes null, never a string with replacement characters.
        try { return Utf8Strict.GetString(value); }
        catch (DecoderFallbackException) { return null; }
    }

    /// <summary>
    /// Reads pax records of the form "LENGTH key=value\n", where LENGTH counts the whole record.
    /// Example: "13 path=a/bc\n" is 13 bytes, the record between the space and the newline is
    /// "path=a/bc", and the path is a/bc. A later path record overrides an earlier one, and the
    /// first malformed record ends the scan with whatever was found so far.
    /// </summary>
    private static string? ParsePaxPath(ReadOnlySpan<byte> data)
    {
        string? path = null;
        while (!data.IsEmpty)
        {
            int space = data.IndexOf((byte)' ');
            if (space <= 0) break;
            if (!Utf8Parser.TryParse(data[..space], out int length, out int consumed, '\0') || consumed != space ||
                length <= space + 1 || length > data.Length || data[length - 1] != (byte)'\n') break;
            ReadOnlySpan<byte> record = data.Slice(space + 1, length - space - 2);
            if (record.StartsWith("path="u8)) path = Utf8Clean(record[5..]);
            data = data[length..];
        }
        return path;
    }

    private static bool IsValidFileName(string value)
    {
        // Rejects empty names, the two names from Resources.Messages, names ending in a dot or a
        // space, and any control character or listed character, on every platform and not only
        // where the OS forbids them.
        if (value.Length == 0 || value == Resources.Messages.al() || value == Resources.Messages.aM() ||
            value.EndsWith('.') || value.EndsWith(' ') ||
            value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            value.Any(c => char.IsControl(c) || c is '"' or '*' or '/' or ':' or '<' or '>' or '?' or '\\' or '|'))
            return false;
        // The stem is the part before the first dot with trailing spaces removed, upper-cased;
        // e.g. "name .txt" gives "NAME", which the reserved names below are compared against.
        string stem = value.Split('.', 2)[0].TrimEnd(' ').ToUpperInvariant();
        if (stem == Resources.Messages.ou() || stem == Resources.Messages.oV() || stem == Resources.Messages.ov() ||
            stem == Resources.Messages.oW() || stem == Resources.Messages.ayL() || stem == Resources.Messages.ayl())
            return false;
        // Also rejects four-character stems that start with either of the two prefixes and end in
        // an ASCII digit or a superscript one, two or three.
        return !(stem.Length == 4 &&
                 (stem.StartsWith(Resources.Messages.ow(), StringComparison.Ordinal) ||
                  stem.StartsWith(Resources.Messages.oX(), StringComparison.Ordinal)) &&
                 (char.IsAsciiDigit(stem[3]) || stem[3] is '\u00B2' or '\u00B3' or '\u00B9'));
    }

    private static FileAttributes? GetAttributesOrNull(string path)
    {
        try
        {
            // Only a missing file or folder maps to null; other errors, such as denied access,
            // propagate.
            return File.GetAttributes(path);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { return null; }
    }

    /// <summary>
    /// Needs the directory bit set and the reparse-point bit clear.
    /// </summary>
    private static bool IsUsableDirectory(string path)
        => GetAttributesOrNull(path) is FileAttributes attributes &&
           (attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == FileAttributes.Directory;

    /// <summary>
    /// Needs neither bit set, so folders, symbolic links and junctions are all refused.
    /// </summary>
    internal static bool IsRegularFile(string path)
        => GetAttributesOrNull(path) is FileAttributes attributes &&
           (attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == 0;

    private static void CollectCaseInsensitiveChildren(string parent, ref DirectoryIndex directories)
    {
        if (!IsUsableDirectory(parent)) return;
        // Children are visited in ordinal order and TryAdd keeps the first, so of two folders
        // differing only in case the ordinally smaller wins, and folders from earlier parents win
        // over later ones.
        foreach (string child in Directory.EnumerateDirectories(parent, Resources.Messages.ap(), ReparsePointSkippingEnumerationOptions).Order(StringComparer.Ordinal))
        {
            string name = Path.GetFileName(child);
            if (IsValidFileName(name)) directories.Entries.TryAdd(name, child);
        }
    }

    /// <summary>
    /// Consumes exactly count bytes from input in buffer-sized steps, copying them to output when
    /// one is given; ReadExactly throws on an early end of stream, and a zero or negative count
    /// does nothing.
    /// </summary>
    private static void SkipExact(Stream input, Stream? output, long count, byte[] buffer, CancellationToken cancellationToken)
    {
        while (count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The cast cannot overflow because the value never exceeds the buffer length.
            int read = (int)Math.Min(count, buffer.Length);
            input.ReadExactly(buffer.AsSpan(0, read));
            output?.Write(buffer, 0, read);
            count -= read;
        }
    }

    /// <summary>
    /// A missing or non-string property reads as an empty string and decodes to an empty array,
    /// which callers check by length; invalid Base64 throws FormatException.
    /// </summary>
    private static byte[] Base64Value(JsonElement element, string property)
        => Convert.FromBase64String(StringProperty(element, property));

    /// <summary>
    /// Tries an exact name match first, then the first property whose name matches ignoring case. A
    /// non-object or an absent property gives an undefined element rather than the input element,
    /// so chained lookups stay undefined.
    /// </summary>
    private static JsonElement PropertyOrUndefined(JsonElement element, string propertyName)
    {
        if (element.ValueKind != JsonValueKind.Object) return default;
        if (element.TryGetProperty(propertyName, out var value)) return value;
        foreach (JsonProperty property in element.EnumerateObject())
            if (property.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase)) return property.Value;
        return default;
    }

    private static string StringProperty(JsonElement element, string propertyName)
    {
        var value = PropertyOrUndefined(element, propertyName);
        // Any non-string value, including numbers and null, reads as empty.
        return value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : string.Empty;
    }

    /// <summary>
    /// Shared by all modules of one run: it turns archive paths into target paths below the
    /// destination, writes files through temporary names, enforces the file and byte limits, and
    /// keeps the counts reported at the end.
    /// </summary>
    private sealed class ExtractionWriter
    {
        private readonly string destinationRoot;
        private readonly HarmonyNextExtractionOptions options;
        private readonly CancellationToken cancellationToken;

        public ExtractionWriter(string destinationRoot, HarmonyNextExtractionOptions options, CancellationToken cancellationToken)
        {
            this.destinationRoot = destinationRoot;
            this.options = options;
            this.cancellationToken = cancellationToken;
        }

        public int FileCount { get; private set; }
        public long TotalBytes { get; private set; }
        public int SkippedCount { get; private set; }

        public void SkipEntry() => SkippedCount++;

        /// <summary>
        /// Returns null, counting a skip, when the path is malformed, is filtered out, or would
        /// pass through or land on something other than a plain folder or file.
        /// </summary>
        public string? ResolveSafePath(string module, string? path)
        {
            // Backslashes become slashes, and leading slashes and any number of
            // Resources.Messages.bhb() prefixes are stripped, so absolute-looking paths end up
            // relative; a null path becomes empty and is rejected below.
            ReadOnlySpan<char> relative = path?.Replace('\\', '/');
            relative = relative.TrimStart('/');
            while (relative.StartsWith(Resources.Messages.bhb(), StringComparison.Ordinal))
                relative = relative[2..].TrimStart('/');
            string normalized = relative.ToString();
            string[] parts = normalized.Split('/');
            // Every segment must be a valid file name, which also rules out the empty segments
            // that doubled slashes produce.
            if (parts.Any(part => !IsValidFileName(part)))
            {
                SkipEntry();
                return null;
            }
            // The filter sees the normalized path without the module name, e.g. a/b.txt.
            if (options.RelativePathFilter?.Invoke(normalized) == false)
            {
                SkipEntry();
                return null;
            }
            // Example: module m and path \a\b.txt resolve to destination/m/a/b.txt. Each step that
            // already exists on the way, the destination root included, must be a real folder;
            // missing folders are created when the file is written.
            string target = destinationRoot;
            foreach (string part in parts.Prepend(module))
            {
                if (GetAttributesOrNull(target) is FileAttributes attributes &&
                    (attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != FileAttributes.Directory)
                {
                    SkipEntry();
                    return null;
                }
                target = Path.Combine(target, part);
            }
            // An existing folder or reparse point at the target is refused; an existing regular
            // file will be replaced.
            if (GetAttributesOrNull(target) is FileAttributes existing &&
                (existing & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
            {
                SkipEntry();
                return null;
            }
            return target;
        }

        public void WriteFile(string targetPath, Stream source, long length)
        {
            // Both limits are checked before writing, the byte check by subtraction so it cannot
            // overflow: with a 100-byte limit, 90 bytes written and 20 more requested, 20 > 10
            // fails. A limit breach throws and ends the whole extraction rather than skipping the
            // file.
            if (FileCount >= options.MaxFiles || length > options.MaxTotalBytes - TotalBytes)
                throw new InvalidDataException(Resources.Messages.bhC());
            string directory = Path.GetDirectoryName(targetPath)!;
            Directory.CreateDirectory(directory);
            // The temporary file sits in the target's own folder, so the final move stays on one
            // volume.
            string temporaryPath = Path.Combine(directory, Resources.Messages.bhc() + Guid.NewGuid().ToString(Resources.Messages.ao()));
            byte[] buffer = ArrayPool<byte>.Shared.Rent(64 * 1024);
            bool created = false;
            try
            {
                // CreateNew refuses an existing file, so an existing file at the temporary name is
                // never reused.
                using (var output = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write))
                {
                    created = true;
                    SkipExact(source, output, length, buffer, cancellationToken);
                }
                // Cancellation after the copy leaves the target untouched, and the temporary file
                // is deleted in the finally block.
                cancellationToken.ThrowIfCancellationRequested();
                // The counters change only after the move succeeds, so a failed write is neither
                // counted nor kept.
                File.Move(temporaryPath, targetPath, overwrite: true);
                FileCount++;
                TotalBytes += length;
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer, clearArray: true);
                // After a successful move the temporary path no longer exists and the delete does
                // nothing; after a failure it removes the partial file.
                if (created) File.Delete(temporaryPath);
            }
        }
    }
}
