/*
 * Holds a pair of non-negative int indices and a non-negative long length as a value with
 * member-wise equality, hashing, cloning and a text form. The constructor checks each value before
 * passing it to the setters. Clone copies the fields straight across through a private
 * constructor, so a clone always equals its source.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Ext4Storage;
using WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

namespace Acquisition;

/// <summary>
/// Two indices and a length. Construction rejects negative values instead of normalising them.
/// </summary>
internal sealed class BlockSpan : IEquatable<BlockSpan>
{
    private int firstIndex;
    private int secondIndex;
    private long length;

    /// <summary>
    /// Always typeof(BlockSpan), and the class is sealed, so this term is the same for every
    /// instance and only the three fields decide equality and hashing.
    /// </summary>
    private Type EqualityContract
    {
        get
        {
            return typeof(BlockSpan);
        }
    }

    /// <summary>
    /// Each value is checked in parameter order, so (-1, -1, -1) throws naming firstIndex; zero is
    /// accepted for all three.
    /// </summary>
    internal BlockSpan(int firstIndex, int secondIndex, long length)
    {
        if (firstIndex < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(firstIndex));
        }
        if (secondIndex < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(secondIndex));
        }
        if (length < 0L)
        {
            throw new ArgumentOutOfRangeException(nameof(length));
        }
        this.SetFirstIndex(firstIndex);
        this.SetSecondIndex(secondIndex);
        this.SetLength(length);
    }

    public int GetFirstIndex()
    {
        return this.firstIndex;
    }
    public void SetFirstIndex(int value)
    {
        this.firstIndex = value;
    }
    public int GetSecondIndex()
    {
        return this.secondIndex;
    }
    public void SetSecondIndex(int value)
    {
        this.secondIndex = value;
    }
    public long GetLength()
    {
        return this.length;
    }
    public void SetLength(long value)
    {
        this.length = value;
    }

    /// <summary>
    /// Appends fixed text, then the members written by PrintMembers, then a space and a closing
    /// brace; PrintMembers always returns true, so the space is always added.
    /// </summary>
    public override string ToString()
    {
        StringBuilder builder = new StringBuilder();
        builder.Append("N0*,");
        builder.Append("\u0003\u0002\u0002\0");
        if (this.PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }
    /// <summary>
    /// Checks the stack before appending, then writes the three values in field order, each after
    /// its own fixed text.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("\u0001\u0002\u0004\rM");
        builder.Append(this.GetFirstIndex());
        builder.Append("*&");
        builder.Append(this.GetSecondIndex());
        builder.Append("7&");
        builder.Append(this.GetLength());
        return true;
    }

    public static bool operator !=(BlockSpan? left, BlockSpan? right)
    {
        return !(left == right);
    }

    /// <summary>
    /// Two nulls are equal through ReferenceEquals; a null left with a non-null right gives false
    /// without calling Equals.
    /// </summary>
    public static bool operator ==(BlockSpan? left, BlockSpan? right)
    {
        return object.ReferenceEquals(left, right) || (!(left is null) && left.Equals(right));
    }

    /// <summary>
    /// Starts from the contract type's hash, then for each field multiplies the running value by
    /// -1521134295 and adds that field's hash, letting int arithmetic wrap; equal spans therefore
    /// hash alike.
    /// </summary>
    public override int GetHashCode()
    {
        return ((EqualityComparer<Type>.Default.GetHashCode(this.EqualityContract) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(firstIndex)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(secondIndex)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(length);
    }

    public override bool Equals(object? obj)
    {
        return this.Equals(obj as BlockSpan);
    }
    /// <summary>
    /// True for the same reference, or for a non-null other whose three fields all match, so new
    /// BlockSpan(1, 2, 3) equals another new BlockSpan(1, 2, 3).
    /// </summary>
    public bool Equals(BlockSpan? other)
    {
        return object.ReferenceEquals(this, other) || (!(other is null) && this.EqualityContract == other.EqualityContract && EqualityComparer<int>.Default.Equals(firstIndex, other.firstIndex) && EqualityComparer<int>.Default.Equals(secondIndex, other.secondIndex) && EqualityComparer<long>.Default.Equals(length, other.length));
    }

    public BlockSpan Clone()
    {
        return new BlockSpan(this);
    }

    /// <summary>
    /// Copies the fields without repeating the constructor's checks, since the values come from an
    /// existing instance.
    /// </summary>
    private BlockSpan(BlockSpan original)
    {
        firstIndex = original.firstIndex;
        secondIndex = original.secondIndex;
        length = original.length;
    }
}
