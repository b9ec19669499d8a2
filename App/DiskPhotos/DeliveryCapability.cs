namespace App.DiskPhotos;

/// <summary>
/// The actions (and the file-repair module id) that the module view-models take a delivery lease for.
/// </summary>
internal static class DeliveryCapability
{
    internal const string Operate = "operate";
    internal const string Recovery = "recovery";
}
