namespace Caching;

/// <summary>
/// The devices a scan found; OpenKey names the one the recovery screen selected by index.
/// </summary>
internal sealed record SnapshotSet(IReadOnlyList<SlotInfo> Slots)
{
    internal LookupKey OpenKey(int index) => new(Slots[index]);
}

/// <summary>
/// One connected device offered for recovery.
/// </summary>
internal sealed record SlotInfo(string DeviceId)
{
    public override string ToString() => DeviceId;
}

/// <summary>
/// The device whose backup snapshots are listed next.
/// </summary>
internal sealed record LookupKey(SlotInfo Slot);

/// <summary>
/// The backup snapshots one device offers; OpenEntry names the one selected by index.
/// </summary>
internal sealed record SnapshotView(LookupKey Key, IReadOnlyList<EntryStats> Stats)
{
    internal LookupResult OpenEntry(int index) => new(Key, Stats[index]);
}

/// <summary>
/// One backup snapshot on a device.
/// </summary>
internal sealed record EntryStats(string SnapshotId)
{
    public override string ToString() => SnapshotId;
}

/// <summary>
/// The device and snapshot chosen for import.
/// </summary>
internal sealed record LookupResult(LookupKey Key, EntryStats Entry);

/// <summary>
/// One progress report of an import: the stage text in Path, the bytes or items done in Size and
/// the total in Timestamp, where a total of 0 or less means unknown.
/// </summary>
internal sealed record FileRecordWithKind(string Path, long Size, long Timestamp, TransferStage Kind);
