/*
 * Lookup table of known backup domains, each with a category, a display name and optional default
 * relative-path prefixes. Every lookup scans the preset array in order with a case-insensitive
 * domain comparison and returns the first hit. An unknown domain falls back to OtherApp, to the
 * domain text itself, to an empty prefix list or to null, depending on the method. Presets exposes
 * the same array through a read-only wrapper.
 */
namespace WeChatDecrypt.Recovery.Core.IosBackup;

using System;
using System.Collections.Generic;

public static class IosBackupDomainCatalog
{
    /// <summary>
    /// These public constants are plain strings for callers. The preset table takes its values from
    /// Resources.Messages instead, so changing a constant here does not change any lookup below.
    /// </summary>
    public const string HomeDomainName = "HomeDomain";
    public const string CameraRollDomainName = "CameraRollDomain";
    public const string MediaDomainName = "MediaDomain";
    public const string WeChatDomainName = "AppDomain-com.tencent.xin";
    public const string WeChatGroupDomainName = "AppDomainGroup-group.com.tencent.xin";
    public const string QqDomainName = "AppDomain-com.tencent.mqq";
    public const string TimDomainName = "AppDomain-com.tencent.tim";
    public const string QqGroupDomainName = "AppDomainGroup-group.com.tencent.mqq";
    public const string DouyinDomainName = "AppDomain-com.ss.iphone.ugc.Aweme";
    public const string DouyinGroupDomainName = "AppDomainGroup-group.com.ss.iphone.ugc.Aweme";
    public const string SmsRelativePathPrefix = "Library/SMS/";
    public const string AddressBookRelativePathPrefix = "Library/AddressBook/";
    public const string CallHistoryRelativePathPrefix = "Library/CallHistoryDB/";
    public const string NotesRelativePathPrefix = "Library/Notes/";
    public const string DcimRelativePathPrefix = "Media/DCIM/";
    public const string PhotoDataRelativePathPrefix = "Media/PhotoData/";

    public static IReadOnlyList<IosBackupDomainPreset> Presets => readOnlyPresets;

    public static IosBackupDomainCategory ResolveCategory(string domain)
    {
        // A null, empty or whitespace domain returns OtherApp without scanning. Any domain not in
        // the table also ends as OtherApp, so filtering on OtherApp selects every unlisted domain.
        if (string.IsNullOrWhiteSpace(domain))
            return IosBackupDomainCategory.OtherApp;

        // First match wins, so if two presets shared a domain, only the earlier one's category
        // would ever be returned.
        foreach (var preset in presets)
            if (string.Equals(preset.Domain, domain, StringComparison.OrdinalIgnoreCase))
                return preset.Category;

        return IosBackupDomainCategory.OtherApp;
    }

    public static string GetDisplayName(string domain)
    {
        foreach (var preset in presets)
            if (string.Equals(preset.Domain, domain, StringComparison.OrdinalIgnoreCase))
                return preset.DisplayName;

        // An unlisted domain is shown as its own text. Only a null, empty or whitespace domain
        // gets the resource message instead.
        return string.IsNullOrWhiteSpace(domain) ? Resources.Messages.avl() : domain;
    }

    public static IReadOnlyList<string> GetDefaultRelativePathPrefixes(string domain)
    {
        foreach (var preset in presets)
            if (string.Equals(preset.Domain, domain, StringComparison.OrdinalIgnoreCase))
                return preset.RelativePathPrefixes;

        // An unknown domain gets an empty list, which MatchesRelativePath treats as "no path
        // restriction" if used as a filter's prefixes.
        return Array.Empty<string>();
    }

    public static IosBackupDomainPreset? FindPreset(string domain)
    {
        foreach (var preset in presets)
            if (string.Equals(preset.Domain, domain, StringComparison.OrdinalIgnoreCase))
                return preset;
        // Returns null for any unlisted domain, including null, and otherwise returns the shared
        // static preset instance itself.
        return null;
    }

    /// <summary>
    /// The app entries set only a domain, a category and a display name. The personal-data entry
    /// and the two photo entries also carry default path prefixes, and the two photo entries share
    /// the avW prefix. Entry order decides which preset wins if domains ever repeat.
    /// </summary>
    private static readonly IosBackupDomainPreset[] presets = {
        new IosBackupDomainPreset { Domain = Resources.Messages.avM(), Category = IosBackupDomainCategory.WeChat, DisplayName = Resources.Messages.avm() },
        new IosBackupDomainPreset { Domain = Resources.Messages.avN(), Category = IosBackupDomainCategory.WeChat, DisplayName = Resources.Messages.avn() },
        new IosBackupDomainPreset { Domain = Resources.Messages.Uk(), Category = IosBackupDomainCategory.Qq, DisplayName = Resources.Messages.Bt() },
        new IosBackupDomainPreset { Domain = Resources.Messages.avO(), Category = IosBackupDomainCategory.Qq, DisplayName = Resources.Messages.avo() },
        new IosBackupDomainPreset { Domain = Resources.Messages.avP(), Category = IosBackupDomainCategory.Qq, DisplayName = Resources.Messages.avp() },
        new IosBackupDomainPreset { Domain = Resources.Messages.avQ(), Category = IosBackupDomainCategory.Douyin, DisplayName = Resources.Messages.avq() },
        new IosBackupDomainPreset { Domain = Resources.Messages.avR(), Category = IosBackupDomainCategory.Douyin, DisplayName = Resources.Messages.avr() },
        new IosBackupDomainPreset
        {
            Domain = Resources.Messages.avS(),
            Category = IosBackupDomainCategory.PersonalData,
            DisplayName = Resources.Messages.avs(),
            RelativePathPrefixes = [Resources.Messages.avT(), Resources.Messages.avt(), Resources.Messages.avU(), Resources.Messages.avu()],
        },
        new IosBackupDomainPreset
        {
            Domain = Resources.Messages.avV(),
            Category = IosBackupDomainCategory.Photos,
            DisplayName = Resources.Messages.avv(),
            RelativePathPrefixes = [Resources.Messages.avW()],
        },
        new IosBackupDomainPreset
        {
            Domain = Resources.Messages.avw(),
            Category = IosBackupDomainCategory.Photos,
            DisplayName = Resources.Messages.avX(),
            RelativePathPrefixes = [Resources.Messages.avW(), Resources.Messages.avx()],
        },
    };

    /// <summary>
    /// This must stay declared after presets. Static initializers run in textual order, so placing
    /// it earlier would pass a null array to Array.AsReadOnly, which throws.
    /// </summary>
    private static readonly IReadOnlyList<IosBackupDomainPreset> readOnlyPresets = Array.AsReadOnly(presets);
}
