/*
 * Holds where a phone number belongs, along with its input and digits. A non-empty display text is
 * what marks a result as resolved.
 */
namespace WeChatDecrypt.Recovery.Core.PersonalData;

/// <summary>
/// Attribution metadata for a phone number.
/// </summary>
public sealed record PhoneNumberAttribution(
    string RawInput,
    string NormalizedDigits,
    PhoneNumberKind Kind,
    string? CountryOrRegion,
    string? ProvinceOrCity,
    string? Carrier,
    string? AreaCode,
    string DisplayText)
{
    public bool IsResolved => !string.IsNullOrEmpty(DisplayText);

    /// <summary>
    /// Null inputs become empty strings, the kind is Unknown, and DisplayText is empty, so
    /// IsResolved is false.
    /// </summary>
    public static PhoneNumberAttribution Unresolved(string rawInput, string normalizedDigits) =>
        new(
            rawInput ?? string.Empty,
            normalizedDigits ?? string.Empty,
            PhoneNumberKind.Unknown,
            CountryOrRegion: null,
            ProvinceOrCity: null,
            Carrier: null,
            AreaCode: null,
            DisplayText: string.Empty);
}
