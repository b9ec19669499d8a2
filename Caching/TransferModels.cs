namespace Caching;

/// <summary>
/// A backup snapshot that a device offers.
/// </summary>
internal sealed record DeviceDescriptor(string Id);

/// <summary>
/// A connected device that a transfer session lists.
/// </summary>
internal sealed record RuntimeDevice(string Id);

/// <summary>
/// A file on a device, as a transfer session lists it.
/// </summary>
internal sealed record StoredFile(string Path, long Length);
