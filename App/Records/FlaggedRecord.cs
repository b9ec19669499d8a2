/*
 * Holds a mutable flag, a TokenSession reference and a label, and gives them value semantics. Two
 * instances are equal when all three fields match under the default equality comparers, and
 * GetHashCode folds the same fields, so equal instances hash alike. ToString lets PrintMembers
 * write the field text and then closes it with a brace. Clone copies field by field, so the
 * TokenSession object is shared rather than duplicated. Every setter changes a field used by
 * equality and hashing, so changing an instance while a hash-based collection holds it leaves it
 * under an outdated hash.
 */
using global::Acceptance;

namespace App.Records
{
    internal sealed class FlaggedRecord : System.IEquatable<FlaggedRecord>
    {
        private bool enabled;
        private TokenSession target;
        private string label;

        public FlaggedRecord(bool enabled, TokenSession target, string label)
        {
            this.enabled = enabled;
            this.target = target;
            this.label = label;
        }

        /// <summary>
        /// Used by both Equals and GetHashCode. The class is sealed, so this is always
        /// typeof(FlaggedRecord) and never tells two instances apart.
        /// </summary>
        private System.Type EqualityContract => typeof(FlaggedRecord);

        public bool IsEnabled() => enabled;

        public void SetEnabled(bool value) => enabled = value;

        public TokenSession GetTarget() => target;

        public void SetTarget(TokenSession value) => target = value;

        public string GetLabel() => label;

        public void SetLabel(string value) => label = value;

        public override string ToString()
        {
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            stringBuilder.Append(global::Localization.UiStrings.aFx());
            stringBuilder.Append(global::Localization.UiStrings.bI());
            // PrintMembers always returns true, so a space is always written before the closing
            // brace.
            if (PrintMembers(stringBuilder))
                stringBuilder.Append(' ');
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        private bool PrintMembers(System.Text.StringBuilder stringBuilder)
        {
            // If formatting a member recurses deeply, this throws
            // InsufficientExecutionStackException instead of letting the stack overflow.
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            stringBuilder.Append(global::Localization.UiStrings.Gb());
            stringBuilder.Append(IsEnabled().ToString());
            stringBuilder.Append(global::Localization.UiStrings.aFY());
            // The object overload writes the session's ToString text, or nothing when target is
            // null.
            stringBuilder.Append(GetTarget());
            stringBuilder.Append(global::Localization.UiStrings.cB());
            // The cast selects the object overload; a null label adds nothing.
            stringBuilder.Append((object)GetLabel());
            return true;
        }

        public static bool operator !=(FlaggedRecord left, FlaggedRecord right)
            => !(left == right);

        /// <summary>
        /// Checking references first makes null == null true. A null left side with a non-null
        /// right side gives false without calling Equals.
        /// </summary>
        public static bool operator ==(FlaggedRecord left, FlaggedRecord right)
            => ((object)left == (object)right || ((object)left != (object)null && left.Equals(right)));

        /// <summary>
        /// Starts from the type's hash. For each field in declaration order, it multiplies the
        /// running value by the same constant and adds that field's hash. A null target or label
        /// adds zero, because the default comparer hashes null as zero.
        /// </summary>
        public override int GetHashCode()
            => ((System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(EqualityContract)
            * -1521134295 + System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(enabled)) * -1521134295
            + System.Collections.Generic.EqualityComparer<TokenSession>.Default.GetHashCode(target)) * -1521134295
            + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(label);

        /// <summary>
        /// Null or a non-FlaggedRecord object becomes null here and therefore compares unequal.
        /// </summary>
        public override bool Equals(object obj) => Equals(obj as FlaggedRecord);

        /// <summary>
        /// The same reference returns true at once. Otherwise the fields are compared in order,
        /// stopping at the first mismatch, and target uses TokenSession's own equality.
        /// </summary>
        public bool Equals(FlaggedRecord other) =>
            (object)this == (object)other ||
            ((object)other != (object)null &&
            EqualityContract == other.EqualityContract &&
            System.Collections.Generic.EqualityComparer<bool>.Default.Equals(enabled, other.enabled) &&
            System.Collections.Generic.EqualityComparer<TokenSession>.Default.Equals(target, other.target) &&
            System.Collections.Generic.EqualityComparer<string>.Default.Equals(label, other.label));

        /// <summary>
        /// The result equals the original but shares its TokenSession object.
        /// </summary>
        public FlaggedRecord Clone() => new FlaggedRecord(this);

        private FlaggedRecord(FlaggedRecord original)
        {
            enabled = original.enabled;
            target = original.target;
            label = original.label;
        }

        /// <summary>
        /// Allows positional use such as var (on, session, text) = record, reading through the
        /// getters.
        /// </summary>
        public void Deconstruct(out bool enabled, out TokenSession target, out string label)
        {
            enabled = IsEnabled();
            target = GetTarget();
            label = GetLabel();
        }
    }
}
