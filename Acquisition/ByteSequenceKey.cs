/*
 * Wraps a byte list as a key that compares by content, with a hash computed once at construction.
 */
using System;
using System.Collections.Generic;

namespace Acquisition;

internal readonly struct ByteSequenceKey : IEquatable<ByteSequenceKey>
{
    private readonly IReadOnlyList<byte> _bytes;
    private readonly int _hashCode;

    internal ByteSequenceKey(IReadOnlyList<byte> bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        // The list is kept, not copied, so changing it afterwards leaves the stored hash stale.
        _bytes = bytes;
        var hash = 17;
        for (var i = 0; i < bytes.Count; i++)
        {
            // Each byte folds in as hash * 31 + byte from a start of 17, wrapping on overflow;
            // bytes {1, 2} give (17 * 31 + 1) * 31 + 2 = 16370.
            hash = unchecked(hash * 31 + bytes[i]);
        }

        _hashCode = hash;
    }

    public bool Equals(ByteSequenceKey other)
    {
        // Different hashes or lengths settle inequality before any byte comparison.
        if (_hashCode != other._hashCode || _bytes.Count != other._bytes.Count)
        {
            return false;
        }

        for (var i = 0; i < _bytes.Count; i++)
        {
            if (_bytes[i] != other._bytes[i])
            {
                return false;
            }
        }

        return true;
    }

    public override bool Equals(object? value)
    {
        return value is ByteSequenceKey other && Equals(other);
    }

    public override int GetHashCode()
    {
        return _hashCode;
    }
}
