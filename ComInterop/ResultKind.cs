namespace ComInterop;

/// <summary>
/// Which result an Android import request carries; Success is the only kind it reports.
/// </summary>
internal enum ResultKind
{
    Success = 0
}
