/*
 * Supports reading a database from a scratch copy. The database's companion files are copied next
 * to it, the copy is opened read-write and verified when the first companion exists, and then it
 * is reopened read-only for the supplied reader. A separate helper extracts only the four backup
 * metadata XML files from the chosen modules.
 */
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Recovery.Core.HuaweiBackup;
using WeChatDecrypt.Recovery.Core.PersonalData;

namespace Carving;

internal static partial class DatabaseCopyHelper
{
    private sealed class TempDatabaseReader<T>
    {
        public CancellationToken Token;
        public string SourcePrefix = null!;
        public Func<SqliteConnection, string, T> Reader = null!;

        internal T ReadCopiedDatabase(string copy)
        {
            foreach (var suffix in new[] { Resources.Messages.Jp(), Resources.Messages.JQ() })
            {
                Token.ThrowIfCancellationRequested();
                if (HarmonyNextBackupExtractor.IsRegularFile(SourcePrefix + suffix))
                    File.Copy(SourcePrefix + suffix, copy + suffix);
            }
            // Only the copy is opened for writing, so any change that verification makes never
            // touches the source files.
            if (File.Exists(copy + Resources.Messages.Jp()))
            {
                using var checkpoint = RecoveryUtilities.OpenConnection(copy, SqliteOpenMode.ReadWrite);
                RecoveryUtilities.VerifyDatabase(checkpoint);
            }
            Token.ThrowIfCancellationRequested();
            using var db = RecoveryUtilities.OpenConnection(copy, SqliteOpenMode.ReadOnly);
            return Reader(db, copy);
        }
    }
}

internal static class BackupExtractionHelper
{
    internal static void ExtractFiltered(string backupRoot, IReadOnlyCollection<string> modules, string password, string destination, CancellationToken cancellationToken)
    {
        // Names are lowercased after suffix stripping, so only these four file names pass,
        // whatever their case.
        HarmonyNextBackupExtractor.ExtractModules(backupRoot, password, destination, new(modules, static s => HarmonyExtendedDataReader.GetBaseFileName(s).ToLowerInvariant() is
            "fileindex.xml" or "manifest.xml" or "backupfile.xml" or "sceneinfo.xml"), cancellationToken: cancellationToken);
    }
}
