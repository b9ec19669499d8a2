/*
 * Holds stateless routing rules for the product shell. It checks whether a plan's module list
 * covers a module and picks the matching upgrade prompt. It builds the catalog of module cards and
 * decides the startup route. It writes the header license summary, from the cloud account when
 * logged in and from the local license otherwise. It maps modules to workspace pages. RouteState
 * wraps TryEnterModule and WorkspacePageOf so navigation either moves to a workspace or keeps the
 * current page and stores a hint.
 */
using WeChatDecrypt.Desktop;
using WeChatDecrypt.Recovery.Core.Models;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// Pure routing helpers for the product shell.
/// </summary>
public static class ProductShell
{
    private const string ComingSoonHint = "该模块正在开发中，敬请期待";

    /// <summary>
    /// Bundle plans cover every module; otherwise the requested module must be listed in the plan.
    /// </summary>
    public static bool IsModuleIncludedInPlan(IReadOnlyList<string> modules, string moduleId)
    {
        // A blank module id or a null plan list counts as included, so callers with no plan data
        // are not blocked.
        if (string.IsNullOrWhiteSpace(moduleId) || modules is null) return true;
        // Legacy disk-photo ids are mapped to ModuleIds.DiskPhoto before matching, and the set
        // ignores case, so "WeChat" and "wechat" are the same entry.
        var included = new HashSet<string>(modules.Select(NormalizeLegacyModuleId), StringComparer.OrdinalIgnoreCase);
        // A plan covers every module if it holds any of the all-plan tokens, or wechat plus
        // general, or wechat plus both chat-history and chat-media tokens; for example
        // ["wechat","general"] grants "qq" too.
        var coversEveryModule = included.Contains(Localization.UiStrings.Plan_All)
            || included.Contains(Localization.UiStrings.Plan_LegacyAll)
            || included.Contains(Localization.UiStrings.Plan_LegacyFull)
            || (included.Contains(ModuleIds.WeChat) && (included.Contains(ModuleIds.GeneralData)
                || (included.Contains(Localization.UiStrings.Plan_ChatHistory) && included.Contains(Localization.UiStrings.Plan_ChatMedia))));
        // Without full coverage, the requested id is normalized the same way as the plan entries,
        // so a legacy disk-photo alias on either side still matches.
        return coversEveryModule || included.Contains(NormalizeLegacyModuleId(moduleId));
    }

    public static string BuildModuleUpgradePrompt(string moduleId)
    {
        var normalized = NormalizeLegacyModuleId(moduleId);
        // moduleId must be non-null because ToLowerInvariant is called on it. Lower-casing lets
        // mixed-case ids match the all-lowercase ModuleIds constants. Any other id gets the
        // generic not-in-plan prompt.
        return normalized.ToLowerInvariant() switch
        {
            ModuleIds.WeChat => Localization.UiStrings.BuildModuleUpgradePrompt_WechatcoreCanBeUpgradedOnAdditionalDevices,
            ModuleIds.GeneralData => Localization.UiStrings.BuildModuleUpgradePrompt_GeneraldataCoreCanBeUpgradedOnAdditionalDevices,
            ModuleIds.Qq => Localization.UiStrings.BuildModuleUpgradePrompt_QqmailDedicatedEditionCanBeUpgradedOnAdditionalDevices,
            ModuleIds.Douyin => Localization.UiStrings.BuildModuleUpgradePrompt_DouyindataCoreCanBeUpgradedOnAdditionalDevices,
            ModuleIds.DiskPhoto => Localization.UiStrings.BuildModuleUpgradePrompt_DiskphotodedicatedEditionCanBeUpgradedOnAdditionalDevices,
            ModuleIds.Toolbox => Localization.UiStrings.BuildModuleUpgradePrompt_SystemtoolboxCore,
            ModuleIds.QzonePhoto => Localization.UiStrings.BuildModuleUpgradePrompt_QzonephotoExperimentalEditionCanBeUpgradedOnAdditionalDevices,
            ModuleIds.Repair => Localization.UiStrings.BuildModuleUpgradePrompt_RepairCanBeUpgradedOnAdditionalDevices,
            _ => Localization.UiStrings.BuildModuleUpgradePrompt_ThisFunctionIsNotIncludedInThePlan
        };
    }

    private static string NormalizeLegacyModuleId(string moduleId)
    {
        if (string.Equals(moduleId, Localization.UiStrings.Plan_LegacyDiskPhoto, StringComparison.OrdinalIgnoreCase)
            || string.Equals(moduleId, Localization.UiStrings.Plan_LegacyDiskPhotoAlt, StringComparison.OrdinalIgnoreCase))
        {
            return ModuleIds.DiskPhoto;
        }
        return moduleId;
    }

    /// <summary>
    /// The shared catalog is built with the QZone experimental card turned off. So Modules, and
    /// every check that goes through it, never has a QzonePhoto card.
    /// </summary>
    private static readonly IReadOnlyList<ModuleCardInfo> ModuleCatalog = BuildModules(false);

    public static IReadOnlyList<ModuleCardInfo> Modules => ModuleCatalog;

    /// <summary>
    /// Always returns seven available cards in a fixed order. When the flag is set, the QZone photo
    /// card is added as an eighth card.
    /// </summary>
    public static IReadOnlyList<ModuleCardInfo> BuildModules(bool qzonePhotoExperimentalEnabled)
    {
        var modules = new List<ModuleCardInfo>
        {
            new(ProductModule.WeChat, ModuleIds.WeChat, Localization.UiStrings.BuildModules_WechatCore, Localization.UiStrings.BuildModules_DecryptBackupConversationsAndFavoritesContactsAndSessionsAndImagesVideosAndFiles, "WX", true),
            new(ProductModule.GeneralData, ModuleIds.GeneralData, Localization.UiStrings.BuildModules_GeneraldataCore, Localization.UiStrings.BuildModules_ArchiveConversationsFavoritesMediaAndOtherApplicationData, "DAT", true),
            new(ProductModule.Qq, ModuleIds.Qq, Localization.UiStrings.BuildModules_QqdedicatedEdition, Localization.UiStrings.BuildModules_DecryptBackupQqMailImagesVideosFilesFavoritesConversationsAndMoreQqData, "QQ", true),
            new(ProductModule.Douyin, ModuleIds.Douyin, Localization.UiStrings.BuildModules_DouyindataCore, Localization.UiStrings.BuildModules_RecoverPrivateMessagesWatchHistoryDownloadsAndDouyinLightData, "DY", true),
            new(ProductModule.DiskPhoto, ModuleIds.DiskPhoto, Localization.UiStrings.BuildModules_DiskphotodedicatedEdition, Localization.UiStrings.BuildModules_RecoverPhotosVideosVoiceAndDiskCloudFilesAlongWithFolderStructureAndThumbnailInfo, "DP", true),
            new(ProductModule.SystemToolbox, ModuleIds.Toolbox, Localization.UiStrings.BuildModules_SystemtoolboxCore, Localization.UiStrings.BuildModules_ViewHardwareAndStorageStatusCleanSystemJunkAndExportCleanupReports, "SY", true),
            new(ProductModule.FileRepair, ModuleIds.Repair, Localization.UiStrings.BuildModules_RepairExperimentalEdition, Localization.UiStrings.BuildModules_RepairDamagedWordExcelPowerpointPdfFilesInBatchesAndExportOriginalKeepingAndCompletePackages, "DR", true)
        };

        if (qzonePhotoExperimentalEnabled)
        {
            // Setting IsExperimental makes this card report Experimental availability and show the
            // experimental badge.
            modules.Add(new(ProductModule.QzonePhoto, ModuleIds.QzonePhoto, Localization.UiStrings.BuildModules_QzonephotoExperimentalEdition, Localization.UiStrings.BuildModules_RecoverPhotosAndVideosTogetherWithUploadersAlbumsCreationTimeShootingLocationAndCommentDetails, "QZ", true) { IsExperimental = true });
        }

        // A read-only wrapper keeps callers from adding or removing cards in the list.
        return modules.AsReadOnly();
    }

    public static StartupRoute ResolveStartupRoute(LicenseStatus status)
    {
        // Only an Active license skips activation; every other status shows the activation page.
        return status == LicenseStatus.Active ? StartupRoute.DirectToModuleSelect : StartupRoute.ShowActivation;
    }

    public static bool ShouldEnterShell(StartupResult result)
    {
        // Both a fresh activation and an already-active license open the shell; any other result
        // does not.
        return result is StartupResult.Activated or StartupResult.AlreadyActive;
    }

    /// <summary>
    /// Produces the header summary without exposing the device identifier.
    /// </summary>
    public static string BuildHeaderLicenseText(LicenseService license, AuthClient auth)
    {
        string text;
        // A logged-in cloud account takes priority, and the local license is not consulted on this
        // path.
        if (auth.IsLoggedIn)
        {
            if (!auth.IsMembershipActive)
            {
                text = Localization.UiStrings.CloudAccount_Prefix + auth.Username + Localization.UiStrings.Status_NoMembershipTierOrMembershipIsInactive;
            }
            else
            {
                text = $"{Localization.UiStrings.CloudAccount_Prefix}{auth.Username}{Localization.UiStrings.ThroughOut}{auth.MembershipExpiresAt:yyyy-MM-dd}";
            }
            if (auth.CreditBalances is { } balances)
            {
                // All credit balances are summed into a long starting from 0, so an empty
                // dictionary shows a total of 0.
                var total = balances.Values.Aggregate(0L, (sum, value) => sum + value);
                text += $"{Localization.UiStrings.ProxyBalance}{total}";
            }
            // The offline-grace notice is added only in the OfflineGrace session state, after any
            // balance text.
            if (auth.State == AuthSessionState.OfflineGrace)
            {
                text += $"{Localization.UiStrings.LicenseInOfflineValidation}{auth.OfflineGraceRemainingHours}{Localization.UiStrings.OfflineGraceHoursSuffix}";
            }
            return text;
        }

        // Without a cloud login, the text falls back to the local license: a not-authorized
        // message when it is inactive, or its expiry date.
        if (!license.IsActive)
        {
            return Localization.UiStrings.Status_UsageIsNotAuthorizedYet;
        }
        return $"{Localization.UiStrings.BuildHeaderLicenseText_Prefix}{license.ExpiresOn:yyyy-MM-dd}";
    }

    /// <summary>
    /// Deterministic route state used by shell navigation.
    /// </summary>
    public sealed class RouteState
    {
        /// <summary>
        /// A new RouteState starts on the activation page with no hint.
        /// </summary>
        public ShellPage Current { get; private set; } = ShellPage.Activation;
        public string? Hint { get; private set; }

        /// <summary>
        /// Checks against the shared catalog, so QzonePhoto always fails here. On failure, Current
        /// keeps its old page and Hint holds the reason. On success, Hint is cleared.
        /// </summary>
        public bool TryEnter(ProductModule module)
        {
            if (!TryEnterModule(module, out var reason))
            {
                Hint = reason;
                return false;
            }

            Current = WorkspacePageOf(module);
            Hint = null;
            return true;
        }

        public void ReturnHome()
        {
            // Going home always succeeds and drops any pending hint.
            Current = ShellPage.ModuleSelect;
            Hint = null;
        }
    }

    /// <summary>
    /// WeChat, Qq and any other module not listed fall through to the WeChat workspace page.
    /// </summary>
    public static ShellPage WorkspacePageOf(ProductModule module) =>
        module switch
        {
            ProductModule.GeneralData => ShellPage.GeneralDataWorkspace,
        ProductModule.QzonePhoto => ShellPage.QzonePhotoWorkspace,
        ProductModule.Douyin => ShellPage.DouyinWorkspace,
        ProductModule.DiskPhoto => ShellPage.DiskPhotoWorkspace,
        ProductModule.SystemToolbox => ShellPage.SystemToolboxWorkspace,
        ProductModule.FileRepair => ShellPage.FileRepairWorkspace,
            _ => ShellPage.WeChatWorkspace
        };

    public static bool TryEnterModule(ProductModule module, out string hint)
    {
        // Uses the shared catalog, which has no QZone card; for example, QzonePhoto returns false
        // with the coming-soon hint.
        return TryEnterModule(Modules, module, out hint);
    }

    public static bool TryEnterModule(IReadOnlyList<ModuleCardInfo>? modules, ProductModule module, out string hint)
    {
        // Every failure gives the same coming-soon hint. A null list or an enum value outside
        // ProductModule fails before any card is read.
        if (modules is null || !Enum.IsDefined(typeof(ProductModule), module)) { hint = ComingSoonHint; return false; }
        ModuleCardInfo? card = null;
        foreach (var candidate in modules)
        {
            // A missing or duplicated card must not create ambiguous module entry.
            if (candidate is null) { hint = ComingSoonHint; return false; }
            // The loop scans the whole list even after a match, so a later null entry or a second
            // card for the same module still fails; two Qq cards give false.
            if (candidate.Module != module) continue;
            if (card is not null) { hint = ComingSoonHint; return false; }
            card = candidate;
        }
        // No matching card, or a card marked unavailable, is also treated as coming soon.
        if (card is null || !card.IsAvailable) { hint = ComingSoonHint; return false; }
        // Success returns an empty hint rather than null.
        hint = string.Empty;
        return true;
    }

    /// <summary>
    /// Ids are lowercase so BuildModuleUpgradePrompt can match them after ToLowerInvariant.
    /// </summary>
    public static class ModuleIds
    {
        public const string WeChat = "wechat";
        public const string GeneralData = "general";
        public const string Qq = "qq";
        public const string Douyin = "douyin";
        public const string DiskPhoto = "diskphoto";
        public const string QzonePhoto = "qzone-photo";
        public const string Toolbox = "toolbox";
        public const string Repair = "repair";
    }
}
