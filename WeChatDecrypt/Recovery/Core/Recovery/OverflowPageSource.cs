/*
 * Serves 4096-byte plaintext database pages by 1-based page number. It prefers the newest valid
 * WAL copy of a page and otherwise reads the page from a decrypted main-database file. ForWal
 * builds the page map from a slot scan, while ForMainDatabase uses no WAL. GetPage opens the file
 * on its first fallback read and keeps the stream until Dispose.
 */
namespace WeChatDecrypt.Recovery.Core.Recovery;

/// <summary>
/// Supplies plaintext pages from the committed WAL frames first, falling back to
/// the original decrypted length-page image of the main database when a pgno
/// lies beyond the committed snapshot.
/// </summary>
public sealed class OverflowPageSource : IDisposable
{
    private const int PageSize = 4096;

    /// <summary>Creates a source whose decrypted main-database file serves as fallback.</summary>
    public static OverflowPageSource ForWal(WalSlotScanReport scan, string decryptedMainSnapshotPath)
    {
        ArgumentNullException.ThrowIfNull(scan);
        // Maps each page number to the highest slot number seen and its bytes; for example, page 7
        // valid in slots 3 and 9 keeps slot 9.
        var committed = new Dictionary<long, (int Slot, byte[] Page)>();
        foreach (var slot in scan.Slots)
        {
            // Older valid copies of a pgno are dead history; the newest live slot
            // of that database is the committed snapshot.
            if (slot.Status != WalSlotStatus.Valid || slot.PlaintextPage is null)
            {
                continue;
            }

            if (!committed.TryGetValue(slot.PageNumber, out var existing) ||
                slot.SlotNumber > existing.Slot)
            {
                committed[slot.PageNumber] = (slot.SlotNumber, slot.PlaintextPage);
            }
        }

        // Only the page bytes are kept once the winning slot is chosen; the main file's page count
        // is measured once here.
        return new OverflowPageSource(
            committed.ToDictionary(pair => pair.Key, pair => pair.Value.Page),
            decryptedMainSnapshotPath,
            CountPages(decryptedMainSnapshotPath));
    }

    /// <summary>Creates a source backed solely by the original decrypted main file.</summary>
    public static OverflowPageSource ForMainDatabase(string decryptedPath, long pageCount) =>
        new(walPages: null, decryptedMainSnapshotPath: decryptedPath, pageCount);

    /// <summary>Returns a 4096-byte plaintext page, or null when unavailable.</summary>
    public byte[]? GetPage(long pageNumber)
    {
        if (pageNumber < 1)
        {
            return null;
        }

        // A WAL copy wins over the main file, and the same stored array is returned on every call
        // for that page.
        if (walPages is not null && walPages.TryGetValue(pageNumber, out var committed))
        {
            return committed;
        }

        // Pages past the counted length are refused without touching the file.
        if (mainDatabasePath is null || pageNumber > mainDatabasePageCount)
        {
            return null;
        }

        // Opened once and reused; Dispose clears it, so a later fallback read opens it again.
        fallbackStream ??= new FileStream(
            mainDatabasePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 4096,
            FileOptions.RandomAccess);

        // Allocate only after the fd was open and the pgno is in range.
        var page = new byte[PageSize];
        // Page n starts at (n-1)*4096, so page 3 is read from offset 8192; the long cast keeps the
        // product from overflowing int.
        fallbackStream.Seek((pageNumber - 1) * PageSize, SeekOrigin.Begin);
        var total = 0;
        // Read may return fewer bytes than asked, so it loops until the page is full or the stream
        // ends.
        while (total < page.Length)
        {
            var read = fallbackStream.Read(page, total, page.Length - total);
            if (read <= 0)
            {
                break;
            }

            total += read;
        }

        // A short final read yields null rather than a partly filled page.
        return total == PageSize ? page : null;
    }

    private readonly Dictionary<long, byte[]>? walPages;
    private readonly string? mainDatabasePath;
    private readonly long mainDatabasePageCount;
    private FileStream? fallbackStream;

    private OverflowPageSource(Dictionary<long, byte[]>? walPages, string? decryptedMainSnapshotPath, long pageCount)
    {
        this.walPages = walPages;
        mainDatabasePath = decryptedMainSnapshotPath;
        mainDatabasePageCount = pageCount;
    }

    /// <summary>Disposes the lazily opened fallback stream.</summary>
    public void Dispose()
    {
        fallbackStream?.Dispose();
        fallbackStream = null;
    }

    private static long CountPages(string? path)
    {
        if (path is not null)
        {
            // Integer division drops a partial trailing page: a 10000-byte file counts as 2 pages.
            return new FileInfo(path).Length / PageSize;
        }

        // A null path counts zero pages, which makes every fallback lookup return null.
        return 0;
    }
}
