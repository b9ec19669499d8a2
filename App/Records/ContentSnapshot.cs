namespace App.Records
{
    /// <summary>Bounded original-origin response after every final-URL policy gate has completed.</summary>
    internal sealed record ContentSnapshot(
        string ContentType,
        System.ReadOnlyMemory<byte> Body,
        CookieState? Evidence = null)
    {
        /// <summary>
        /// ToString ignores every field, so neither the body nor the evidence is rendered as text.
        /// </summary>
        public override string ToString()
            => Localization.UiStrings.agC();
    }
}
