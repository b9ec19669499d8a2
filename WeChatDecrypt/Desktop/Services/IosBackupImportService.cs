using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Recovery.Core.Compression;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// iOS backup import orchestrator.
/// Parses accounts into memory, persists immediately and replaces the existing local cache.
/// </summary>
public static class IosBackupImportService
{
    public static Task<IosBackupImportResult> ImportAsync(
        string iosAccountRootDirectory,
        OfflineDataStore dataStore,
        CancellationToken cancellationToken = default)
        => ImportAsync(iosAccountRootDirectory, dataStore, dictionaries: null,
            mediaCacheDirectory: null, cancellationToken);

    /// <summary>
    /// Parses the account root, resolves message media and persists the result into the
    /// local cache. <paramref name="dictionaries"/> may be null;
    /// <paramref name="mediaCacheDirectory"/> defaults to the data store's media cache.
    ///
    /// Returns the parse result; when parsing succeeded, <see cref="IosBackupImportResult.Cache"/>
    /// is populated.
    /// </summary>
    public static async Task<IosBackupImportResult> ImportAsync(
        string iosAccountRootDirectory,
        OfflineDataStore dataStore,
        ZstdDictionaryCatalog? dictionaries,
        string? mediaCacheDirectory,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(dataStore);
        var result = await IosBackupParser.ParseAsync(iosAccountRootDirectory, dictionaries, cancellationToken);
        // A failed parse returns before any store call, so the existing cache is left untouched.
        if (!result.ParseSucceeded)
            return result;

        var cacheDirectory = mediaCacheDirectory ?? Path.Combine(dataStore.CacheDirectory, MediaCacheLayout.Root);
        // Runs the media index build off the calling thread; the token only stops it from
        // starting, not once running. Pending-decode messages are enriched too.
        result.Media = await Task.Run(
                () => IosMediaIndex.Build(iosAccountRootDirectory)
                    .Enrich(result.Messages.Concat(result.PendingDecodeMessages), cacheDirectory),
                cancellationToken);

        await dataStore.SaveContactsAsync(result.Contacts, cancellationToken);
        await dataStore.EnsureSessionsAsync(SessionsFromContacts(result), cancellationToken);
        // updateMessageCounts: true refreshes the session counts after the save.
        result.Cache = await dataStore.SaveMessagesWithResultAsync(result.Messages, updateMessageCounts: true, cancellationToken);
        return result;
    }

    private static List<ContactInfo> SessionsFromContacts(IosBackupImportResult result)
    {
        // Case-insensitive, so a session differing from a contact only by letter case is not added
        // again; sessions with blank usernames are skipped.
        var contacts = result.Contacts.Select(static x => x.Username).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return result.Sessions
            .Where(x => !string.IsNullOrWhiteSpace(x.Username) && !contacts.Contains(x.Username))
            .Select(static x => new ContactInfo { Username = x.Username, NickName = x.DisplayName, Type = x.ContactType })
            .ToList();
    }
}
