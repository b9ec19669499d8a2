/*
 * Holds a mutable rectangle of four long edges plus a clipped flag, read and written through
 * paired getter and setter methods rather than properties. Equality, hashing and deconstruction
 * all cover the same five fields. ToString builds a labelled text from UiStrings pieces, the field
 * values and a closing brace.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Localization;

namespace Records;
/// <summary>
/// Being a struct, a Bounds is copied on assignment, so a setter called on a copy (such as one read
/// from a collection) leaves the original unchanged.
/// </summary>
internal struct Bounds : IEquatable<Bounds> {
    private long left;
    private long top;
    private long right;
    private long bottom;
    private bool clipped;
    /// <summary>
    /// right and bottom default to 0 and clipped to false, so new Bounds(5, 7) yields edges 5, 7,
    /// 0, 0 and an unclipped flag.
    /// </summary>
    public Bounds(long left, long top, long right = 0L, long bottom = 0L, bool clipped = false) {
        this.left = left;
        this.top = top;
        this.right = right;
        this.bottom = bottom;
        this.clipped = clipped;
    }
    public long Left() {
        return left;
    }
    public void SetLeft(long value) {
        left = value;
    }
    public long Top() {
        return top;
    }
    public void SetTop(long value) {
        top = value;
    }
    public long Right() {
        return right;
    }
    public void SetRight(long value) {
        right = value;
    }
    public long Bottom() {
        return bottom;
    }
    public void SetBottom(long value) {
        bottom = value;
    }
    public bool Clipped() {
        return clipped;
    }
    public void SetClipped(bool value) {
        clipped = value;
    }
    public override string ToString() {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append(UiStrings.Yu());
        stringBuilder.Append(UiStrings.bI());
        // PrintMembers returns true on its only path, so a space always sits between the last
        // member value and the closing brace.
        if (PrintMembers(stringBuilder)) {
            stringBuilder.Append(' ');
        }
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }
    private bool PrintMembers(StringBuilder builder) {
        builder.Append(UiStrings.YV());
        builder.Append(Left().ToString());
        builder.Append(UiStrings.Yv());
        builder.Append(Top().ToString());
        builder.Append(UiStrings.YW());
        builder.Append(Right().ToString());
        builder.Append(UiStrings.Yw());
        builder.Append(Bottom().ToString());
        builder.Append(UiStrings.YX());
        builder.Append(Clipped().ToString());
        return true;
    }
    public static bool operator !=(Bounds left, Bounds right) {
        return !(left == right);
    }
    public static bool operator ==(Bounds left, Bounds right) {
        return left.Equals(right);
    }
    public override int GetHashCode() {
        // Folds the five field hashes in the same order Equals compares them, multiplying the
        // running value by one fixed constant before each add, so values equal under Equals always
        // hash equally.
        return (((EqualityComparer<long>.Default.GetHashCode(left) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(top)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(right)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(bottom)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(clipped);
    }
    public override bool Equals(object? obj) {
        return obj is Bounds other && Equals(other);
    }
    public bool Equals(Bounds other) {
        return EqualityComparer<long>.Default.Equals(left, other.left) && EqualityComparer<long>.Default.Equals(top, other.top) && EqualityComparer<long>.Default.Equals(right, other.right) && EqualityComparer<long>.Default.Equals(bottom, other.bottom) && EqualityComparer<bool>.Default.Equals(clipped, other.clipped);
    }
    /// <summary>
    /// Lets callers unpack all five fields at once, as in var (l, t, r, b, c) = bounds;.
    /// </summary>
    public void Deconstruct(out long left, out long top, out long right, out long bottom, out bool clipped) {
        left = this.left;
        top = this.top;
        right = this.right;
        bottom = this.bottom;
        clipped = this.clipped;
    }
} // Bounds
