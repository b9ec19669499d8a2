using System;
using System.Collections.Generic;

namespace WeChatDecrypt.Desktop.Models;

/// <summary>Explicit boundary between extraction and UI state.</summary>
public sealed class EmoticonImportResult
{
    /// <summary>
    /// The lists are private and exposed only through read-only interfaces. Only the Add methods
    /// can grow them, and each addition updates the matching parsed counter.
    /// </summary>
    private readonly List<EmoticonPersonalRecord> _personal = [];
    private readonly List<EmoticonOrderRecord> _favoriteOrders = [];
    private readonly List<EmoticonOrderRecord> _customOrders = [];
    private readonly List<EmoticonPackageRecord> _packages = [];
    private readonly List<EmoticonStoreItemRecord> _storeItems = [];
    private readonly List<EmoticonCaptionRecord> _captions = [];
    private readonly List<EmoticonPreferenceRecord> _preferences = [];
    private readonly List<EmoticonLocalResourceRecord> _resources = [];
    /// <summary>
    /// Keys are compared ordinally, so reasons that differ only in case are counted separately.
    /// </summary>
    private readonly Dictionary<string, int> _rejectionReasons = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _statusCounts = new(StringComparer.Ordinal);

    /// <summary>Raw personal rows.</summary>
    public int RawPersonalRows { get; internal set; }

    /// <summary>Personal rows accepted by parsing.</summary>
    public int ParsedPersonalRows { get; internal set; }

    /// <summary>Personal rows rejected before they reached the UI collection.</summary>
    public int RejectedPersonalRows { get; internal set; }

    /// <summary>Raw favorite-order rows.</summary>
    public int RawFavoriteOrderRows { get; internal set; }

    /// <summary>Favorite-order rows accepted by parsing.</summary>
    public int ParsedFavoriteOrderRows { get; internal set; }

    /// <summary>Favorite-order rows rejected before they reached the UI collection.</summary>
    public int RejectedFavoriteOrderRows { get; internal set; }

    /// <summary>Raw custom-order rows.</summary>
    public int RawCustomOrderRows { get; internal set; }

    /// <summary>Custom-order rows accepted by parsing.</summary>
    public int ParsedCustomOrderRows { get; internal set; }

    /// <summary>Custom-order rows rejected before they reached the UI collection.</summary>
    public int RejectedCustomOrderRows { get; internal set; }

    /// <summary>Raw package rows.</summary>
    public int RawPackageRows { get; internal set; }

    /// <summary>Package rows accepted by parsing.</summary>
    public int ParsedPackageRows { get; internal set; }

    /// <summary>Package rows rejected before they reached the UI collection.</summary>
    public int RejectedPackageRows { get; internal set; }

    /// <summary>Raw store item rows.</summary>
    public int RawStoreItemRows { get; internal set; }

    /// <summary>Store item rows accepted by parsing.</summary>
    public int ParsedStoreItemRows { get; internal set; }

    /// <summary>Store item rows rejected before they reached the UI collection.</summary>
    public int RejectedStoreItemRows { get; internal set; }

    /// <summary>Raw caption rows.</summary>
    public int RawCaptionRows { get; internal set; }

    /// <summary>Caption rows accepted by parsing.</summary>
    public int ParsedCaptionRows { get; internal set; }

    /// <summary>Caption rows rejected before they reached the UI collection.</summary>
    public int RejectedCaptionRows { get; internal set; }

    /// <summary>Accepted caption rows classified as current.</summary>
    public int CurrentCaptionRows { get; internal set; }

    /// <summary>Accepted caption rows classified as historical.</summary>
    public int HistoricalCaptionRows { get; internal set; }

    /// <summary>Raw preference rows.</summary>
    public int RawPreferenceRows { get; internal set; }

    /// <summary>Preference rows accepted by parsing.</summary>
    public int ParsedPreferenceRows { get; internal set; }

    /// <summary>Preference rows rejected before they reached the UI collection.</summary>
    public int RejectedPreferenceRows { get; internal set; }

    /// <summary>Every attempted local resource slot, regardless of bytes stored.</summary>
    public int RawLocalResourceSlots { get; internal set; }

    /// <summary>Personal original media slots.</summary>
    public int PersonalOriginalSlots { get; internal set; }

    /// <summary>Personal thumbnail media slots.</summary>
    public int PersonalThumbnailSlots { get; internal set; }

    /// <summary>Official-store original-container slots.</summary>
    public int StoreOriginalContainerSlots { get; internal set; }

    /// <summary>Official-store thumbnail-container slots.</summary>
    public int StoreThumbnailContainerSlots { get; internal set; }

    /// <summary>Official-store package-icon slots.</summary>
    public int StorePackageIconSlots { get; internal set; }

    /// <summary>Raw encrypted local-resource containers.</summary>
    public int EncryptedLocalResourceSlots { get; internal set; }

    /// <summary>Expected local-resource slots that were not found.</summary>
    public int MissingLocalResourceSlots { get; internal set; }

    /// <summary>Local-resource slots with any other status.</summary>
    public int InvalidLocalResourceSlots { get; internal set; }

    /// <summary>Accepted personal rows.</summary>
    public IReadOnlyList<EmoticonPersonalRecord> Personal => _personal;

    /// <summary>Accepted favorite-order rows.</summary>
    public IReadOnlyList<EmoticonOrderRecord> FavoriteOrders => _favoriteOrders;

    /// <summary>Accepted custom-order rows.</summary>
    public IReadOnlyList<EmoticonOrderRecord> CustomOrders => _customOrders;

    /// <summary>Accepted store package rows.</summary>
    public IReadOnlyList<EmoticonPackageRecord> Packages => _packages;

    /// <summary>Accepted store item rows.</summary>
    public IReadOnlyList<EmoticonStoreItemRecord> StoreItems => _storeItems;

    /// <summary>Accepted caption rows, including their current/historical classification.</summary>
    public IReadOnlyList<EmoticonCaptionRecord> Captions => _captions;

    /// <summary>Accepted account preference rows.</summary>
    public IReadOnlyList<EmoticonPreferenceRecord> Preferences => _preferences;

    /// <summary>Every attempted local resource slot, not only files that exist.</summary>
    public IReadOnlyList<EmoticonLocalResourceRecord> Resources => _resources;

    /// <summary>Locally rejected rows grouped by reason.</summary>
    public IReadOnlyDictionary<string, int> RejectionReasons => _rejectionReasons;

    /// <summary>Slot statuses grouped by reason.</summary>
    public IReadOnlyDictionary<string, int> StatusReasons => _statusCounts;

    /// <summary>True when each collection and every raw row is balanced.</summary>
    public bool IsBalanced =>
        RawPersonalRows == ParsedPersonalRows + RejectedPersonalRows &&
        RawFavoriteOrderRows == ParsedFavoriteOrderRows + RejectedFavoriteOrderRows &&
        RawCustomOrderRows == ParsedCustomOrderRows + RejectedCustomOrderRows &&
        RawPackageRows == ParsedPackageRows + RejectedPackageRows &&
        RawStoreItemRows == ParsedStoreItemRows + RejectedStoreItemRows &&
        RawCaptionRows == ParsedCaptionRows + RejectedCaptionRows &&
        RawPreferenceRows == ParsedPreferenceRows + RejectedPreferenceRows &&
        RawLocalResourceSlots == Resources.Count &&
        RawLocalResourceSlots ==
            EncryptedLocalResourceSlots + MissingLocalResourceSlots + InvalidLocalResourceSlots;

    /// <summary>True only when extraction completed with no skipped rows or resources.</summary>
    public bool IsComplete =>
        string.IsNullOrWhiteSpace(ErrorReason) &&
        IsBalanced &&
        RejectedPersonalRows == 0 &&
        RejectedFavoriteOrderRows == 0 &&
        RejectedCustomOrderRows == 0 &&
        RejectedPackageRows == 0 &&
        RejectedStoreItemRows == 0 &&
        RejectedCaptionRows == 0 &&
        RejectedPreferenceRows == 0 &&
        MissingLocalResourceSlots == 0 &&
        InvalidLocalResourceSlots == 0;

    /// <summary>The reason the result is unavailable, if any.</summary>
    public string? ErrorReason { get; internal set; }

    internal void AddPersonal(EmoticonPersonalRecord record)
    {
        // The list and its parsed counter change together. IsBalanced checks the parsed counter
        // against the raw count set by the caller, so every row the caller does not add must be
        // recorded as a rejection.
        _personal.Add(record);
        ParsedPersonalRows++;
    }

    internal void AddFavoriteOrder(EmoticonOrderRecord record)
    {
        _favoriteOrders.Add(record);
        ParsedFavoriteOrderRows++;
    }

    internal void AddCustomOrder(EmoticonOrderRecord record)
    {
        _customOrders.Add(record);
        ParsedCustomOrderRows++;
    }

    internal void AddPackage(EmoticonPackageRecord record)
    {
        _packages.Add(record);
        ParsedPackageRows++;
    }

    internal void AddStoreItem(EmoticonStoreItemRecord record)
    {
        _storeItems.Add(record);
        ParsedStoreItemRows++;
    }

    internal void AddCaption(EmoticonCaptionRecord record)
    {
        _captions.Add(record);
        ParsedCaptionRows++;
        // Only an exact match on the current classification counts as current, and every other
        // value counts as historical. Each accepted caption lands in exactly one of the two
        // counters.
        if (record.Classification == WeChatDecrypt.Recovery.Core.EmoticonRecoveryDatabase.CurrentCaptionsClassification)
        {
            CurrentCaptionRows++;
        }
        else
        {
            HistoricalCaptionRows++;
            // A historical caption is still accepted and counted as parsed. It is recorded as a
            // status, not a rejection, so it affects neither IsBalanced nor IsComplete.
            AddCount(_statusCounts, WeChatDecrypt.Recovery.Core.EmoticonRecoveryDatabase.HistoricalCaptionStatus);
        }
    }

    internal void AddPreference(EmoticonPreferenceRecord record)
    {
        _preferences.Add(record);
        ParsedPreferenceRows++;
    }

    internal void AddLocalResource(EmoticonLocalResourceRecord record)
    {
        // The record is added and the slot count bumped together, which keeps
        // RawLocalResourceSlots equal to Resources.Count as IsBalanced requires.
        _resources.Add(record);
        RawLocalResourceSlots++;
        // Every slot status is tallied here, encrypted ones included. This is the same map that
        // receives historical caption markers, so StatusReasons values can add up to more than
        // RawLocalResourceSlots.
        AddCount(_statusCounts, record.Status);
        // There is no default branch. A slot whose kind matches none of the five constants still
        // counts in RawLocalResourceSlots and StatusReasons, but in no kind counter. The kind
        // counters can therefore sum to less than the slot total, and IsBalanced never compares
        // them.
        switch (record.Kind)
        {
            case WeChatDecrypt.Recovery.Core.EmoticonRecoveryDatabase.PersonalOriginalKind:
                PersonalOriginalSlots++;
                break;
            case WeChatDecrypt.Recovery.Core.EmoticonRecoveryDatabase.PersonalThumbnailKind:
                PersonalThumbnailSlots++;
                break;
            case WeChatDecrypt.Recovery.Core.EmoticonRecoveryDatabase.StoreOriginalContainerKind:
                StoreOriginalContainerSlots++;
                break;
            case WeChatDecrypt.Recovery.Core.EmoticonRecoveryDatabase.StoreThumbnailContainerKind:
                StoreThumbnailContainerSlots++;
                break;
            case WeChatDecrypt.Recovery.Core.EmoticonRecoveryDatabase.StorePackageIconKind:
                StorePackageIconSlots++;
                break;
        }

        switch (record.Status)
        {
            case WeChatDecrypt.Recovery.Core.EmoticonRecoveryDatabase.EncryptedLocalResourceStatus:
                EncryptedLocalResourceSlots++;
                break;
            case WeChatDecrypt.Recovery.Core.EmoticonRecoveryDatabase.MissingResourceStatus:
                MissingLocalResourceSlots++;
                break;
            // Any status other than encrypted or missing lands here, including unknown ones. The
            // three status counters therefore always sum to RawLocalResourceSlots, which keeps the
            // last IsBalanced check true. Only encrypted slots leave IsComplete unaffected.
            default:
                InvalidLocalResourceSlots++;
                break;
        }
    }

    internal void RecordPersonalRejection(string reason)
    {
        // All categories share one reason map, so a reason's count spans every row kind. Taken
        // together, the map values equal the sum of the Rejected counters.
        RejectedPersonalRows++;
        AddCount(_rejectionReasons, reason);
    }

    internal void RecordFavoriteOrderRejection(string reason)
    {
        RejectedFavoriteOrderRows++;
        AddCount(_rejectionReasons, reason);
    }

    internal void RecordCustomOrderRejection(string reason)
    {
        RejectedCustomOrderRows++;
        AddCount(_rejectionReasons, reason);
    }

    internal void RecordPackageRejection(string reason)
    {
        RejectedPackageRows++;
        AddCount(_rejectionReasons, reason);
    }

    internal void RecordStoreItemRejection(string reason)
    {
        RejectedStoreItemRows++;
        AddCount(_rejectionReasons, reason);
    }

    internal void RecordCaptionRejection(string reason)
    {
        RejectedCaptionRows++;
        AddCount(_rejectionReasons, reason);
    }

    internal void RecordPreferenceRejection(string reason)
    {
        RejectedPreferenceRows++;
        AddCount(_rejectionReasons, reason);
    }

    /// <summary>Creates an explicit unavailable result without synthetic accepted rows.</summary>
    public static EmoticonImportResult Unavailable(string reason)
    {
        // All counters stay zero, so this result is balanced. IsComplete is false only because
        // ErrorReason is set, and that holds only when reason contains a non-whitespace character.
        return new()
        {
            ErrorReason = reason
        };
    }

    private static void AddCount(Dictionary<string, int> target, string reason)
    {
        // The first occurrence of a reason stores 1, and each later occurrence adds one to the
        // stored value.
        target[reason] = target.TryGetValue(reason, out int current) ? current + 1 : 1;
    }
}
