/*
 * Pairs an integer key index with a byte-array payload as an immutable value type with
 * record-style ToString, equality, hashing and deconstruction.
 */
using System;

namespace App.NtfsStreams
{
    internal readonly struct KeyedBlob : IEquatable<KeyedBlob>
    {
        private readonly int keyIndex;
        private readonly byte[] payload;

        public KeyedBlob(int keyIndex, byte[] payload)
        {
            this.keyIndex = keyIndex; this.payload = payload;
        }

        public int GetKeyIndex() => keyIndex;

        public byte[] GetPayload() => payload;

        public override string ToString()
        {
            var builder = new System.Text.StringBuilder();

            builder.Append(Resources.Messages.aWj());

            builder.Append(Resources.Messages.ah());

            // PrintMembers always returns true, so a space is always appended before the closing
            // brace.
            if (PrintMembers(builder))

                builder.Append(' ');

            builder.Append('}');

            return builder.ToString();
        }

        private bool PrintMembers(System.Text.StringBuilder builder)
        {
            builder.Append(Resources.Messages.aWK());

            builder.Append(GetKeyIndex().ToString());

            builder.Append(Resources.Messages.aWk());

            // The array is appended as an object, so the text shows its type name rather than its
            // bytes.
            builder.Append(GetPayload());

            return true;
        }

        public static bool operator !=(KeyedBlob left, KeyedBlob right) => !(left == right);

        public static bool operator ==(KeyedBlob left, KeyedBlob right) => left.Equals(right);

        public override int GetHashCode()
        {
            var hashCode = System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(keyIndex);

            // Mixes the key hash with the payload hash by multiplying by a constant and adding.
            hashCode = (hashCode * -1521134295) + System.Collections.Generic.EqualityComparer<byte[]>.Default.GetHashCode(payload);

            return hashCode;
        }

        public override bool Equals(object? obj) => obj is KeyedBlob other && Equals(other);

        /// <summary>
        /// The default comparer for byte[] compares references, so two blobs with equal bytes in
        /// different arrays are not equal, and the hash code follows the same rule.
        /// </summary>
        public bool Equals(KeyedBlob other) => System.Collections.Generic.EqualityComparer<int>.Default.Equals(keyIndex, other.keyIndex) && System.Collections.Generic.EqualityComparer<byte[]>.Default.Equals(payload, other.payload);

        public void Deconstruct(out int keyIndex, out byte[] payload)
        {
            keyIndex = GetKeyIndex();

            payload = GetPayload();
        }
    }
}
