/*
 * Encodes and decodes length-prefixed frames on a caller-owned stream, with the same layout both
 * ways: bytes 0–3 magic, 4 version, 5 flags, 6–7 type, 8–11 sequence and 12–15 payload length, all
 * big-endian, then a 4-byte checksum and the payload. WriteFrameAsync validates the frame, fills
 * the 20-byte prefix, computes the checksum over its first 16 bytes plus the payload, and writes
 * the prefix and then the payload. ReadFrameAsync reads the prefix, checks magic, version, length,
 * flags and type in that order, reads the payload and verifies the checksum. Each rejection throws
 * OppoMinaProtocolException with its own reason code.
 */
using System.Buffers.Binary;
using App.NtfsStreams;

namespace WeChatDecrypt.Recovery.Core.Acquisition.Oppo;

/// <summary>
/// Protocol configuration carried by frames.
/// </summary>
/// <param name="Magic">Fixed wire magic value.</param>
/// <param name="Version">Protocol version understood by the reader.</param>
/// <param name="MaxPayloadBytes">Maximum payload size of a single frame.</param>
public sealed record OppoMinaProtocolOptions(
    uint Magic = 0x5743444D,
    byte Version = 1,
    int MaxPayloadBytes = 4 * 1024 * 1024);

/// <summary>
/// A bounded-length, integrity-checked MiNA frame.
/// </summary>
/// <param name="Type">Known frame type.</param>
/// <param name="Sequence">Caller-owned sequence number. Not interpreted by the codec.</param>
/// <param name="Payload">Exact payload bytes. Maximum size is enforced by the codec.</param>
public sealed record OppoMinaFrame(
    OppoMinaFrameType Type,
    uint Sequence,
    ReadOnlyMemory<byte> Payload,
    OppoMinaFrameFlags Flags = OppoMinaFrameFlags.None);

/// <summary>
/// A deterministic error for malformed or unauthenticated MiNA input.
/// </summary>
public sealed class OppoMinaProtocolException : IOException
{
    /// <summary>
    /// Callers can branch on ReasonCode without parsing the message text.
    /// </summary>
    internal OppoMinaProtocolException(string reason, string message)
        : base(message) => ReasonCode = reason;

    /// <summary>
    /// Stable short reason code. Never includes credentials or private device data.
    /// </summary>
    public string ReasonCode { get; }
}

/// <summary>
/// Reads and writes self-delimiting MiNA frames over a caller-owned stream.
/// </summary>
public sealed class OppoMinaFrameCodec
{
    /// <summary>
    /// Only these first 16 bytes feed the checksum, so the checksum field never covers itself.
    /// </summary>
    private const int HeaderLength = 16;
    /// <summary>
    /// The 16-byte header plus the 4-byte checksum at offsets 16–19.
    /// </summary>
    private const int TotalOverheadLength = 20;
    private readonly OppoMinaProtocolOptions options;

    /// <summary>
    /// Initializes a codec with wire-compatible options.
    /// </summary>
    /// <param name="options">Frame options. Defaults to version 1 and the 4 MiB ceiling.</param>
    public OppoMinaFrameCodec(OppoMinaProtocolOptions? options = null)
    {
        this.options = options ?? new OppoMinaProtocolOptions();
        // Only the payload ceiling is checked here; Magic and Version are used exactly as given.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(this.options.MaxPayloadBytes);
    }

    internal byte ProtocolVersion => options.Version;
    internal int MaxPayload => options.MaxPayloadBytes;

    /// <summary>
    /// Writes a payload-only frame.
    /// </summary>
    /// <param name="stream">Caller-owned destination stream. The owner flushes it.</param>
    /// <param name="frame">Frame to encode.</param>
    /// <param name="cancellationToken">Cancells the write operation.</param>
    /// <returns>A task that completes after all frame bytes are written.</returns>
    public async Task WriteFrameAsync(
        Stream stream,
        OppoMinaFrame frame,
        CancellationToken cancellationToken = default)
    {
        // Size and type checks run before anything is written, so a rejected frame leaves the
        // stream untouched.
        if (frame.Payload.Length > options.MaxPayloadBytes) throw CreatePayloadTooLargeException();
        ValidateTypeAndFlags(frame.Type, frame.Flags);

        // The checksum slot is still zero when ComputeChecksum runs, which is harmless because
        // only bytes 0–15 are hashed.
        var header = new byte[TotalOverheadLength];
        BinaryPrimitives.WriteUInt32BigEndian(header, options.Magic);
        header[4] = options.Version;
        header[5] = (byte)frame.Flags;
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(6), (ushort)frame.Type);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(8), frame.Sequence);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(12), (uint)frame.Payload.Length);
        // Written last because the checksum depends on the header bytes filled in above.
        BinaryPrimitives.WriteUInt32BigEndian(
            header.AsSpan(16),
            ComputeChecksum(header, frame.Payload.Span, cancellationToken));

        await stream.WriteAsync(header, cancellationToken).ConfigureAwait(false);
        // An empty payload needs only one write, so the whole frame is 20 bytes.
        if (!frame.Payload.IsEmpty)
        {
            await stream.WriteAsync(frame.Payload, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reads and validates one framed message, without treating EOF as success.
    /// </summary>
    /// <param name="stream">Caller-owned source stream.</param>
    /// <param name="maxPayloadBytes">Receiver frame or entry-specific payload ceiling.</param>
    /// <param name="cancellationToken">Cancells the read operation.</param>
    /// <returns>A validated owned frame.</returns>
    public async Task<OppoMinaFrame> ReadFrameAsync(
        Stream stream,
        int maxPayloadBytes,
        CancellationToken cancellationToken = default)
    {
        // Zero is allowed and means only empty-payload frames are accepted.
        ArgumentOutOfRangeException.ThrowIfNegative(maxPayloadBytes);

        var header = new byte[TotalOverheadLength];
        // The checksum is read with the header; a stream that ends early, even before the first
        // byte, raises Truncated.
        await ReadExactlyAsync(stream, header, cancellationToken).ConfigureAwait(false);

        var receivedMagic = BinaryPrimitives.ReadUInt32BigEndian(header);
        if (receivedMagic != options.Magic || header[4] != options.Version)
        {
            throw CreateInvalidFrameException();
        }

        var payloadLength = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(12));
        // The stricter limit wins: with a caller limit of 1,048,576 and the default 4 MiB, a
        // length field of 2,000,000 is rejected before any allocation.
        var acceptedLimit = Math.Min(maxPayloadBytes, options.MaxPayloadBytes);
        // Comparing as uint keeps huge lengths such as 0x80000000 from turning negative and
        // slipping past the check.
        if (payloadLength > (uint)acceptedLimit) throw CreatePayloadTooLargeException();

        var flags = (OppoMinaFrameFlags)header[5];
        // The Encrypted bit gets its own reason code and is checked before the type.
        if ((flags & OppoMinaFrameFlags.Encrypted) != 0) throw CreateEncryptedFrameException();

        var rawType = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(6));
        var type = (OppoMinaFrameType)rawType;
        // Rejects type values that match no declared member and any flag bit other than Encrypted.
        ValidateTypeAndFlags(type, flags);

        // The length is at most acceptedLimit, which is at most int.MaxValue, so the int cast
        // keeps its value.
        var payload = payloadLength == 0 ? Array.Empty<byte>() : new byte[(int)payloadLength];
        await ReadExactlyAsync(stream, payload, cancellationToken).ConfigureAwait(false);

        var expectedChecksum = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(16));
        var actualChecksum = ComputeChecksum(header, payload, cancellationToken);
        // A checksum mismatch reports the same InvalidMessage code as a bad magic or version.
        if (expectedChecksum != actualChecksum) throw CreateInvalidFrameException();

        var sequence = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(8));
        // The payload array is freshly allocated and belongs only to the returned frame.
        return new OppoMinaFrame(type, sequence, payload, flags);
    }

    private static async Task ReadExactlyAsync(
        Stream stream,
        Memory<byte> buffer,
        CancellationToken cancellationToken)
    {
        // Returns before touching the stream, so empty buffers never block.
        if (buffer.IsEmpty) return;

        // With throwOnEndOfStream false, end of stream returns a short count instead of throwing,
        // so every early end is reported as Truncated. For example, 12 bytes then end of stream
        // gives 12 against a 20-byte header.
        var bytesRead = await stream
            .ReadAtLeastAsync(buffer, buffer.Length, false, cancellationToken)
            .ConfigureAwait(false);
        if (bytesRead != buffer.Length)
        {
            throw new OppoMinaProtocolException(
                OppoMinaProtocolErrorCodes.Truncated,
                "MiNA frame was truncated.");
        }
    }

    internal static OppoMinaProtocolException CreateEncryptedFrameException()
        => new(
            OppoMinaProtocolErrorCodes.EncryptedFrame,
            "Encrypted MiNA frames are not supported.");

    private static uint ComputeChecksum(
        ReadOnlySpan<byte> header,
        ReadOnlySpan<byte> payload,
        CancellationToken cancellationToken)
    {
        // Chained Update calls hash the header and the payload as one sequence without copying
        // them together.
        var crc = Crc32.Update(Crc32.GetInitialCrc(), header.Slice(0, HeaderLength), cancellationToken);
        crc = Crc32.Update(crc, payload, cancellationToken);
        return Crc32.Finish(crc);
    }

    private static void ValidateTypeAndFlags(OppoMinaFrameType type, OppoMinaFrameFlags flags)
    {
        // Enum.IsDefined passes only values equal to a declared OppoMinaFrameType member.
        if (!Enum.IsDefined(type) || (flags & ~OppoMinaFrameFlags.Encrypted) != 0)
        {
            throw CreateInvalidFrameException();
        }
    }

    private static OppoMinaProtocolException CreateInvalidFrameException()
        => new(
            OppoMinaProtocolErrorCodes.InvalidMessage,
            "MiNA frame is invalid.");

    private static OppoMinaProtocolException CreatePayloadTooLargeException()
        => new(
            OppoMinaProtocolErrorCodes.PayloadTooLarge,
            "MiNA frame exceeds the accepted payload limit.");
}
