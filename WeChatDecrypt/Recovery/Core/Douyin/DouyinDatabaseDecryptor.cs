/*
 * Prepares each Douyin database through the shared shard preparer, and opens prepared copies
 * read-only. DouyinPassphraseDeriver recognises the account databases by name: the user-centre
 * databases and the main IM database, whose leading number is the account's UID.
 */
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Recovery.Core.Services;

namespace WeChatDecrypt.Recovery.Core.Douyin;

public static class DouyinDatabaseDecryptor
{
    public static Task<SqliteShardPreparation> PrepareAsync(
        string sourcePath,
        string preparedRoot,
        string reportsRoot,
        int ordinal,
        string? keyOrPassphrase,
        CancellationToken cancellationToken)
        => SqliteShardPreparer.PrepareAsync(sourcePath, preparedRoot, reportsRoot, ordinal, keyOrPassphrase, cancellationToken);

    public static SqliteConnection OpenReadOnlyConnection(string path, SqliteOpenMode mode)
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = mode,
            Pooling = false,
        }.ToString());
        connection.Open();
        return connection;
    }
}

public static partial class DouyinPassphraseDeriver
{
    [GeneratedRegex(@"\A(?<uid>[0-9]{1,25})_im\.db\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ImDatabaseRegex();

    [GeneratedRegex(@"\Auser_?center[^\\/]*\.db\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex UserCenterRegex();

    public static bool IsUserCenterDatabase(string path) => UserCenterRegex().IsMatch(Path.GetFileName(path));

    public static string? ExtractUid(string fileName)
    {
        var match = ImDatabaseRegex().Match(fileName);
        return match.Success ? match.Groups["uid"].Value : null;
    }
}
