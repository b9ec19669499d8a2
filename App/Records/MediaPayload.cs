/*
 * Carries media bytes with type, width and height plus optional acceptance evidence; ToString
 * shows only type and dimensions.
 */
namespace App.Records;

using Localization;

internal sealed record MediaPayload(
    string MediaType,
    ReadOnlyMemory<byte> Payload,
    int Width,
    int Height,
    OriginAcceptance? AcceptanceEvidence = null)
{
    public override string ToString() =>
        $"{UiStrings.MediaPayloadPrefix()}{MediaType}{UiStrings.WidthLabel()}{Width}{UiStrings.HeightLabel()}{Height}";
}
