namespace App.NtfsStreams;

public enum Ext4InodeKind
{
    Primary,
    Secondary,
    Tertiary,
}

public enum Ext4Outcome
{
    Failed,
    OkAlternate,
    Ok,
}
