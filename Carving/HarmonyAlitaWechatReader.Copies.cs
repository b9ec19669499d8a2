/*
 * Reads a database through a scratch copy, so that the backup is never opened for writing; and
 * resolves a media link file, whose text names another file of the same media listing.
 */
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Recovery.Core.HarmonyWechat;

namespace Carving
{
    internal static partial class DatabaseCopyHelper
    {
        internal static T WithDatabaseCopy<T>(string path, Func<SqliteConnection, string, T> read, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string folder = Path.Combine(Path.GetTempPath(), "dbcopy-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string copy = Path.Combine(folder, Path.GetFileName(path));
                File.Copy(path, copy);
                return new TempDatabaseReader<T> { Token = cancellationToken, SourcePrefix = path, Reader = read }.ReadCopiedDatabase(copy);
            }
            finally
            {
                SqliteConnection.ClearAllPools();
                Directory.Delete(folder, recursive: true);
            }
        }
    }
}

namespace WeChatDecrypt.Recovery.Core.HarmonyWechat
{
    public static partial class HarmonyAlitaWechatReader
    {
        private const int MaxLinkFileBytes = 4096;

        private static string? ResolveLinkedFile(string root, string file, string[] parts, int kindIndex, HashSet<string> fileSet)
        {
            if (new FileInfo(file).Length > MaxLinkFileBytes) return null;
            string target = File.ReadAllText(file).Trim().TrimEnd('\0').Replace('/', Path.DirectorySeparatorChar);
            if (target.Length == 0) return null;
            var bases = new List<string> { Path.GetDirectoryName(file)!, root };
            if (kindIndex >= 0) bases.Add(Path.Combine(root, Path.Combine(parts[..(kindIndex + 1)])));
            foreach (string folder in bases)
            {
                string candidate = Path.GetFullPath(Path.Combine(folder, target));
                if (fileSet.Contains(candidate) && !string.Equals(candidate, file, StringComparison.Ordinal)) return candidate;
            }

            return null;
        }
    }
}
