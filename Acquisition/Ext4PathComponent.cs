/*
 * Represents one slash-free segment of a raw path, with its position in the component list, its
 * byte offset in the path and its exact bytes. The constructor rejects any kind whose bytes do not
 * fit it, so every instance agrees with its declared kind.
 */
using System.Collections.ObjectModel;
using WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

namespace Acquisition;

internal sealed class Ext4PathComponent
{
    internal Ext4PathComponent(
        int index,
        int byteOffset,
        IEnumerable<byte> value,
        Ext4PathComponentKind kind)
    {
        if (index < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        if (byteOffset < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(byteOffset));
        }

        if (!Enum.IsDefined(kind))
        {
            throw new ArgumentOutOfRangeException(nameof(kind));
        }

        // The array that is validated below is the same one wrapped read-only afterwards, so the
        // checked bytes and the stored bytes cannot differ.
        var snapshot = Ext4PathComponentResult.CopyNameBytes(value, nameof(value));
        Validate(kind, snapshot);
        Index = index;
        Offset = byteOffset;
        Bytes = new ReadOnlyCollection<byte>(snapshot);
        Kind = kind;
    }

    internal int Index { get; }

    internal int Offset { get; }

    internal IReadOnlyList<byte> Bytes { get; }

    internal Ext4PathComponentKind Kind { get; }

    private static void Validate(Ext4PathComponentKind kind, byte[] component)
    {
        // Dot and DotDot must be exactly "." and "..". Normal must be 1 to 255 bytes with no NUL
        // or slash and be neither dot name, so "a.b" passes but "" or "x/y" fails.
        var isValid = kind switch
        {
            Ext4PathComponentKind.Dot => component.AsSpan().SequenceEqual("."u8),
            Ext4PathComponentKind.DotDot => component.AsSpan().SequenceEqual(".."u8),
            Ext4PathComponentKind.Normal =>
                component.Length is >= 1 and <= 255 &&
                !component.Contains((byte)0) &&
                !component.Contains((byte)'/') &&
                !component.AsSpan().SequenceEqual("."u8) &&
                !component.AsSpan().SequenceEqual(".."u8),
            _ => false
        };

        if (!isValid)
        {
            throw new ArgumentException(
                "Component kind must contradict its exact raw value.",
                nameof(kind));
        }
    }
}
