/*
 * Reads the first candidate database that opens and passes the optional table check, each through
 * a scratch copy; a candidate that fails is noted in the warnings and the next one is tried. With
 * no readable candidate the result is the default value, which the report turns into empty lists.
 */
using Carving;
using Microsoft.Data.Sqlite;

namespace WeChatDecrypt.Recovery.Core.PersonalData;

public static partial class HarmonyExtendedDataReader
{
    private sealed partial class BackupScanState
    {
        internal T ReadFromFirstMatch<T>(IEnumerable<string> paths, string fileName, Func<SqliteConnection, T> read, Func<SqliteConnection, bool>? accept)
        {
            foreach (var path in paths)
            {
                Token.ThrowIfCancellationRequested();
                try
                {
                    var (found, value) = DatabaseCopyHelper.WithDatabaseCopy(path, (db, _) => accept is null || accept(db) ? (true, read(db)) : (false, default(T)!), Token);
                    if (found)
                    {
                        Messages.Add(fileName + ": " + Path.GetRelativePath(RootPath, path));
                        return value;
                    }
                }
                catch (Exception ex) when (RecoveryUtilities.IsRecoverableError(ex))
                {
                    Warnings.Add(fileName + ": " + ex.GetType().Name);
                }
            }

            Warnings.Add(fileName + " not found");
            return default!;
        }
    }
}
