/*
 * The enum kinds that BackupEntry's records carry: the category and format an entry count is kept
 * under, and the outcome of checking a backup's work root against its session.
 */
namespace Acquisition;

/// <summary>The category an entry count is kept under.</summary>
internal enum EntryCategory
{
}

/// <summary>The format an entry count is kept under.</summary>
internal enum EntryFormat
{
}

/// <summary>What the check of a backup's work root found.</summary>
internal enum WorkRootCheckStatus
{
    Ok,
    Canceled,
    RootChanged,
}
