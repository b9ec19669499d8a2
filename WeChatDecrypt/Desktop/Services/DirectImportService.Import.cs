using System.IO;
using System.Linq;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services.Interfaces;
using WeChatDecrypt.Recovery.Core.Models;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// The import itself: the keyed databases are decrypted into the account's database folder, and
/// the decrypted contact and message search databases feed the search index.
/// </summary>
public partial class DirectImportService
{
    public async Task<Dictionary<string, string>> ImportAsync(
        Dictionary<string, DatabaseKeyInfo> keys,
        IProgress<DecryptProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var decrypted = await decryptService.DecryptAllAsync(keys, accountDatabaseDirectory, progress, cancellationToken);
        var documents = new List<UnifiedSearchDocument>();
        var contactSearch = Path.Combine(accountDatabaseDirectory, "contact", "contact_fts.db");
        if (File.Exists(contactSearch))
        {
            var contactDatabase = Path.Combine(accountDatabaseDirectory, "contact", "contact.db");
            var contacts = await ContactSearchParser.ParseAsync(
                contactSearch, File.Exists(contactDatabase) ? contactDatabase : null, cancellationToken);
            documents.AddRange(contacts.Documents);
        }

        var messageSearch = Path.Combine(accountDatabaseDirectory, "message", "message_fts.db");
        if (File.Exists(messageSearch))
        {
            var targets = decrypted
                .Where(item => Path.GetFileName(item.Value).StartsWith("message_", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(item.Value, messageSearch, StringComparison.OrdinalIgnoreCase))
                .Select(item => new MessageSearchTargetDatabase
                {
                    DecryptedDatabasePath = item.Value,
                    SourceDatabasePath = keys[item.Key].DatabasePath ?? item.Key
                });
            var messages = await MessageSearchParser.ParseAsync(messageSearch, targets, cancellationToken);
            documents.AddRange(messages.Documents);
        }

        if (searchStore is not null && documents.Count > 0)
            await searchStore.RebuildAsync(dataIsolationKey, documents, cancellationToken);
        return decrypted;
    }
}
