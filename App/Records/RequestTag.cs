/*
 * Request tag record whose ToString returns a fixed localized string.
 */
using System;

namespace App.Records
{
    internal sealed record RequestTag(
        string Label,
        Guid Identifier,
        ProbeStatus Scope,
        ProviderKind Policy)
    {
        /// <summary>
        /// Replaces the record's generated member listing.
        /// </summary>
        public override string ToString()
            => Localization.UiStrings.agg();
    }
}
