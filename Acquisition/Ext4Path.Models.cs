/*
 * Holds the outcome of parsing an absolute ext4 path and refuses at construction any combination
 * that disagrees with its raw bytes. A failed path carries one issue code, no components and no
 * trailing slash, and that code must be the one FindIssue gives for the bytes. A successful path
 * has its components re-derived from the bytes by ValidateComponents, so offsets, order and
 * contents must match a fresh split. Both checks use the same scan the parser runs, which keeps
 * parsed and hand-built results consistent.
 */
using System.Collections.ObjectModel;
using WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

namespace Acquisition;

internal sealed class Ext4Path
{
    internal Ext4Path(
        PathParseStatus status,
        Ext4PathIssueCode? issueCode,
        IEnumerable<byte> rawPath,
        IEnumerable<Ext4PathComponent> components,
        bool preservesTrailingSlash)
    {
        if (!Enum.IsDefined(status))
        {
            throw new ArgumentOutOfRangeException(nameof(status));
        }

        // Only the four codes FindIssue can return are allowed here. Any other value is rejected.
        switch (issueCode)
        {
            case null:
            case Ext4PathIssueCode.EmptyPath:
            case Ext4PathIssueCode.RelativePath:
            case Ext4PathIssueCode.PathContainsNul:
            case Ext4PathIssueCode.ComponentTooLong:
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(issueCode));
        }

        var pathSnapshot = Ext4PathComponentResult.CopyNameBytes(rawPath, nameof(rawPath));
        ArgumentNullException.ThrowIfNull(components);
        // The enumerable is walked once into a local list, so null items are caught before any
        // later check uses them.
        var componentSnapshot = new List<Ext4PathComponent>();
        foreach (var component in components)
        {
            if (component is null)
            {
                throw new ArgumentException(
                    "Components cannot contain null items.",
                    nameof(components));
            }

            componentSnapshot.Add(component);
        }

        // Success requires a null issue code and failure requires a non-null one. A failed path
        // must also have no components and no trailing slash.
        var success = status == PathParseStatus.Success;
        if (success != issueCode is null ||
            !success && (componentSnapshot.Count != 0 || preservesTrailingSlash))
        {
            throw new ArgumentException(
                "Path status, issue code, components, and trailing slash contradict each other.",
                nameof(status));
        }

        // The issue is recomputed from the bytes, so a raw path cannot be paired with the wrong
        // reason; for example, "a/b" must carry RelativePath.
        if (!success && issueCode != FindIssue(pathSnapshot))
        {
            throw new ArgumentException(
                "IssueCode contradicts the retained raw path.",
                nameof(issueCode));
        }

        if (success)
        {
            ValidateComponents(pathSnapshot, componentSnapshot, preservesTrailingSlash);
        }

        // On failure the list is empty and this loop does nothing. On success each component must
        // sit at its own index and match the raw bytes found at its offset.
        for (var componentIndex = 0; componentIndex < componentSnapshot.Count; componentIndex++)
        {
            var component = componentSnapshot[componentIndex];
            if (component.Index != componentIndex ||
                component.Offset >= pathSnapshot.Length ||
                !component.Bytes.SequenceEqual(pathSnapshot
                    .AsSpan(component.Offset, component.Bytes.Count)
                    .ToArray()))
            {
                throw new ArgumentException(
                    "Component offsets contradict the retained raw path.",
                    nameof(components));
            }
        }

        ResultKind = status;
        Issue = issueCode;
        Bytes = new ReadOnlyCollection<byte>(pathSnapshot);
        Components = new ReadOnlyCollection<Ext4PathComponent>(componentSnapshot);
        HasTrailingSlash = preservesTrailingSlash;
    }

    internal PathParseStatus ResultKind { get; }

    internal Ext4PathIssueCode? Issue { get; }

    internal IReadOnlyList<byte> Bytes { get; }

    internal IReadOnlyList<Ext4PathComponent> Components { get; }

    internal bool HasTrailingSlash { get; }

    /// <summary>
    /// The rules are checked in a fixed order and the first one broken wins: "" is EmptyPath, and
    /// "x" followed by a NUL is RelativePath rather than PathContainsNul. The scan skips runs of
    /// slashes and measures each segment, returning ComponentTooLong for any segment over 255
    /// bytes. A trailing slash yields a zero-length segment that ends the loop.
    /// </summary>
    internal static Ext4PathIssueCode? FindIssue(ReadOnlySpan<byte> pathBytes)
    {
        if (pathBytes.Length == 0)
        {
            return Ext4PathIssueCode.EmptyPath;
        }

        if (pathBytes[0] != (byte)'/')
        {
            return Ext4PathIssueCode.RelativePath;
        }

        if (pathBytes.Contains((byte)0))
        {
            return Ext4PathIssueCode.PathContainsNul;
        }

        var offset = 0;
        while (offset < pathBytes.Length)
        {
            while (offset < pathBytes.Length && pathBytes[offset] == (byte)'/')
            {
                offset++;
            }

            var start = offset;
            while (offset < pathBytes.Length && pathBytes[offset] != (byte)'/')
            {
                offset++;
            }

            if (offset - start > 255)
            {
                return Ext4PathIssueCode.ComponentTooLong;
            }
        }

        return null;
    }

    private static void ValidateComponents(
        byte[] pathBytes,
        List<Ext4PathComponent> components,
        bool preservesTrailingSlash)
    {
        if (pathBytes.Length == 0 || pathBytes[0] != (byte)'/' || pathBytes.Contains((byte)0))
        {
            throw new ArgumentException(
                "Components require a slash-rooted raw path without NUL bytes.",
                nameof(components));
        }

        var receivedCount = 0;
        var offset = 0;
        // Splits the raw bytes again exactly as the parser does and walks the supplied list in
        // step, so a missing, extra, reordered or shifted component throws.
        while (offset < pathBytes.Length)
        {
            while (offset < pathBytes.Length && pathBytes[offset] == (byte)'/')
            {
                offset++;
            }

            // Reached only after a trailing run of slashes, as in "/a/", so no empty component is
            // expected there.
            if (offset == pathBytes.Length)
            {
                break;
            }

            var start = offset;
            while (offset < pathBytes.Length && pathBytes[offset] != (byte)'/')
            {
                offset++;
            }

            var length = offset - start;
            if (length > 255 || receivedCount == components.Count)
            {
                throw new ArgumentException(
                    "Components contradict the retained raw path.",
                    nameof(components));
            }

            var component = components[receivedCount++];
            if (component.Index != receivedCount - 1 ||
                component.Offset != start ||
                !component.Bytes.SequenceEqual(pathBytes.AsSpan(start, length).ToArray()))
            {
                throw new ArgumentException(
                    "Component offsets contradict the retained raw path.",
                    nameof(components));
            }
        }

        // Every supplied component must have been consumed. The trailing-slash flag must hold
        // exactly when there is at least one component and the last byte is a slash: "/a/" sets
        // it, while "/" and "/a" do not.
        if (receivedCount != components.Count ||
            preservesTrailingSlash != (components.Count > 0 && pathBytes[^1] == (byte)'/'))
        {
            throw new ArgumentException(
                "Components and trailing slash contradict the retained raw path.",
                nameof(preservesTrailingSlash));
        }
    }
}
