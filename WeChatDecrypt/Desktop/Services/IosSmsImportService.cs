/*
 * Parses the SMS data in an iOS backup and, only when parsing succeeds, saves the records to the
 * offline store and attaches the returned cache to the result.
 */
using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Services;

public static class IosSmsImportService
{
    public static async Task<IosSmsParseResult> ImportAsync(
        string backupRootDirectory,
        OfflineDataStore dataStore,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(dataStore);

        var parseResult = await IosSmsParser.ParseAsync(backupRootDirectory, cancellationToken).ConfigureAwait(false);
        // A failed parse is returned as is, without touching the store.
        if (!parseResult.ParseSucceeded)
        {
            return parseResult;
        }

        parseResult.Cache = await dataStore.SaveIosSmsAsync(parseResult.Records, cancellationToken).ConfigureAwait(false);
        return parseResult;
    }
}
