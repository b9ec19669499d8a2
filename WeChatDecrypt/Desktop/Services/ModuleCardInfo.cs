/*
 * Describes one module card shown in the module picker, and turns its availability flag and its
 * experimental flag into a three-way state and a localized badge text.
 */
using WeChatDecrypt.Desktop;

namespace WeChatDecrypt.Desktop.Services;

public sealed record ModuleCardInfo(
    ProductModule Module,
    string Id,
    string Name,
    string Description,
    string Glyph,
    bool IsAvailable)
{
    internal bool IsExperimental { get; init; }

    /// <summary>
    /// An unavailable card is ComingSoon even if IsExperimental is set; Experimental applies only
    /// when IsAvailable is also true.
    /// </summary>
    public ModuleCardAvailability Availability => IsAvailable
        ? (IsExperimental ? ModuleCardAvailability.Experimental : ModuleCardAvailability.Available)
        : ModuleCardAvailability.ComingSoon;
    public string StatusBadge => Availability switch
    {
        ModuleCardAvailability.Available => Localization.UiStrings.Module_Status_Included,
        ModuleCardAvailability.Experimental => Localization.UiStrings.Module_Status_Experimental,
        _ => Localization.UiStrings.Module_Status_ComingSoon
    };
}
