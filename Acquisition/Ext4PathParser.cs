/*
 * Splits a raw absolute path into its components in one pass, keeping dot entries as they are
 * instead of resolving them.
 */
using WeChatDecrypt.Recovery.Core.DiskImages.Ext4;

namespace Acquisition;

internal static class Ext4PathParser
{
    internal static Ext4Path Parse(ReadOnlyMemory<byte> rawPath)
    {
        // ToArray copies the caller's memory, so the result does not change if that memory is
        // changed later.
        var bytes = rawPath.ToArray();
        // Invalid paths return early with their issue and no components, the only shape Ext4Path
        // accepts for a failure.
        var issue = Ext4Path.FindIssue(bytes);
        if (issue is not null)
        {
            return CreateInvalidPath(bytes, issue.Value);
        }

        var components = new List<Ext4PathComponent>();
        var offset = 0;
        while (offset < bytes.Length)
        {
            while (offset < bytes.Length && bytes[offset] == (byte)'/')
            {
                offset++;
            }

            if (offset == bytes.Length)
            {
                break;
            }

            var start = offset;
            while (offset < bytes.Length && bytes[offset] != (byte)'/')
            {
                offset++;
            }

            var length = offset - start;
            if (length > 255)
            {
                return CreateInvalidPath(bytes, Ext4PathIssueCode.ComponentTooLong);
            }

            var view = bytes.AsSpan(start, length);
            // Example: "/usr/../lib/" gives usr (Normal, offset 1), .. (DotDot, offset 5) and lib
            // (Normal, offset 8), and the trailing slash is kept.
            var kind = view.SequenceEqual("."u8)
                ? Ext4PathComponentKind.Dot
                : view.SequenceEqual(".."u8)
                    ? Ext4PathComponentKind.DotDot
                    : Ext4PathComponentKind.Normal;
            components.Add(new Ext4PathComponent(components.Count, start, view.ToArray(), kind));
        }

        var preservesTrailingSlash = components.Count != 0 && bytes[^1] == (byte)'/';
        return new Ext4Path(
            PathParseStatus.Success,
            null,
            bytes,
            components,
            preservesTrailingSlash);
    }

    private static Ext4Path CreateInvalidPath(byte[] bytes, Ext4PathIssueCode issue)
    {
        return new Ext4Path(
            PathParseStatus.Invalid,
            issue,
            bytes,
            Array.Empty<Ext4PathComponent>(),
            false);
    }
}
