namespace Records;

internal static class ResourceStates
{
    /// <summary>
    /// Held as lowercase string literals, not enum members.
    /// </summary>
    internal const string Prepared = "prepared";
    internal const string Executable = "executable";
}

internal enum CodeKind
{
    Zero = 0,
    One = 1,
    Two = 2,
    Three = 3,
    Four = 4,
    Five = 5
}

/// <summary>
/// Disposable, so the owner must dispose the loader; loading can be cancelled.
/// </summary>
internal interface ISecretLoader : IDisposable
{
    byte[] LoadKey(string path, CancellationToken cancellationToken);
}

internal enum LoadState
{
    Zero = 0,
    One = 1
}

internal enum ReadMode
{
    Zero = 0,
    One = 1,
    Two = 2
}

internal enum SourceKind
{
    Zero = 0,
    One = 1,
    Two = 2,
    Three = 3,
    Four = 4,
    Five = 5,
    Six = 6
}

internal static class KeyConstants
{
    /// <summary>
    /// PEM text with escaped newlines; the header and footer lines must stay intact.
    /// </summary>
    public const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEHJd6lYi+U7+qTn0Ctj9xRV3K3jfc\ncX6MBdmoaSsJylj+muq/lyJTj1gEw8IRTn16MP+2Y9oYd5I0gesSpWR3LQ==\n-----END PUBLIC KEY-----";
}

internal enum PhaseKind
{
    Zero = 0,
    One = 1,
    Two = 2,
    Three = 3,
    Four = 4,
    Five = 5,
    Six = 6,
    Seven = 7,
    Eight = 8
}
