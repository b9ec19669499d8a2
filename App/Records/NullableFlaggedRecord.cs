/*
 * Holds a mutable flag, an optional Priority and a label, with value-based equality, hashing, text
 * output and copying. Equals compares all three fields, and GetHashCode combines the same fields,
 * so equal instances hash alike. A level with no value is a real state: it equals only another
 * empty level and hashes as zero. ToString lets PrintMembers write the fields and then adds the
 * closing brace. Since the setters change fields used by hashing, changing an instance that a
 * hash-based collection holds leaves it under an outdated hash.
 */
using global::Acceptance;

namespace App.Records
{
    internal sealed class NullableFlaggedRecord : System.IEquatable<NullableFlaggedRecord>
    {
        private bool enabled;
        private System.Nullable<Priority> level;
        private string label;

        public NullableFlaggedRecord(bool enabled, System.Nullable<Priority> level, string label)
        {
            this.enabled = enabled;
            this.level = level;
            this.label = label;
        }

        /// <summary>
        /// The class is sealed, so this is always typeof(NullableFlaggedRecord) and never tells two
        /// instances apart.
        /// </summary>
        private System.Type EqualityContract => typeof(NullableFlaggedRecord);

        public bool IsEnabled() => enabled;

        public void SetEnabled(bool value) => enabled = value;

        public System.Nullable<Priority> GetLevel() => level;

        public void SetLevel(System.Nullable<Priority> value) => level = value;

        public string GetLabel() => label;

        public void SetLabel(string value) => label = value;

        public override string ToString()
        {
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            stringBuilder.Append(global::Localization.UiStrings.aFy());
            stringBuilder.Append(global::Localization.UiStrings.bI());
            // PrintMembers always returns true, so a space always comes before the closing brace.
            if (PrintMembers(stringBuilder))
                stringBuilder.Append(' ');
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        private bool PrintMembers(System.Text.StringBuilder stringBuilder)
        {
            // Throws InsufficientExecutionStackException instead of letting the stack overflow if
            // formatting recurses too deeply.
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            stringBuilder.Append(global::Localization.UiStrings.Gb());
            stringBuilder.Append(IsEnabled().ToString());
            stringBuilder.Append(global::Localization.UiStrings.aFZ());
            // A Nullable with no value returns an empty string from ToString, so an empty level
            // prints nothing after its prefix.
            stringBuilder.Append(GetLevel().ToString());
            stringBuilder.Append(global::Localization.UiStrings.cB());
            // The cast selects the object overload; a null label appends nothing.
            stringBuilder.Append((object)GetLabel());
            return true;
        }

        public static bool operator !=(NullableFlaggedRecord left, NullableFlaggedRecord right)
            => !(left == right);

        /// <summary>
        /// Checking references first makes two nulls equal. A null left side against a non-null
        /// right side is false without calling Equals.
        /// </summary>
        public static bool operator ==(NullableFlaggedRecord left, NullableFlaggedRecord right)
            => ((object)left == (object)right || ((object)left != (object)null && left.Equals(right)));

        /// <summary>
        /// For each field in turn, the running value is multiplied by one constant and that field's
        /// hash is added. An empty level and a null label each add zero.
        /// </summary>
        public override int GetHashCode()
            => ((System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(EqualityContract)
            * -1521134295 + System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(enabled)) * -1521134295
            + System.Collections.Generic.EqualityComparer<System.Nullable<Priority>>.Default.GetHashCode(level)) * -1521134295
            + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(label);

        /// <summary>
        /// Null or any other type becomes null here and compares unequal.
        /// </summary>
        public override bool Equals(object obj) => Equals(obj as NullableFlaggedRecord);

        /// <summary>
        /// Returns true at once for the same reference. Otherwise the fields are compared in order.
        /// For example, a level with no value against High is unequal, and two levels with no value
        /// are equal.
        /// </summary>
        public bool Equals(NullableFlaggedRecord other) =>
            (object)this == (object)other ||
            ((object)other != (object)null &&
            EqualityContract == other.EqualityContract &&
            System.Collections.Generic.EqualityComparer<bool>.Default.Equals(enabled, other.enabled) &&
            System.Collections.Generic.EqualityComparer<System.Nullable<Priority>>.Default.Equals(level, other.level) &&
            System.Collections.Generic.EqualityComparer<string>.Default.Equals(label, other.label));

        /// <summary>
        /// Because level is a value type, the copy's level is independent; label strings are shared
        /// but cannot change.
        /// </summary>
        public NullableFlaggedRecord Clone() => new NullableFlaggedRecord(this);

        private NullableFlaggedRecord(NullableFlaggedRecord original)
        {
            enabled = original.enabled;
            level = original.level;
            label = original.label;
        }

        /// <summary>
        /// Supports var (on, level, text) = record, reading values through the getters.
        /// </summary>
        public void Deconstruct(out bool enabled, out System.Nullable<Priority> level, out string label)
        {
            enabled = IsEnabled();
            level = GetLevel();
            label = GetLabel();
        }
    }
}
