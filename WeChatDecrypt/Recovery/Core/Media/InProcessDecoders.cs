/*
 * The in-process decoders that the previews use: an HEVC decoder for the first key frame of an
 * enhanced image container, and a HEIF decoder for a whole image. Both report IsAvailable false
 * when their native library is missing, and return null on any decode failure.
 */
namespace WeChatDecrypt.Recovery.Core.Media;

public interface IInProcessHevcDecoder
{
    bool IsAvailable { get; }

    DecodedRawFrame? TryDecodeFirstFrame(ReadOnlySpan<byte> annexBStream, int expectedWidth, int expectedHeight, CancellationToken cancellationToken = default);
}

public interface IInProcessHeifDecoder
{
    bool IsAvailable { get; }

    DecodedRawFrame? TryDecode(ReadOnlySpan<byte> data, CancellationToken cancellationToken = default);
}

public sealed partial class LibDe265HevcDecoder
{
    public DecodedRawFrame? TryDecodeFirstFrame(ReadOnlySpan<byte> annexBStream, int expectedWidth, int expectedHeight, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (annexBStream.IsEmpty || annexBStream.Length > MaximumInputBytes || expectedWidth <= 0 || expectedHeight <= 0 || !IsAvailable)
        {
            return null;
        }

        return TryDecodeFirstFrame(Volatile.Read(ref library)!, annexBStream, expectedWidth, expectedHeight, cancellationToken);
    }
}

public sealed partial class LibHeifNativeDecoder
{
    public unsafe DecodedRawFrame? TryDecode(ReadOnlySpan<byte> data, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (data.IsEmpty || data.Length > MaximumInputBytes || !IsAvailable)
        {
            return null;
        }

        fixed (byte* pointer = data)
        {
            return Decode(Volatile.Read(in state)!, (IntPtr)pointer, data.Length, cancellationToken);
        }
    }
}
