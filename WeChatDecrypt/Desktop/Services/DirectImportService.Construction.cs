using WeChatDecrypt.Desktop.Services.Interfaces;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// What one direct import works with: the account's offline store and folders, the search index,
/// the isolation key of the account, and the database decryptor.
/// </summary>
public partial class DirectImportService
{
    private readonly IOfflineDataStore offlineStore;
    private readonly string dataRoot;
    private readonly string accountDatabaseDirectory;
    private readonly string providerRoot;
    private readonly string accountBackupDirectory;
    private readonly IUnifiedSearchStore? searchStore;
    private readonly string dataIsolationKey;
    private readonly ISearchCanonicalDataStore canonicalStore;
    private readonly IDatabaseDecryptService decryptService;

    public DirectImportService(
        IOfflineDataStore offlineStore,
        string dataRoot,
        string accountDatabaseDirectory,
        string providerRoot,
        string accountBackupDirectory,
        IUnifiedSearchStore? searchStore,
        string dataIsolationKey,
        ISearchCanonicalDataStore canonicalStore,
        IDatabaseDecryptService? decryptService)
    {
        this.offlineStore = offlineStore ?? throw new ArgumentNullException(nameof(offlineStore));
        this.dataRoot = dataRoot;
        this.accountDatabaseDirectory = accountDatabaseDirectory;
        this.providerRoot = providerRoot;
        this.accountBackupDirectory = accountBackupDirectory;
        this.searchStore = searchStore;
        this.dataIsolationKey = dataIsolationKey;
        this.canonicalStore = canonicalStore;
        this.decryptService = decryptService ?? new DatabaseDecryptService();
    }
}
