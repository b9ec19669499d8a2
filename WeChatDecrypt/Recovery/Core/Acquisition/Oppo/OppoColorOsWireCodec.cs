/*
 * Wraps payloads between a start marker and an end marker on a stream and reads them back, with a
 * byte cap on each payload. Writers send the start marker, the payload and the end marker, then
 * flush. Readers first require the exact start marker. They then pull one byte at a time into a
 * growing buffer and track how much of the end marker has matched so far. The text methods sit on
 * top: they encode UTF-8 when writing and reject invalid UTF-8 when reading.
 */
using System.Text;
using Messages = Resources.Messages;

namespace WeChatDecrypt.Recovery.Core.Acquisition.Oppo;

/// <summary>Encodes and parses marker-delimited payload frames.</summary>
public sealed class OppoColorOsWireCodec
{
    private readonly byte[] startMarker;
    private readonly byte[] endMarker;
    private readonly int maxFrameBytes;
    /// <summary>
    /// One-byte scratch buffer that ReadByteAsync refills on every call made on this instance.
    /// </summary>
    private readonly byte[] singleByte = new byte[1];

    public OppoColorOsWireCodec(OppoColorOsWireOptions? options = null)
    {
        // Without options, the markers come from the resources and the cap is 4 * 1024 * 1024 =
        // 4,194,304 bytes. With options, the cap must still be positive and both markers must pass
        // ValidateMarker.
        var effective = options ?? new OppoColorOsWireOptions(
            Messages.DefaultStartMarker(),
            Messages.DefaultEndMarker(),
            4 * 1024 * 1024);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(effective.MaxFrameBytes);
        startMarker = ValidateMarker(effective.StartMarker, nameof(options));
        endMarker = ValidateMarker(effective.EndMarker, nameof(options));
        maxFrameBytes = effective.MaxFrameBytes;
    }

    public int MaxFrameBytes => maxFrameBytes;

    public async Task WriteFrameAsync(
        Stream stream,
        ReadOnlyMemory<byte> payload,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // The size is checked before anything is written, so an oversized payload leaves no bytes
        // on the stream.
        if (payload.Length > maxFrameBytes)
            throw FrameTooLarge();
        await stream.WriteAsync(startMarker, cancellationToken).ConfigureAwait(false);
        if (!payload.IsEmpty)
            await stream.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(endMarker, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    public Task WriteTextAsync(
        Stream stream,
        string text,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(text);
        return WriteFrameAsync(stream, System.Text.Encoding.UTF8.GetBytes(text), cancellationToken);
    }

    public Task<byte[]> ReadFrameAsync(
        Stream stream,
        CancellationToken cancellationToken = default) =>
        ReadFrameAsync(stream, maxFrameBytes, cancellationToken);

    public async Task<byte[]> ReadFrameAsync(
        Stream stream,
        int maxPayloadBytes,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxPayloadBytes);
        // The caller can only tighten the configured cap: a request for 8 MiB on a 4 MiB codec
        // still stops at 4 MiB.
        var effectiveLimit = Math.Min(maxPayloadBytes, maxFrameBytes);
        var received = new byte[startMarker.Length];
        // The start marker must arrive whole and match byte for byte; a short stream or different
        // bytes abort before any payload is read.
        await ReadExactAsync(stream, received, cancellationToken).ConfigureAwait(false);
        if (!received.AsSpan().SequenceEqual(startMarker))
            throw ProtocolError();

        var payload = new List<byte>();
        // Counts the leading end-marker bytes matched by the latest input; those bytes stay out of
        // the payload until a mismatch shows they were data.
        var endMatched = 0;
        while (true)
        {
            var value = await ReadByteAsync(stream, cancellationToken).ConfigureAwait(false);
            // If the stream ends before the end marker completes, this throws, so a truncated
            // frame never returns a partial payload.
            if (value < 0)
                throw new OppoMinaProtocolException(
                    Messages.TransferStreamFailed(),
                    Messages.TransferClosedBeforeEnd());
            var next = (byte)value;
            if (next == endMarker[endMatched])
            {
                endMatched++;
                if (endMatched == endMarker.Length)
                {
                    if (payload.Count > effectiveLimit)
                        throw FrameTooLarge();
                    return payload.ToArray();
                }
                continue;
            }
            // On a mismatch, the held-back bytes that can no longer begin the end marker go back
            // into the payload, and the current byte extends the longest remaining partial match.
            // With end marker "END" and input "ENX", "EN" enters the payload, then "X".
            var shift = 1;
            while (shift < endMatched &&
                   !(endMarker.AsSpan(shift, endMatched - shift).SequenceEqual(endMarker.AsSpan(0, endMatched - shift)) &&
                     next == endMarker[endMatched - shift]))
                shift++;
            for (var index = 0; index < shift && index < endMatched; index++)
                payload.Add(endMarker[index]);
            endMatched = Math.Max(endMatched - shift, 0);
            if (next == endMarker[endMatched])
            {
                endMatched++;
                // Handles a one-byte end marker, which completes on this byte.
                if (endMatched == endMarker.Length)
                {
                    if (payload.Count > effectiveLimit)
                        throw FrameTooLarge();
                    return payload.ToArray();
                }
                continue;
            }
            payload.Add(next);
            // The cap is tested after each data byte and again when the frame closes, because
            // flushed prefix bytes are added without a check.
            if (payload.Count > effectiveLimit)
                throw FrameTooLarge();
        }
    }

    public async Task<string> ReadTextAsync(
        Stream stream,
        CancellationToken cancellationToken = default)
    {
        var payload = await ReadFrameAsync(stream, maxFrameBytes, cancellationToken).ConfigureAwait(false);
        return DecodeStrictUtf8(payload);
    }

    internal static string DecodeStrictUtf8(ReadOnlySpan<byte> payload)
    {
        try
        {
            // throwOnInvalidBytes makes malformed sequences throw instead of turning into
            // replacement characters; that failure is reported as an incomplete payload.
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true)
                .GetString(payload);
        }
        catch (DecoderFallbackException)
        {
            throw new OppoMinaProtocolException(Messages.OppoProtocolError(), Messages.TransferIncompletePayload());
        }
    }

    private async Task<int> ReadByteAsync(Stream stream, CancellationToken cancellationToken)
    {
        var count = await stream.ReadAsync(singleByte.AsMemory(0, 1), cancellationToken)
            .ConfigureAwait(false);
        // A count of zero means end of stream, which is signalled as -1.
        return count == 0 ? -1 : singleByte[0];
    }

    private static async Task ReadExactAsync(
        Stream stream,
        Memory<byte> buffer,
        CancellationToken cancellationToken)
    {
        // With throwOnEndOfStream false, an early end returns a short count instead of throwing,
        // and that count becomes the protocol exception here.
        var count = await stream.ReadAtLeastAsync(buffer, buffer.Length, throwOnEndOfStream: false, cancellationToken)
            .ConfigureAwait(false);
        if (count != buffer.Length)
            throw new OppoMinaProtocolException(
                Messages.TransferStreamFailed(),
                Messages.TransferStreamIncomplete());
    }

    private static byte[] ValidateMarker(string marker, string parameterName)
    {
        // Markers must be 1 to 32 printable ASCII characters, so ASCII encoding gives one byte per
        // character.
        if (marker is null ||
            marker.Length is < 1 or > 32 ||
            marker.Any(static value => value > 127 || char.IsControl(value)))
        {
            throw new ArgumentException(
                Messages.InvalidMarker(),
                parameterName);
        }
        return System.Text.Encoding.ASCII.GetBytes(marker);
    }

    private static OppoMinaProtocolException ProtocolError() =>
        new(Messages.OppoProtocolError(),
            Messages.TransferInvalidResponse());

    private static OppoMinaProtocolException FrameTooLarge() =>
        new(Messages.OppoFrameTooLarge(),
            Messages.TransferExceedsLimit());
}
