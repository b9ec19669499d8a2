/*
 * Implements a client for a framed backup transfer protocol over a stream that must be both
 * readable and writable. The calls must come in order. HandshakeAsync stores the device info.
 * RequestManifestAsync needs that info to report an authorized, unencrypted device, and it builds
 * the item lookup. DownloadItemAsync accepts only ids from that lookup. Every receive goes through
 * ReceiveFrameAsync, which turns device Error frames into exceptions. JSON payloads pass through
 * DeserializePayload, and each validation failure becomes an OppoMinaProtocolException with a
 * fixed code.
 */
namespace WeChatDecrypt.Recovery.Core.Acquisition.Oppo;

using System.Buffers.Binary;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Carving;

/// <summary>
/// OPPO 备份 MINA 协议客户端。
/// </summary>
public sealed class OppoMinaClient : IAsyncDisposable
{
    /// <summary>
    /// Payload JSON uses camelCase property names in both directions, for the item request and for
    /// the device info and manifest replies.
    /// </summary>
    private static readonly JsonSerializerOptions PayloadJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// These characters are rejected anywhere inside a path segment; separators are not listed
    /// because names are split on '/' before this check.
    /// </summary>
    private static readonly char[] ForbiddenPathCharacters = ['<', '>', ':', '"', '|', '?', '*'];

    private readonly Stream _stream;
    private readonly TcpClient _connection;
    private readonly OppoMinaFrameCodec _codec;
    /// <summary>
    /// Stays null until a handshake succeeds; HandshakeAsync clears it first, so a failed handshake
    /// leaves the client unauthorized.
    /// </summary>
    private OppoMinaDeviceInfo _deviceInfo;
    /// <summary>
    /// Stays null until a whole manifest validates, and it is cleared by each handshake and
    /// manifest request, so downloads need a fresh manifest after either call.
    /// </summary>
    private Dictionary<string, OppoBackupItemDescriptor> _itemsById;

    /// <summary>
    /// 使用已建立的双向流构造客户端。
    /// </summary>
    /// <param name="stream">可读写的双向流，本客户端不执行 TLS 握手。</param>
    /// <param name="options">协议选项。</param>
    /// <exception cref="ArgumentNullException"><paramref name="stream"/> 为 <see langword="null"/>。</exception>
    /// <exception cref="ArgumentException"><paramref name="stream"/> 不可读取或不可写入。</exception>
    public OppoMinaClient(Stream stream, OppoMinaProtocolOptions options = null)
        : this(stream, new OppoMinaFrameCodec(options))
    {
    }

    /// <summary>
    /// The connection is non-null only when ConnectAsync created it; DisposeAsync uses that to
    /// choose whether to dispose the TcpClient or the stream.
    /// </summary>
    private OppoMinaClient(Stream stream, OppoMinaFrameCodec codec, TcpClient connection = null)
    {
        ArgumentNullException.ThrowIfNull(stream);

        if (!stream.CanRead || !stream.CanWrite)
        {
            throw new ArgumentException("OPPO MINA 客户端要求可读且可写的流。", nameof(stream));
        }

        _stream = stream;
        _codec = codec;
        _connection = connection;
    }

    /// <summary>
    /// 连接到显式指定的主机和端口。
    /// </summary>
    /// <remarks>
    /// 本方法只建立 TCP 传输，不执行 TLS 握手。
    /// </remarks>
    public static async Task<OppoMinaClient> ConnectAsync(string host, int port, OppoMinaProtocolOptions options = null, CancellationToken cancellationToken = default)
    {
        OppoMinaFrameCodec codec = new(options);
        TcpClient connection = new();

        try
        {
            await connection.ConnectAsync(host, port, cancellationToken).ConfigureAwait(false);
            return new OppoMinaClient(connection.GetStream(), codec, connection);
        }
        catch
        {
            // Only failed connects dispose the TcpClient here; on success the new client owns it
            // and releases it in DisposeAsync.
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// 请求设备信息，并校验协议版本、机型及 ColorOS 版本。
    /// </summary>
    public async Task<OppoMinaDeviceInfo> HandshakeAsync(CancellationToken cancellationToken = default)
    {
        _deviceInfo = null;
        _itemsById = null;

        await SendAsync(OppoMinaFrameType.DeviceInfoRequest, default, cancellationToken).ConfigureAwait(false);

        OppoMinaFrame response = await ExpectFrameAsync(OppoMinaFrameType.DeviceInfoResponse, cancellationToken).ConfigureAwait(false);
        OppoMinaDeviceInfo info = DeserializePayload<OppoMinaDeviceInfo>(response.Payload);

        // The reported protocol version must equal the codec's exactly, and blank model or ColorOS
        // strings are treated as a malformed payload.
        if (info.ProtocolVersion != _codec.ProtocolVersion
            || string.IsNullOrWhiteSpace(info.Model)
            || string.IsNullOrWhiteSpace(info.ColorOsVersion))
        {
            throw InvalidPayload();
        }

        _deviceInfo = info;
        return info;
    }

    /// <summary>
    /// 请求备份清单，并校验清单元数据。
    /// </summary>
    /// <remarks>
    /// 保留文件名中的子目录，同时拒绝以分隔符结尾的名称、非法字符、控制字符及保留设备名。
    /// </remarks>
    public async Task<IReadOnlyList<OppoBackupItemDescriptor>> RequestManifestAsync(CancellationToken cancellationToken = default)
    {
        _itemsById = null;

        // The encrypted-stream check runs first, so an encrypted device gets the codec's
        // encryption error rather than the authorization error.
        if (_deviceInfo?.DeclaresEncryptedStream == true)
        {
            throw OppoMinaFrameCodec.CreateEncryptedFrameException();
        }

        // A null _deviceInfo also fails here, so a manifest cannot be requested before a
        // successful handshake.
        if (_deviceInfo?.IsAuthorized != true)
        {
            throw new OppoMinaProtocolException("manifest_not_authorized", "在检测到已授权的手机前不能读取公开清单。");
        }

        await SendAsync(OppoMinaFrameType.ManifestRequest, default, cancellationToken).ConfigureAwait(false);

        OppoMinaFrame response = await ExpectFrameAsync(OppoMinaFrameType.ManifestResponse, cancellationToken).ConfigureAwait(false);
        OppoBackupItemDescriptor[] manifest = DeserializePayload<OppoBackupItemDescriptor[]>(response.Payload);
        Dictionary<string, OppoBackupItemDescriptor> byId = new(manifest.Length, StringComparer.Ordinal);
        // File names are compared case-insensitively, so "a.txt" and "A.TXT" in one manifest count
        // as a duplicate and are rejected.
        HashSet<string> fileNames = new(StringComparer.OrdinalIgnoreCase);

        for (int index = 0; index < manifest.Length; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            OppoBackupItemDescriptor item = manifest[index];

            if (item is null
                || string.IsNullOrWhiteSpace(item.PackageName)
                || string.IsNullOrWhiteSpace(item.ItemId)
                || item.ExpectedBytes <= 0
                || !IsValidSha256OrNull(item.Sha256))
            {
                throw InvalidMetadata();
            }

            // The normalized copy is written back into the array, so the returned list and the
            // lookup both hold the normalized names.
            item = item with
            {
                RelativeFileName = NormalizeRelativeFileName(item.RelativeFileName)
            };

            if (!byId.TryAdd(item.ItemId, item) || !fileNames.Add(item.RelativeFileName))
            {
                throw InvalidMetadata();
            }

            manifest[index] = item;
        }

        // The lookup is published only after every entry passes, so any invalid entry leaves
        // downloads blocked.
        _itemsById = byId;
        return Array.AsReadOnly(manifest);
    }

    /// <summary>
    /// 下载一个备份项目，验证数据块序号及预期长度，并计算 SHA-256。
    /// </summary>
    public async Task<OppoMinaDownloadResult> DownloadItemAsync(
        string itemId,
        Stream destination,
        IProgress<OppoTransferProgress> progress = null,
        CancellationToken cancellationToken = default)
    {
        if (_itemsById is null || !_itemsById.TryGetValue(itemId, out OppoBackupItemDescriptor expected))
        {
            throw new OppoMinaProtocolException("unknown_item", "在读取公开清单且检测到已授权手机前不能传输备份项目。");
        }

        byte[] requestPayload = JsonSerializer.SerializeToUtf8Bytes(new ValueRequest<string>(itemId), PayloadJsonOptions);
        await SendAsync(OppoMinaFrameType.ManifestRequest, requestPayload, cancellationToken).ConfigureAwait(false);

        using IncrementalHash sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        // Chunk sequences must start at 0 and rise by exactly one; the counter is local, so each
        // download starts again at 0.
        uint expectedSequence = 0u;
        long copied = 0L;

        while (true)
        {
            OppoMinaFrame frame = await ReceiveFrameAsync(cancellationToken).ConfigureAwait(false);

            if (frame.Type == OppoMinaFrameType.TransferComplete)
            {
                // The completion payload must be an 8-byte big-endian count matching both the
                // bytes received and the manifest size. For example, with 5 expected bytes, chunks
                // of 3 and 2 followed by a count of 5 succeed, and a count of 4 fails.
                if (frame.Payload.Length != sizeof(long) || BinaryPrimitives.ReadInt64BigEndian(frame.Payload.Span) != copied || copied != expected.ExpectedBytes)
                {
                    throw HashMismatch();
                }

                return new OppoMinaDownloadResult(copied, Convert.ToHexString(sha256.GetHashAndReset()));
            }

            if (frame.Type != OppoMinaFrameType.ChunkData || frame.Payload.IsEmpty)
            {
                throw InvalidPayload();
            }

            // Rejecting uint.MaxValue keeps the increment below from wrapping back to 0.
            if (frame.Sequence != expectedSequence || expectedSequence == uint.MaxValue)
            {
                throw new OppoMinaProtocolException("sequence_regression", "OPPO MINA 数据块序号无法计数或发生序号回退。");
            }

            // Oversized chunks are rejected before writing; with 10 expected and 8 copied, a
            // 3-byte chunk fails because only 2 bytes remain.
            if (frame.Payload.Length > expected.ExpectedBytes - copied)
            {
                throw HashMismatch();
            }

            // The chunk is written before it is hashed; if the write throws, the download ends and
            // the data already written stays in the destination.
            await destination.WriteAsync(frame.Payload, cancellationToken).ConfigureAwait(false);
            sha256.AppendData(frame.Payload.Span);

            copied += frame.Payload.Length;
            expectedSequence++;
            progress?.Report(new OppoTransferProgress(copied, expected.ExpectedBytes));
        }
    }

    /// <summary>
    /// With a connection, disposing the TcpClient is enough; otherwise the caller-supplied stream
    /// is disposed, so this client takes ownership of it.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        if (_connection is not null)
        {
            _connection.Dispose();
            return ValueTask.CompletedTask;
        }

        return _stream.DisposeAsync();
    }

    private Task SendAsync(OppoMinaFrameType type, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken)
    {
        // Outgoing frames always carry sequence 0 and no flags; the only payload sent is the item
        // id request.
        OppoMinaFrame request = new(type, 0u, payload, OppoMinaFrameFlags.None);
        return _codec.WriteFrameAsync(_stream, request, cancellationToken);
    }

    private async Task<OppoMinaFrame> ExpectFrameAsync(OppoMinaFrameType expectedType, CancellationToken cancellationToken)
    {
        OppoMinaFrame frame = await ReceiveFrameAsync(cancellationToken).ConfigureAwait(false);

        if (frame.Type != expectedType)
        {
            throw InvalidPayload();
        }

        return frame;
    }

    private async Task<OppoMinaFrame> ReceiveFrameAsync(CancellationToken cancellationToken)
    {
        // Each read is capped at the codec's maximum payload size.
        OppoMinaFrame frame = await _codec.ReadFrameAsync(_stream, _codec.MaxPayload, cancellationToken).ConfigureAwait(false);

        // Error frames never reach callers as frames, so ExpectFrameAsync and the download loop
        // only see other frame types.
        if (frame.Type == OppoMinaFrameType.Error)
        {
            throw new OppoMinaProtocolException("device_error", "OPPO MINA 请求因检测到已授权手机中的公开通道错误而失败。");
        }

        return frame;
    }

    private static T DeserializePayload<T>(ReadOnlyMemory<byte> payload)
        where T : class
    {
        try
        {
            T value = JsonSerializer.Deserialize<T>(payload.Span, PayloadJsonOptions);
            // A JSON literal null gives a null value and is reported as an invalid payload, like
            // malformed JSON; other exception types are not caught here.
            return value ?? throw InvalidPayload();
        }
        catch (JsonException)
        {
            throw InvalidPayload();
        }
    }

    /// <summary>
    /// A missing hash is accepted; a present one must be exactly 64 ASCII hex digits in either
    /// case.
    /// </summary>
    private static bool IsValidSha256OrNull(string hash)
    {
        if (hash is null)
        {
            return true;
        }

        if (hash.Length != 64)
        {
            return false;
        }

        foreach (char c in hash)
        {
            if (!char.IsAsciiHexDigit(c))
            {
                return false;
            }
        }

        return true;
    }

    private static string NormalizeRelativeFileName(string name)
    {
        string normalized = ArchiveExtractor.NormalizeEntryName(name);

        // The trailing-separator check uses the raw name, so "dir/" is rejected whatever
        // normalization returns.
        if (string.IsNullOrEmpty(normalized) || name[^1] is '/' or '\\')
        {
            throw InvalidFileName();
        }

        foreach (string segment in normalized.Split('/'))
        {
            // A segment is rejected if it ends in a dot or space, contains a forbidden or control
            // character, or is a reserved device name; subdirectories themselves are allowed.
            if (segment.EndsWith('.')
                || segment.EndsWith(' ')
                || segment.IndexOfAny(ForbiddenPathCharacters) >= 0
                || IsReservedDeviceName(segment))
            {
                throw InvalidFileName();
            }

            foreach (char c in segment)
            {
                if (char.IsControl(c))
                {
                    throw InvalidFileName();
                }
            }
        }

        return normalized;
    }

    private static bool IsReservedDeviceName(string segment)
    {
        int extensionStart = segment.IndexOf('.');
        // The stem is the text before the first dot, with trailing spaces removed and upper-cased.
        // So "com1.txt" gives "COM1", and "nul .log" gives "NUL", which are both reserved.
        string stem = (extensionStart < 0 ? segment : segment[..extensionStart]).TrimEnd(' ').ToUpperInvariant();

        return stem is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$"
            || (stem.Length == 4
                && stem[3] is >= '1' and <= '9' or '\u00B2' or '\u00B3' or '\u00B9'
                && (stem.StartsWith("COM", StringComparison.Ordinal) || stem.StartsWith("LPT", StringComparison.Ordinal)));
    }

    private static OppoMinaProtocolException InvalidFileName() =>
        new("invalid_file_name", "OPPO MINA 备份项目文件名无效。");

    private static OppoMinaProtocolException InvalidPayload() =>
        new("invalid_payload", "OPPO MINA 对公开备份命令的载荷无效。");

    private static OppoMinaProtocolException InvalidMetadata() =>
        new("invalid_metadata", "OPPO MINA 公开备份元数据无效。");

    /// <summary>
    /// Size failures also use this code, both for oversized chunks and for a wrong final count.
    /// </summary>
    private static OppoMinaProtocolException HashMismatch() =>
        new("hash_mismatch", "OPPO MINA 下载项目大小或 SHA-256 验证失败。");
}
