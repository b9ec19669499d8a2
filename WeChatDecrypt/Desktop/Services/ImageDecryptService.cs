using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Records;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services.Interfaces;
using WeChatDecrypt.Recovery.Core.Media;
using UiStrings = Localization.UiStrings;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// 图像解密服务实现 - 支持 V0 (XOR)、V1 (静态 AES)、V2 (动态 AES)
/// </summary>
public class ImageDecryptService
    : IImageDecryptService, IImageBatchDecryptService, IImageV2KeyRingDecryptService
{
    private const string V1AesKey = "cf4ca50806349f71"; // AES-ECB 用 ASCII 的前16字节
    private static readonly byte[] MagicV2 = [0x07, 0x08, 0x56, 0x32, 0x08, 0x07];
    private static readonly byte[] MagicV1 = [0x07, 0x08, 0x56, 0x31, 0x08, 0x07];
    private const byte DefaultXorKey = 0x88;
    private const int HeaderSize = 0x0F; // 15 bytes

    private static readonly byte[][] XorMagicDictionary =
    [
        [0x89, 0x50, 0x4E, 0x47], // PNG
        [0x47, 0x49, 0x46, 0x38], // GIF
        [0x49, 0x49, 0x2A, 0x00], // TIFF LE
        [0x4D, 0x4D, 0x00, 0x2A], // TIFF BE
        [0x52, 0x49, 0x46, 0x46], // WEBP (RIFF...WEBP)
        [0x77, 0x78, 0x67, 0x66], // WXGF
        [0xFF, 0xD8, 0xFF],       // JPEG
        [0x42, 0x4D],             // BMP
    ];

    /// <inheritdoc />
    public Task<byte[]?> DecryptImageAsync(
        string datFilePath,
        string? v2AesKey = null,
        byte? xorKey = null,
        CancellationToken cancellationToken = default)
    {
        // explicitXorKey is true exactly when the caller supplied a key, which lets that key win
        // over the other XOR candidates.
        return DecryptImageAsync(
            datFilePath,
            v2AesKey,
            xorKey,
            xorKey.HasValue,
            cancellationToken);
    }

    private Task<byte[]?> DecryptImageAsync(
        string datFilePath,
        string? v2AesKey,
        byte? xorKey,
        bool explicitXorKey,
        CancellationToken cancellationToken)
    => DecryptImageAsync(
        datFilePath,
        string.IsNullOrWhiteSpace(v2AesKey) ? [] : [v2AesKey],
        xorKey,
        explicitXorKey,
        allowNativeWxgf: true,
        cancellationToken);

    private async Task<byte[]?> DecryptImageAsync(
        string datFilePath,
        IReadOnlyList<string> v2AesKeys,
        byte? xorKey,
        bool explicitXorKey,
        bool allowNativeWxgf,
        CancellationToken cancellationToken)
    {
        KeyRing keyRing;
        var normalizedKeys = NormalizeKeys(v2AesKeys);
        try
        {
            // The ring lives for this one file, so the key id cache does not carry over between
            // single-file calls.
            keyRing = KeyRing.FromKeyStrings(normalizedKeys, diagnostics: null, cancellationToken);
        }
        finally
        {
            // Cleared even when parsing throws.
            Array.Clear(normalizedKeys);
        }

        using (keyRing)
        {
            return await DecryptImageAsync(
                datFilePath,
                keyRing,
                xorKey,
                explicitXorKey,
                allowNativeWxgf,
                diagnostics: null,
                cancellationToken);
        }
    }

    private Task<byte[]?> DecryptImageAsync(
        string datFilePath,
        KeyRing keyRing,
        byte? xorKey,
        bool explicitXorKey,
        bool allowNativeWxgf,
        CounterSet? diagnostics,
        CancellationToken cancellationToken)
    {
        // Passing the token to Task.Run skips the work entirely when it is already cancelled.
        return Task.Run(
            () => DecryptAndDetectFormat(
                datFilePath,
                keyRing,
                xorKey,
                explicitXorKey,
                allowNativeWxgf,
                diagnostics,
                cancellationToken),
            cancellationToken);
    }

    private static byte[]? DecryptAndDetectFormat(
        string datFilePath,
        KeyRing keyRing,
        byte? xorKey,
        bool explicitXorKey,
        bool allowNativeWxgf,
        CounterSet? diagnostics,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            var data = File.ReadAllBytes(datFilePath);

            // 检测格式并解密
            return DetectFormat(data) switch
            {
                ImageEncryptionFormat.Xor => DecryptXorImage(data),
                ImageEncryptionFormat.V1 => DecryptV1(data, V1AesKey, xorKey, explicitXorKey),
                ImageEncryptionFormat.V2 => DecryptV2(data, keyRing, xorKey, explicitXorKey, allowNativeWxgf, diagnostics, cancellationToken),
                _ => null
            };
        }
        catch (OperationCanceledException)
        {
            // Only cancellation escapes. Any other failure while reading or decrypting, including
            // header lengths out of range, becomes null.
            throw;
        }
        catch
        {
            return null;
        }
    }

    /// <inheritdoc />
    public async Task<string?> DecryptAndSaveAsync(
        string datFilePath,
        string outputDir,
        string? v2AesKey = null,
        byte? xorKey = null,
        CancellationToken cancellationToken = default)
    {
        return await SaveImageAsync(datFilePath, outputDir, v2AesKey, xorKey, xorKey.HasValue, cancellationToken);
    }

    private async Task<string?> SaveImageAsync(
        string datFilePath,
        string outputDir,
        string? v2AesKey,
        byte? xorKey,
        bool explicitXorKey,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<string> v2AesKeys = string.IsNullOrWhiteSpace(v2AesKey) ? [] : [v2AesKey];
        return await SaveImageAsync(
            datFilePath,
            outputDir,
            v2AesKeys,
            xorKey,
            explicitXorKey,
            allowNativeWxgf: true,
            cancellationToken);
    }

    private async Task<string?> SaveImageAsync(
        string datFilePath,
        string outputDir,
        IReadOnlyList<string> v2AesKeys,
        byte? xorKey,
        bool explicitXorKey,
        bool allowNativeWxgf,
        CancellationToken cancellationToken)
    {
        var data = await DecryptImageAsync(
            datFilePath,
            v2AesKeys,
            xorKey,
            explicitXorKey,
            allowNativeWxgf,
            cancellationToken);
        return await SaveDecryptedContentAsync(
            datFilePath,
            outputDir,
            data,
            cancellationToken);
    }

    private async Task<string?> SaveImageAsync(
        string datFilePath,
        string outputDir,
        KeyRing keyRing,
        byte? xorKey,
        bool explicitXorKey,
        bool allowNativeWxgf,
        CounterSet? diagnostics,
        CancellationToken cancellationToken)
    {
        var data = await DecryptImageAsync(
            datFilePath,
            keyRing,
            xorKey,
            explicitXorKey,
            allowNativeWxgf,
            diagnostics,
            cancellationToken);
        return await SaveDecryptedContentAsync(
            datFilePath,
            outputDir,
            data,
            cancellationToken);
    }

    private static async Task<string?> SaveDecryptedContentAsync(
        string datFilePath,
        string outputDir,
        byte[]? decrypted,
        CancellationToken cancellationToken)
    {
        if (decrypted == null)
            return null;

        try
        {
            // Both the extension check and the container check must pass; an empty or unrecognised
            // result is not written.
            if (decrypted.Length == 0 || !IsValidImage(decrypted) || !IsValidImageFormat(decrypted))
                return null;

            Directory.CreateDirectory(outputDir);
            // The output name is the input name without its extension plus the detected one, and
            // an existing file of that name is replaced.
            var fileName = Path.GetFileNameWithoutExtension(datFilePath) + GetImageExtension(decrypted);
            var outputPath = Path.Combine(outputDir, fileName);
            // Writes go to a unique temporary name in the same folder and are then moved into
            // place, so an interrupted write never leaves a partial file under the final name.
            var temporaryPath = outputPath + ".tmp-" + Guid.NewGuid().ToString("N") + UiStrings.iR();
            try
            {
                await File.WriteAllBytesAsync(temporaryPath, decrypted, cancellationToken);
                // Checked between write and move, so a cancelled save does not publish its file.
                cancellationToken.ThrowIfCancellationRequested();
                File.Move(temporaryPath, outputPath, overwrite: true);
                return outputPath;
            }
            finally
            {
                try
                {
                    // After a successful move the temporary path no longer exists and Delete does
                    // nothing; otherwise it removes the partial file.
                    File.Delete(temporaryPath);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
        finally
        {
            // Zeroes the caller's buffer in every case, including after a successful write, so it
            // must not be used after this call.
            CryptographicOperations.ZeroMemory(decrypted);
        }
    }

    /// <inheritdoc />
    public ImageEncryptionFormat DetectFormat(string datFilePath)
    {
        using var fs = new FileStream(datFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // Reads six bytes only. A shorter file is Unknown here, while the span overload would call
        // it Xor.
        Span<byte> buffer = stackalloc byte[6];
        if (fs.Read(buffer) == buffer.Length)
        {
            return DetectFormat(buffer);
        }

        return ImageEncryptionFormat.Unknown;
    }

    /// <inheritdoc />
    public async Task<Dictionary<string, string>> DecryptDirectoryAsync(
        string inputDir,
        string outputDir,
        string? v2AesKey = null,
        byte? xorKey = null,
        IProgress<int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var report = await DecryptDirectoryWithReportAsync(
            inputDir,
            outputDir,
            v2AesKey,
            xorKey,
            progress,
            cancellationToken);
        return new Dictionary<string, string>(report.Paths, StringComparer.OrdinalIgnoreCase);
    }

    /// <inheritdoc />
    public Task<ImageBatchDecryptResult> DecryptDirectoryWithReportAsync(
        string inputDir,
        string outputDir,
        string? v2AesKey = null,
        byte? xorKey = null,
        IProgress<int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        IReadOnlyList<string> v2AesKeys = string.IsNullOrWhiteSpace(v2AesKey) ? [] : [v2AesKey];
        // This public path allows native "wxgf" output; the key-ring and diagnostics paths do not.
        return DecryptDirectoryCoreAsync(
            inputDir,
            outputDir,
            v2AesKeys,
            xorKey,
            progress,
            allowNativeWxgf: true,
            diagnostics: null,
            cancellationToken);
    }

    /// <inheritdoc />
    public async Task<ImageBatchDecryptResult> DecryptDirectoryWithKeyRingReportAsync(
        string inputDir,
        string outputDir,
        IReadOnlyList<string> v2AesKeys,
        byte? xorKey = null,
        IProgress<int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        return await DecryptDirectoryCoreAsync(
            inputDir,
            outputDir,
            v2AesKeys,
            xorKey,
            progress,
            allowNativeWxgf: false,
            diagnostics: null,
            cancellationToken);
    }

    internal Task<ImageBatchDecryptResult> DecryptDirectoryFromSourceAsync(
        string inputDir,
        string outputDir,
        KeyMaterialSet keySource,
        byte? xorKey,
        IProgress<int>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(keySource);
        return ScanAndDecryptAsync(
            inputDir,
            outputDir,
            xorKey,
            progress,
            allowNativeWxgf: false,
            diagnostics: null,
            token => KeyRing.FromKeySource(keySource, diagnostics: null, token),
            cancellationToken);
    }

    internal ISecretLoader CreateDecryptor(
        KeyMaterialSet keySource,
        bool allowNativeWxgf,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(keySource);
        cancellationToken.ThrowIfCancellationRequested();
        // The returned decryptor owns the ring; it is disposed here only if construction fails.
        var keyRing = KeyRing.FromKeySource(keySource, diagnostics: null, cancellationToken);
        try
        {
            return new KeyRingDecryptor(keyRing, allowNativeWxgf);
        }
        catch
        {
            keyRing.Dispose();
            throw;
        }
    }

    internal Task<ImageBatchDecryptResult> DecryptDirectoryWithDiagnosticsAsync(
        string inputDir,
        string outputDir,
        IReadOnlyList<string> v2AesKeys,
        byte? xorKey,
        IProgress<int>? progress,
        CancellationToken cancellationToken,
        CounterSet diagnostics)
    {
        ArgumentNullException.ThrowIfNull(diagnostics);
        return DecryptDirectoryCoreAsync(
            inputDir,
            outputDir,
            v2AesKeys,
            xorKey,
            progress,
            allowNativeWxgf: false,
            diagnostics,
            cancellationToken);
    }

    private async Task<ImageBatchDecryptResult> DecryptDirectoryCoreAsync(
        string inputDir,
        string outputDir,
        IReadOnlyList<string> v2AesKeys,
        byte? xorKey,
        IProgress<int>? progress,
        bool allowNativeWxgf,
        CounterSet? diagnostics,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(v2AesKeys);
        return await ScanAndDecryptAsync(
            inputDir,
            outputDir,
            xorKey,
            progress,
            allowNativeWxgf,
            diagnostics,
            token =>
            {
                var normalizedKeys = NormalizeKeys(v2AesKeys);
                diagnostics?.SetPrimary(normalizedKeys.Length);
                try
                {
                    return KeyRing.FromKeyStrings(normalizedKeys, diagnostics, token);
                }
                finally
                {
                    Array.Clear(normalizedKeys);
                }
            },
            cancellationToken);
    }

    private async Task<ImageBatchDecryptResult> ScanAndDecryptAsync(
        string inputDir,
        string outputDir,
        byte? xorKey,
        IProgress<int>? progress,
        bool allowNativeWxgf,
        CounterSet? diagnostics,
        Func<CancellationToken, KeyRing> keyRingFactory,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(keyRingFactory);
        cancellationToken.ThrowIfCancellationRequested();

        // Enumeration, key parsing and XOR voting run on the thread pool.
        var (plan, inputExists) = await Task.Run(() => ScanDirectory(), cancellationToken);
        var files = plan.Files;
        if (!inputExists || files.Count == 0)
        {
            // The key ring is null on this path, because it is created only after at least one
            // file is found.
            plan.KeyRing?.Dispose();
            // An empty or missing input still reports 100, so listeners always see completion.
            progress?.Report(100);
            return new ImageBatchDecryptResult(
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                0,
                0,
                0,
                0,
                0);
        }

        var keyRing = plan.KeyRing ?? throw new InvalidOperationException(UiStrings.bfU());
        try
        {
            // Reflects only the caller's argument; a key chosen by voting is passed as not
            // explicit.
            var xorKeyGiven = xorKey.HasValue;
            var resolvedXorKey = plan.XorKey;
            var results = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var processedCount = 0;
            var v1Count = 0;
            var v2Count = 0;
            var writtenCount = 0;
            var failedCount = 0;
            var throttle = new ProgressThrottle(progress, files.Count);
            // ?? is evaluated before ?:. Diagnostics runs use one worker, otherwise half the
            // processors with a minimum of one. Example: 8 processors give 4, one processor gives
            // 1.
            var options = new ParallelOptions
            {
                CancellationToken = cancellationToken,
                MaxDegreeOfParallelism = diagnostics?.IsEnabled() ?? false
                    ? 1
                    : Math.Max(1, Environment.ProcessorCount / 2)
            };

            await Parallel.ForEachAsync(files, options, async (filePath, token) =>
            {
                // Classified outside the try; GetHeaderKind returns Other instead of throwing on
                // IO errors.
                var kind = GetHeaderKind(filePath);
                try
                {
                    try
                    {
                        // V1 and V2 are counted by header whether or not decryption succeeds. The
                        // written and failed counts cover only other files.
                        if (kind == HeaderKind.V1)
                            Interlocked.Increment(ref v1Count);
                        else if (kind == HeaderKind.V2)
                            Interlocked.Increment(ref v2Count);

                        // 保持输入目录的相对结构
                        var relativeDirectory = Path.GetDirectoryName(Path.GetRelativePath(inputDir, filePath)) ?? string.Empty;
                        // A file directly in inputDir has an empty relative directory and goes to
                        // outputDir itself.
                        var targetDirectory = Path.Combine(outputDir, relativeDirectory);
                        var savedPath = await SaveImageAsync(
                            filePath,
                            targetDirectory,
                            keyRing,
                            resolvedXorKey,
                            xorKeyGiven,
                            allowNativeWxgf,
                            diagnostics,
                            token);
                        if (savedPath != null)
                        {
                            results[filePath] = savedPath;
                            if (kind == HeaderKind.Other)
                                Interlocked.Increment(ref writtenCount);
                        }
                        else if (kind == HeaderKind.Other)
                        {
                            Interlocked.Increment(ref failedCount);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation propagates so Parallel.ForEachAsync stops; any other error
                        // only counts as a failure.
                        throw;
                    }
                    catch
                    {
                        if (kind == HeaderKind.Other)
                            Interlocked.Increment(ref failedCount);
                    }
                }
                finally
                {
                    // Counted in finally, so progress advances for failed files too.
                    var processed = Interlocked.Increment(ref processedCount);
                    throttle.ReportProgress(processed);
                }
            });

            // Sends the final 100, which ReportProgress never sends.
            throttle.Complete();
            return new ImageBatchDecryptResult(
                new Dictionary<string, string>(results, StringComparer.OrdinalIgnoreCase),
                files.Count,
                Volatile.Read(ref v1Count),
                Volatile.Read(ref v2Count),
                Volatile.Read(ref writtenCount),
                Volatile.Read(ref failedCount));
        }
        finally
        {
            // The ring is disposed even when the loop throws or is cancelled, zeroing its keys.
            keyRing.Dispose();
        }

        (ScanPlan Plan, bool InputExists) ScanDirectory()
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!Directory.Exists(inputDir))
                return (new ScanPlan(new List<string>(), null, xorKey), false);

            // The output folder is created only when the input folder exists.
            Directory.CreateDirectory(outputDir);
            var foundFiles = new List<string>();
            foreach (var file in Directory.EnumerateFiles(inputDir, UiStrings.xu(), SearchOption.AllDirectories))
            {
                cancellationToken.ThrowIfCancellationRequested();
                foundFiles.Add(file);
            }

            foundFiles.Sort(StringComparer.OrdinalIgnoreCase);
            if (foundFiles.Count == 0)
                return (new ScanPlan(foundFiles, null, xorKey), true);

            // Built only when there are files, so an empty tree never parses keys.
            var createdKeyRing = keyRingFactory(cancellationToken);
            try
            {
                var selectedXorKey = xorKey ?? SelectMatchingVersionStandard(foundFiles, cancellationToken);
                return (new ScanPlan(foundFiles, createdKeyRing, selectedXorKey), true);
            }
            catch
            {
                // If XOR voting throws, including on cancellation, the new ring is zeroed here
                // because it never reaches the caller's finally.
                createdKeyRing.Dispose();
                throw;
            }
        }
    }

    /// <summary>读取文件头判断 V1 / V2 / 其他格式；无法读取时视为其他格式。</summary>
    private static HeaderKind GetHeaderKind(string filePath)
    {
        try
        {
            // Delete sharing lets the header be read while another process holds the file open for
            // writing or deletion.
            using var stream = new FileStream(
                filePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            Span<byte> header = stackalloc byte[MagicV2.Length];
            if (stream.Read(header) != header.Length)
                return HeaderKind.Other;
            if (header.SequenceEqual(MagicV1))
                return HeaderKind.V1;
            return header.SequenceEqual(MagicV2) ? HeaderKind.V2 : HeaderKind.Other;
        }
        catch (IOException)
        {
            return HeaderKind.Other;
        }
        catch (UnauthorizedAccessException)
        {
            return HeaderKind.Other;
        }
    }

    private static ImageEncryptionFormat DetectFormat(ReadOnlySpan<byte> data)
    {
        // Anything without a V1 or V2 magic is treated as XOR, and DecryptXorImage decides whether
        // it really is one.
        if (data.StartsWith(MagicV2)) return ImageEncryptionFormat.V2;
        if (data.StartsWith(MagicV1)) return ImageEncryptionFormat.V1;
        return ImageEncryptionFormat.Xor;
    }

    private static string[] NormalizeKeys(IReadOnlyList<string> v2AesKeys)
    {
        // Blank entries are dropped and the rest trimmed and deduplicated by ordinal comparison,
        // keeping first-seen order. Example: " k1 ", "k1" and "" give just "k1".
        var normalized = new HashSet<string>(StringComparer.Ordinal);
        var accepted = new List<string>(v2AesKeys.Count);
        foreach (var key in v2AesKeys)
        {
            if (string.IsNullOrWhiteSpace(key))
                continue;

            var trimmed = key.Trim();
            if (normalized.Add(trimmed))
                accepted.Add(trimmed);
        }

        return accepted.ToArray();
    }

    /// <summary>
    /// V2 解密：先试缓存命中的密钥，再试最近成功的密钥，最后遍历其余密钥。
    /// </summary>
    private static byte[]? DecryptV2(
        byte[] data,
        KeyRing keyRing,
        byte? xorKey,
        bool explicitXorKey,
        bool allowNativeWxgf,
        CounterSet? diagnostics,
        CancellationToken cancellationToken)
    {
        // && binds tighter than ||, so native "wxgf" output is allowed when the caller allows it,
        // or when an explicit XOR key was given and the header is the legacy 1024-byte form. The
        // flag is also part of the key id, so cache entries made with and without it never mix.
        var nativeWxgfOutput = allowNativeWxgf || explicitXorKey && IsLegacyV2Header(data);
        var hasKeyId = ImageKeyId.TryParse(data, nativeWxgfOutput, out var keyId);
        var cachedIndex = -1;
        var hasCachedIndex = hasKeyId && keyRing.TryGetKeyIndex(keyId, out cachedIndex);
        if (!hasCachedIndex)
            cachedIndex = -1;
        // A key id remembered as unmatched makes later files with the same first ciphertext block
        // fail at once, without trying any key. The cache lives only as long as this key ring.
        if (hasCachedIndex && KeyRing.IsInvalidIndex(cachedIndex))
        {
            cancellationToken.ThrowIfCancellationRequested();
            diagnostics?.IncrementFailures();
            return null;
        }

        // Set as soon as any key passes the one-block check, even if full decryption later fails.
        // Only files where no key passed are remembered as unmatched.
        var anyKeyMatched = false;
        if (cachedIndex >= 0)
        {
            var cached = TryKey(cachedIndex);
            if (cached != null)
            {
                diagnostics?.IncrementCacheHits();
                return cached;
            }
        }

        // The last successful key is tried next unless it is the cached one just tried. An index
        // of -1 falls outside the range check in TryKey and yields null.
        var lastIndex = keyRing.LastKeyIndex;
        if (lastIndex != cachedIndex)
        {
            var recent = TryKey(lastIndex);
            if (recent != null)
                return recent;
        }

        for (var index = 0; index < keyRing.KeyCount; index++)
        {
            if (index == cachedIndex || index == lastIndex)
                continue;

            var decrypted = TryKey(index);
            if (decrypted != null)
                return decrypted;
        }

        cancellationToken.ThrowIfCancellationRequested();
        // TryAdd never overwrites an index another worker stored for the same id.
        if (hasKeyId && !anyKeyMatched)
            keyRing.RememberUnmatched(keyId);
        return null;

        byte[]? TryKey(int index)
        {
            if (index < 0 || index >= keyRing.KeyCount)
                return null;

            cancellationToken.ThrowIfCancellationRequested();
            var key = keyRing.GetKey(index);
            diagnostics?.IncrementTally();
            // Cheap filter: only the first ciphertext block is decrypted before paying for the
            // full container.
            if (!IsDecryptedAES128ECBPayloadValid(data, key, nativeWxgfOutput))
                return null;

            anyKeyMatched = true;
            diagnostics?.IncrementKeyMatches();
            // V2 与 V1 容器布局相同，仅 AES 密钥不同
            var decrypted = DecryptV1(data, key, xorKey, explicitXorKey);
            if (decrypted == null)
                return null;

            // Without native output a "wxgf" result counts as a miss, and the search moves on to
            // the next key.
            if (!nativeWxgfOutput && decrypted.AsSpan().StartsWith("wxgf"u8))
            {
                CryptographicOperations.ZeroMemory(decrypted);
                return null;
            }

            // The plaintext is zeroed before the cancellation exception leaves.
            if (cancellationToken.IsCancellationRequested)
            {
                CryptographicOperations.ZeroMemory(decrypted);
                cancellationToken.ThrowIfCancellationRequested();
            }

            // Also updates the ring's last successful index, which the next file tries second.
            if (hasKeyId)
                keyRing.SetKeyIndex(keyId, index);
            return decrypted;
        }
    }

    /// <summary>V0 XOR 加密</summary>
    internal static byte[]? DecryptXorImage(byte[] data)
    {
        if (data.Length < 4) return null;

        // The key comes from the first byte against each magic in turn, and the first candidate
        // yielding a valid image wins. The order of XorMagicDictionary therefore matters, and the
        // two-byte BMP magic is tried last. An unencrypted PNG gives key 0 and comes back
        // unchanged.
        foreach (var magicDictValue in XorMagicDictionary)
        {
            var xorKey = (byte)(data[0] ^ magicDictValue[0]);

            if (!CheckMagicDict(data, magicDictValue, xorKey))
                continue;

            var decrypted = new byte[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                decrypted[i] = (byte)(data[i] ^ xorKey);
            }

            if (IsValidImage(decrypted) && IsValidImageFormat(decrypted))
                return decrypted;
        }

        return null;
    }

    /// <summary>检查 XOR 后的文件头是否与魔数一致</summary>
    private static bool CheckMagicDict(byte[] data, byte[] magicDictValue, byte xorKey)
    {
        if (data.Length < magicDictValue.Length)
            return false;

        for (int i = 0; i < magicDictValue.Length; i++)
        {
            if ((byte)(data[i] ^ xorKey) != magicDictValue[i])
                return false;
        }

        return true;
    }

    /// <summary>按 PKCS7 填充后的长度（整块时补一整块）</summary>
    private static int PadTo16(int length)
    {
        // Example: 1000 becomes 1008 and 1024 becomes 1040.
        int remainder = length % 16;
        return remainder == 0 ? length + 16 : length + (16 - remainder);
    }

    // AES-ECB 解密
    private static byte[]? DecryptAesEcb(byte[] data, byte[] key)
    {
        try
        {
            using var aes = Aes.Create();
            aes.Key = key;
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.PKCS7;

            using var decryptor = aes.CreateDecryptor();
            return decryptor.TransformFinalBlock(data, 0, data.Length);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    /// <summary>快速验证 V2 首个 AES 块解密后是否为已知图片头。</summary>
    private static bool IsDecryptedAES128ECBPayloadValid(
        ReadOnlySpan<byte> data,
        byte[] key,
        bool nativeWxgfOutput)
    {
        // Needs the 15-byte header plus one full block.
        if (data.Length < 0x0F + 16)
            return false;

        Span<byte> decrypted = stackalloc byte[16];
        try
        {
            using var aes = Aes.Create();
            aes.Key = key;
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.None;
            if (!aes.TryDecryptEcb(
                    data.Slice(0x0F, 16),
                    decrypted,
                    PaddingMode.None,
                    out var written) ||
                written != decrypted.Length)
            {
                return false;
            }

            // && binds tighter than ||, so the last test is RIFF at offset 0 together with WEBP at
            // offset 8, both inside the first block. The "wxgf" magic counts only when native
            // output is allowed.
            return decrypted.StartsWith((ReadOnlySpan<byte>)[0xFF, 0xD8, 0xFF]) ||
                   decrypted.StartsWith((ReadOnlySpan<byte>)[0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]) ||
                   decrypted.StartsWith("GIF87a"u8) ||
                   decrypted.StartsWith("GIF89a"u8) ||
                   decrypted.StartsWith((ReadOnlySpan<byte>)[0x49, 0x49, 0x2A, 0x00]) ||
                   decrypted.StartsWith((ReadOnlySpan<byte>)[0x4D, 0x4D, 0x00, 0x2A]) ||
                   decrypted.StartsWith((ReadOnlySpan<byte>)[0x42, 0x4D]) ||
                   (nativeWxgfOutput && decrypted.StartsWith((ReadOnlySpan<byte>)[0x77, 0x78, 0x67, 0x66])) ||
                   decrypted.StartsWith((ReadOnlySpan<byte>)[0x52, 0x49, 0x46, 0x46]) &&
                   decrypted.Slice(8, 4).SequenceEqual((ReadOnlySpan<byte>)[0x57, 0x45, 0x42, 0x50]);
        }
        catch (CryptographicException)
        {
            return false;
        }
        finally
        {
            // Clears the stack block whether the check passed, failed or threw.
            CryptographicOperations.ZeroMemory(decrypted);
        }
    }

    // 解析多种字符串编码格式的 key
    private static List<byte[]> ParseKeyCandidates(string keyStr)
    {
        // Candidate order decides which key is tried first. Example: a 32-character hex string
        // gives up to four keys. These are its first 16 ASCII bytes, all 32 ASCII bytes and 16
        // hex-decoded bytes. Because the string is also valid Base64, it gives 24 decoded bytes as
        // well.
        var res = new List<byte[]>();
        var cleanStr = keyStr.Trim();

        // 策略 1: String 的 ASCII 编码 (取前 16 字节)
        byte[] asciiBytes = Encoding.ASCII.GetBytes(cleanStr);
        if (asciiBytes.Length >= 16)
        {
            // The 16-byte prefix is copied before the next step, because AddUniqueKey zeroes
            // asciiBytes itself if it is rejected.
            AddUniqueKey(res, asciiBytes.AsSpan(0, 16).ToArray());
        }

        // 策略 2: 完整的原始的 ASCII 字节
        AddUniqueKey(res, asciiBytes);

        // 策略 3: 十六进制解析
        if (cleanStr.Length % 2 == 0 && cleanStr.All(Uri.IsHexDigit))
        {
            try
            {
                AddUniqueKey(res, Convert.FromHexString(cleanStr));
            }
            catch (FormatException) { /* Ignore */ }
        }

        // 策略 4: Base64 解析
        try
        {
            AddUniqueKey(res, Convert.FromBase64String(cleanStr));
        }
        catch (FormatException) { /* Ignore */ }

        return res;
    }

    /// <summary>只接收合法 AES 长度且未出现过的密钥，其余候选清零丢弃。</summary>
    internal static void AddUniqueKey(List<byte[]> keys, byte[] candidate)
    {
        // Takes ownership of the candidate: it is either stored in keys or zeroed, so callers must
        // not use the array afterwards.
        if (candidate.Length == 16 || candidate.Length == 24 || candidate.Length == 32)
        {
            if (!keys.Any(existing => existing.AsSpan().SequenceEqual(candidate)))
            {
                keys.Add(candidate);
                return;
            }
        }

        CryptographicOperations.ZeroMemory(candidate);
    }

    /// <summary>由最近 64 个 V2 文件的文件尾推断 XOR 密钥，取票数最多者。</summary>
    private static byte? SelectMatchingVersionStandard(
        IEnumerable<string> candidatePaths,
        CancellationToken cancellationToken)
    {
        // Runs only when the caller gave no XOR key. It looks at the 64 most recently written
        // ".dat" files, reads each one whole and votes only from V2 headers. The AES part is not
        // decrypted, so any file whose last two bytes agree casts a vote.
        var votes = new Dictionary<byte, int>();
        foreach (var file in candidatePaths.Where(
                     static path => path.EndsWith(
                         ".dat",
                         StringComparison.OrdinalIgnoreCase))
                     .OrderByDescending(File.GetLastWriteTimeUtc)
                     .Take(64))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var data = File.ReadAllBytes(file);
                cancellationToken.ThrowIfCancellationRequested();
                if (data.Length < HeaderSize ||
                    DetectFormat(data) != ImageEncryptionFormat.V2)
                {
                    continue;
                }

                // Offset 10 holds the XOR tail length, the same field DecryptV1 reads.
                var v2CipherLen = data.Length >= HeaderSize
                    ? BitConverter.ToInt32(data, 10)
                    : 0;
                if (SniffVersionByte(data, v2CipherLen) is { } byteValue)
                    votes[byteValue] = votes.GetValueOrDefault(byteValue) + 1;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                // 无法读取的文件不参与投票
            }
        }

        // Null when no file voted. Each file then falls back to its own sniffed key or the
        // default.
        return votes.Count == 0
            ? null
            : votes.OrderByDescending(static pair => pair.Value).First().Key;
    }

    /// <summary>由 JPEG 文件尾 FF D9 推断 XOR 密钥</summary>
    private static byte? SniffVersionByte(byte[] data, int v2CipherLen)
    {
        // The tail must cover at least the final two bytes. Example: a file ending 0xED 0xCB gives
        // 0xED ^ 0xFF = 0x12 and 0xCB ^ 0xD9 = 0x12, so the key is 0x12. If the two results differ
        // there is no key.
        if (v2CipherLen >= 2 && v2CipherLen <= data.Length)
        {
            var versionByte = (byte)(data[^2] ^ 0xFF);
            var footerByte = (byte)(data[^1] ^ 0xD9);
            return versionByte == footerByte ? versionByte : null;
        }

        return null;
    }

    /// <summary>验证解密图片是否有效</summary>
    private static bool IsValidImage(ReadOnlySpan<byte> data)
    {
        // A ".dat" answer from the inspector means the content was not recognised.
        return data.Length >= 4 &&
               MediaContainerInspector.DetectExtension(data) != ".dat";
    }

    /// <summary>检查是否为带 1024 字节 AES 段标记的旧版 V2 文件头</summary>
    private static bool IsLegacyV2Header(ReadOnlySpan<byte> data)
        => data.Length >= 15 &&
           data.StartsWith(MagicV2) &&
           BinaryPrimitives.ReadInt32LittleEndian(data.Slice(6, 4)) == 1024 &&
           data[14] == 1;

    /// <summary>检查是否为已知的媒体容器格式</summary>
    private static bool IsValidImageFormat(byte[] data) =>
        MediaContainerInspector.Inspect(data).Status == MediaInspectionStatus.KnownContainer;

    /// <summary>獲取圖片擴展名</summary>
    public static string DetectImageExtension(ReadOnlySpan<byte> data) =>
        GetImageExtension(data);

    /// <summary>獲取圖片擴展名</summary>
    private static string GetImageExtension(ReadOnlySpan<byte> data) =>
        MediaContainerInspector.DetectExtension(data);

    private static byte[]? DecryptV1(
        byte[] data,
        string keyText,
        byte? xorKey,
        bool explicitXorKey)
    {
        if (string.IsNullOrWhiteSpace(keyText))
            return null;

        // Candidates are tried in parse order and the first valid result wins. All of them are
        // zeroed afterwards, including the one that worked.
        var candidates = ParseKeyCandidates(keyText);
        try
        {
            foreach (var key in candidates)
            {
                var result = DecryptV1(data, key, xorKey, explicitXorKey);
                if (result != null)
                    return result;
            }

            return null;
        }
        finally
        {
            foreach (var key in candidates)
                CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// Container layout: a 15-byte header with the AES plaintext length at offset 6 and the XOR
    /// tail length at offset 10, then the AES-ECB segment padded to 16, then bytes stored as they
    /// are, then the XOR tail. Example: a 5000-byte file with lengths 1024 and 100 gives a
    /// 1040-byte segment ending at 1055, a tail starting at 4900, 3845 raw bytes and a 4969-byte
    /// result.
    /// </summary>
    private static byte[]? DecryptV1(
        byte[] data,
        byte[] key,
        byte? xorKey,
        bool explicitXorKey)
    {
        if (data.Length < HeaderSize)
            return null;

        // 解析 header
        var aesSize = BitConverter.ToInt32(data, 6);
        var xorSize = BitConverter.ToInt32(data, 10);

        if (aesSize <= 0 || xorSize < 0)
            return null;

        // 计算填充后的 AES 大小
        var alignedAesSize = PadTo16(aesSize);

        // 偏移量验证
        var AesOffset = HeaderSize + alignedAesSize;
        var restLen = data.Length - xorSize;

        // Rejects a segment that runs past the file, or a tail that would overlap it.
        if (AesOffset > data.Length || restLen < AesOffset)
            return null;

        // 提取 AES 加密段
        byte[] Aes16 = data.AsSpan(HeaderSize, alignedAesSize).ToArray();
        try
        {
            var decryptedAes = DecryptAesEcb(Aes16, key);
            if (decryptedAes == null)
                return null;

            try
            {
                // PKCS7 removal must give back exactly the stated length; a wrong key gives a
                // different length or a padding error.
                if (decryptedAes.Length != aesSize)
                    return null;

                // 构建结果数据
                var unalignedLen = restLen - AesOffset;
                byte[]? harvestResult = null;
                foreach (var derived in DeriveV1PaddingCandidates(
                             data,
                             decryptedAes,
                             xorKey,
                             explicitXorKey,
                             xorSize))
                {
                    var result = new byte[decryptedAes.Length + unalignedLen + xorSize];

                    Buffer.BlockCopy(decryptedAes, 0, result, 0, decryptedAes.Length);

                    if (unalignedLen > 0)
                    {
                        Buffer.BlockCopy(data, AesOffset, result, decryptedAes.Length, unalignedLen);
                    }

                    var restStart = decryptedAes.Length + unalignedLen;
                    for (int i = 0; i < xorSize; i++)
                    {
                        result[restStart + i] = (byte)(data[restLen + i] ^ derived.Value);
                    }

                    if (!IsValidImage(result) || !IsValidImageFormat(result))
                    {
                        CryptographicOperations.ZeroMemory(result);
                        continue;
                    }

                    // 调用方明确给出的 XOR 密钥优先
                    if (derived.Flag)
                    {
                        if (harvestResult != null)
                            CryptographicOperations.ZeroMemory(harvestResult);
                        return result;
                    }

                    // Candidates not marked explicit must agree byte for byte. Example: with no
                    // key given, a sniffed key and the default key that both yield valid but
                    // different images give null. With a zero-length tail every candidate gives
                    // the same bytes, so the first valid result stands.
                    if (harvestResult == null)
                    {
                        harvestResult = result;
                    }
                    else if (!MemoryExtensions.AsSpan(harvestResult).SequenceEqual(result))
                    {
                        // 多个候选得到不同结果时无法判断，放弃
                        CryptographicOperations.ZeroMemory(harvestResult);
                        CryptographicOperations.ZeroMemory(result);
                        return null;
                    }
                    else
                    {
                        CryptographicOperations.ZeroMemory(result);
                    }
                }

                // Null when no candidate produced a valid image.
                return harvestResult;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(decryptedAes);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(Aes16);
        }
    }

    /// <summary>列出 XOR 尾段可用的密钥候选：给定密钥、由 JPEG 文件尾推断的密钥、默认密钥。</summary>
    private static IEnumerable<XorCandidate> DeriveV1PaddingCandidates(
        byte[] data,
        byte[] decryptedAes,
        byte? xorKey,
        bool explicitXorKey,
        int xorSize)
    {
        // Order matters. The given key comes first and is marked explicit only when the caller
        // passed it. In batch runs a key chosen by voting arrives unmarked, so it must agree with
        // the sniffed key. The default is tried only when no key was given, and seen drops
        // repeats.
        var seen = new HashSet<byte>();
        if (xorKey.HasValue && seen.Add(xorKey.Value))
            yield return new XorCandidate(xorKey.Value, explicitXorKey);

        // Sniffing the file's last two bytes only makes sense when the decrypted head starts with
        // the JPEG marker.
        if (decryptedAes.AsSpan().StartsWith((ReadOnlySpan<byte>)[0xFF, 0xD8, 0xFF]))
        {
            var sniffed = SniffVersionByte(data, xorSize);
            if (sniffed.HasValue && seen.Add(sniffed.Value))
                yield return new XorCandidate(sniffed.Value, false);
        }

        if (!xorKey.HasValue && seen.Add(DefaultXorKey))
            yield return new XorCandidate(DefaultXorKey, false);
    }

    private sealed record ScanPlan(List<string> Files, KeyRing? KeyRing, byte? XorKey);

    /// <summary>按百分比和时间间隔节流进度报告。</summary>
    private sealed class ProgressThrottle
    {
        private const long ReportIntervalMs = 200L;
        private readonly IProgress<int>? _progress;
        private readonly int _totalFiles;
        private readonly object _gate = new();
        private int _lastReported = -1;
        /// <summary>
        /// Starting the clock at construction means nothing is reported in the first 200 ms unless
        /// every file is already done.
        /// </summary>
        private long _lastReportTicks = Environment.TickCount64;

        public ProgressThrottle(IProgress<int>? progress, int totalFiles)
        {
            _progress = progress;
            _totalFiles = totalFiles;
        }

        public void ReportProgress(int completedFiles)
        {
            // With no listener or no files nothing is sent here, but Complete still sends 100 when
            // there is a listener.
            if (_progress == null || _totalFiles <= 0)
                return;

            // Capped at 99 so only Complete reports 100. Example: with 3 files the steps are 33,
            // 66 and 99.
            var percent = Math.Min(99, (int)((long)completedFiles * 100 / _totalFiles));
            // Called from parallel workers; the lock keeps reported values rising.
            lock (_gate)
            {
                if (percent <= _lastReported)
                    return;

                var now = Environment.TickCount64;
                // The call that sees every file done skips the interval.
                if (completedFiles < _totalFiles && now - _lastReportTicks < ReportIntervalMs)
                    return;

                _lastReported = percent;
                _lastReportTicks = now;
                _progress.Report(percent);
            }
        }

        public void Complete()
        {
            if (_progress == null)
                return;

            lock (_gate)
            {
                // Reports 100 at most once.
                if (_lastReported >= 100)
                    return;

                _lastReported = 100;
                _progress.Report(100);
            }
        }
    }

    /// <summary>持有密钥环并逐个解密文件；Dispose 后清零密钥。</summary>
    private sealed class KeyRingDecryptor : ISecretLoader, IDisposable
    {
        private readonly object _gate = new();
        private KeyRing? _keyRing;
        private readonly bool _allowNativeWxgf;

        internal KeyRingDecryptor(KeyRing keyRing, bool allowNativeWxgf)
        {
            _keyRing = keyRing;
            _allowNativeWxgf = allowNativeWxgf;
        }

        public byte[]? LoadKey(string datFilePath, CancellationToken cancellationToken)
        {
            // The lock serialises every load on this instance and keeps Dispose from zeroing keys
            // in the middle of a decryption. After Dispose a load throws ObjectDisposedException.
            lock (_gate)
            {
                var keyRing = _keyRing
                              ?? throw new ObjectDisposedException(nameof(KeyRingDecryptor));
                // No XOR key is given, so V1 tails use the sniffed key or the default.
                return DecryptAndDetectFormat(
                    datFilePath,
                    keyRing,
                    xorKey: null,
                    explicitXorKey: false,
                    allowNativeWxgf: _allowNativeWxgf,
                    diagnostics: null,
                    cancellationToken);
            }
        }

        public void Dispose()
        {
            lock (_gate)
            {
                // Dispose may run more than once; only the first call disposes the ring.
                var keyRing = _keyRing;
                _keyRing = null;
                if (keyRing == null)
                    return;

                keyRing.Dispose();
            }
        }
    }

    /// <summary>已解析的 V2 密钥环，记录每个文件头最后命中的密钥。</summary>
    private sealed class KeyRing : IDisposable
    {
        private const int NoMatch = -1;
        private byte[][] _keys;
        private int _lastKeyIndex = NoMatch;
        /// <summary>
        /// Maps a key id to the index that decrypted it, or NoMatch when no key passed. It is
        /// shared by every parallel worker of one batch.
        /// </summary>
        private readonly ConcurrentDictionary<ImageKeyId, int> _keyIndexes = new();

        private KeyRing(byte[][] keys)
        {
            _keys = keys;
        }

        public int KeyCount => _keys.Length;
        public int LastKeyIndex => Volatile.Read(ref _lastKeyIndex);
        public byte[] GetKey(int index) => _keys[index];

        /// <summary>
        /// Keys are deduplicated by content across all strings and keep first-seen order. Each slot
        /// is set to an empty array once its key is stored or zeroed, so the finally block zeroes
        /// only arrays not handed over.
        /// </summary>
        public static KeyRing FromKeyStrings(
            IReadOnlyList<string> keyStrings,
            CounterSet? diagnostics,
            CancellationToken cancellationToken)
        {
            var keys = new List<byte[]>();
            var seenKeys = new HashSet<byte[]>(ByteArrayComparer.Instance);

            try
            {
                foreach (var keyText in keyStrings)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var candidates = ParseKeyCandidates(keyText);
                    try
                    {
                        for (var index = 0; index < candidates.Count; index++)
                        {
                            var key = candidates[index];
                            if (!seenKeys.Add(key))
                            {
                                CryptographicOperations.ZeroMemory(key);
                                candidates[index] = Array.Empty<byte>();
                            }
                            else
                            {
                                keys.Add(key);
                                candidates[index] = Array.Empty<byte>();
                            }
                        }
                    }
                    finally
                    {
                        foreach (var leftover in candidates)
                        {
                            if (leftover.Length != 0)
                                CryptographicOperations.ZeroMemory(leftover);
                        }
                    }
                }

                diagnostics?.SetSecondary(keys.Count);
                return new KeyRing(keys.ToArray());
            }
            catch
            {
                // On failure every key already collected is zeroed before rethrowing.
                foreach (var key in keys)
                    CryptographicOperations.ZeroMemory(key);
                throw;
            }
        }

        /// <summary>
        /// Only 16-byte entries are used and others are skipped. Each key is copied, so zeroing
        /// here never touches the source.
        /// </summary>
        public static KeyRing FromKeySource(
            KeyMaterialSet keySource,
            CounterSet? diagnostics,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(keySource);
            var keys = new List<byte[]>();
            var seenKeys = new HashSet<byte[]>(ByteArrayComparer.Instance);
            try
            {
                for (var index = 0; index < keySource.KeyCount(); index++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    ReadOnlyMemory<byte> source = keySource.GetKey(index);
                    if (source.Length == 16)
                    {
                        var key = source.ToArray();
                        if (!seenKeys.Add(key))
                            CryptographicOperations.ZeroMemory(key);
                        else
                            keys.Add(key);
                    }
                }

                diagnostics?.SetSecondary(keys.Count);
                return new KeyRing(keys.ToArray());
            }
            catch
            {
                foreach (var key in keys)
                    CryptographicOperations.ZeroMemory(key);
                throw;
            }
        }

        public bool TryGetKeyIndex(ImageKeyId keyId, out int keyIndex)
            => _keyIndexes.TryGetValue(keyId, out keyIndex);

        public void SetKeyIndex(ImageKeyId keyId, int keyIndex)
        {
            Volatile.Write(ref _lastKeyIndex, keyIndex);
            _keyIndexes[keyId] = keyIndex;
        }

        public void RememberUnmatched(ImageKeyId keyId)
            => _keyIndexes.TryAdd(keyId, NoMatch);

        public static bool IsInvalidIndex(int keyIndex) => keyIndex == NoMatch;

        public void Dispose()
        {
            // Exchange makes a second or concurrent Dispose see an empty array, so keys are zeroed
            // once. Afterwards KeyCount is 0.
            var keys = Interlocked.Exchange(ref _keys, Array.Empty<byte[]>());
            foreach (var key in keys)
                CryptographicOperations.ZeroMemory(key);
            Array.Clear(keys);
            _keyIndexes.Clear();
        }
    }

    /// <summary>以 V2 密文首块标识同一密钥加密的文件。</summary>
    private readonly struct ImageKeyId : IEquatable<ImageKeyId>
    {
        private readonly ulong _prefix0;
        private readonly ulong _prefix1;
        private readonly bool _nativeWxgfOutput;

        private ImageKeyId(ulong prefix0, ulong prefix1, bool nativeWxgfOutput)
        {
            _prefix0 = prefix0;
            _prefix1 = prefix1;
            _nativeWxgfOutput = nativeWxgfOutput;
        }

        public static bool TryParse(
            ReadOnlySpan<byte> data,
            bool nativeWxgfOutput,
            out ImageKeyId keyId)
        {
            // Same minimum as the one-block check, so a file too short for an id also fails that
            // check.
            if (data.Length < 0x0F + 16)
            {
                keyId = default;
                return false;
            }

            // The two halves are only compared for equality, so the byte order used to pack them
            // does not matter.
            var prefix = data.Slice(0x0F, 16);
            keyId = new ImageKeyId(
                BinaryPrimitives.ReadUInt64LittleEndian(prefix),
                BinaryPrimitives.ReadUInt64LittleEndian(prefix[8..]),
                nativeWxgfOutput);
            return true;
        }

        public bool Equals(ImageKeyId other)
            => _prefix0 == other._prefix0 &&
               _prefix1 == other._prefix1 &&
               _nativeWxgfOutput == other._nativeWxgfOutput;

        public override bool Equals(object? obj)
            => obj is ImageKeyId other && Equals(other);

        public override int GetHashCode()
            => HashCode.Combine(_prefix0, _prefix1, _nativeWxgfOutput);
    }

    private sealed class ByteArrayComparer : IEqualityComparer<byte[]>
    {
        public static ByteArrayComparer Instance { get; } = new();

        public bool Equals(byte[]? left, byte[]? right)
            => left == right ||
               (left != null && right != null && left.AsSpan().SequenceEqual(right));

        /// <summary>
        /// Hashes the length and every byte, matching the content equality above.
        /// </summary>
        public int GetHashCode(byte[] value)
        {
            var hash = new HashCode();
            hash.Add(value.Length);
            foreach (var byteValue in value)
                hash.Add(byteValue);
            return hash.ToHashCode();
        }
    }

    private readonly record struct XorCandidate(byte Value, bool Flag);

    private enum HeaderKind
    {
        V1,
        V2,
        Other,
    }
}
