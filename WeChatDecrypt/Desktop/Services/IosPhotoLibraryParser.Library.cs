using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Core.Ios;
using WeChatDecrypt.Recovery.Core.IosBackup;
using WeChatDecrypt.Recovery.Core.PersonalData;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// Reads Photos.sqlite of a backup (CameraRollDomain, Media/PhotoData/Photos.sqlite): one record a
/// row of its asset table, each asset's file looked up in the backup's manifest, and the DCIM files
/// that no asset names counted as orphans, then the messaging app's Photo Data files whose asset
/// token no DCIM record carries, added as residual records.
/// </summary>
public static partial class IosPhotoLibraryParser
{
    public const string ManifestMissing = "manifest_missing";
    public const string ManifestUnreadable = "manifest_unreadable";
    public const string PhotoLibraryMissing = "photo_library_missing";
    public const string AssetTableMissing = "asset_table_missing";
    public const string MissingFileName = "missing_file_name";

    private const string CameraRollDomain = "CameraRollDomain";
    private const string PhotoLibraryRelativePath = "Media/PhotoData/Photos.sqlite";
    private const string DcimPrefix = "Media/DCIM/";
    private const long CocoaEpochUnixSeconds = 978307200L;

    /// <summary>Parses the photo library of an unencrypted backup folder.</summary>
    public static Task<IosPhotoLibraryResult> ParseAsync(string? backupRootDirectory, CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            if (string.IsNullOrWhiteSpace(backupRootDirectory) || !Directory.Exists(backupRootDirectory))
                return IosPhotoLibraryResult.FromError(BackupRootUnavailable);
            string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(backupRootDirectory));
            string manifestPath = Path.Combine(root, "Manifest.db");
            if (!File.Exists(manifestPath))
                return IosPhotoLibraryResult.FromError(ManifestMissing);
            SqliteConnection manifest;
            try
            {
                manifest = new SqliteConnection(new SqliteConnectionStringBuilder
                {
                    DataSource = manifestPath,
                    Mode = SqliteOpenMode.ReadOnly,
                    Pooling = false
                }.ToString());
                manifest.Open();
            }
            catch (SqliteException ex)
            {
                return IosPhotoLibraryResult.FromError(ManifestUnreadable + ": " + ex.Message);
            }

            using (manifest)
            {
                var libraryPath = ResolveManifestFile(root, manifest, PhotoLibraryRelativePath);
                return ParseLibrary(root, root, manifest, libraryPath, hashFiles: true, cancellationToken);
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Parses the photo library of an encrypted backup: the library is decrypted into a temporary
    /// folder through the manifest; asset files are looked up but stay encrypted, so they are not
    /// hashed. The messaging app's Photo Data files are decrypted into that folder in the backup's
    /// own layout, so the residual miner reads them there.
    /// </summary>
    public static Task<IosPhotoLibraryResult> ParseEncryptedAsync(
        string backupRootDirectory,
        IosBackupDecryptor decryptor,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(decryptor);
        return Task.Run(() =>
        {
            if (string.IsNullOrWhiteSpace(backupRootDirectory) || !Directory.Exists(backupRootDirectory))
                return IosPhotoLibraryResult.FromError(BackupRootUnavailable);
            string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(backupRootDirectory));
            var tempDirectory = IosEncryptedBackupPhoneDataService.CreateTempExtractionDirectory(nameof(IosPhotoLibraryParser));
            try
            {
                using var manifest = IosEncryptedBackupPhoneDataService.OpenManifestConnection(decryptor);
                var libraryPath = IosEncryptedBackupPhoneDataService.ExtractDomainFiles(
                    root, manifest, decryptor, CameraRollDomain, PhotoLibraryRelativePath, tempDirectory, cancellationToken);
                using (var photoData = manifest.CreateCommand())
                {
                    photoData.CommandText = "SELECT fileID, file FROM Files WHERE domain IN (@group, @app) AND relativePath LIKE @folder";
                    photoData.Parameters.AddWithValue("@group", "AppDomainGroup-group.com.tencent.xin");
                    photoData.Parameters.AddWithValue("@app", "AppDomain-com.tencent.xin");
                    photoData.Parameters.AddWithValue("@folder", "Documents/Photo Data/%MacOS/%");
                    using var reader = photoData.ExecuteReader();
                    while (reader.Read())
                    {
                        if (reader.IsDBNull(0) || reader.IsDBNull(1)
                            || IosEncryptedBackupPhoneDataService.ResolveBackupFilePath(root, reader.GetString(0)) is not { } encryptedPath)
                            continue;
                        string fileId = reader.GetString(0);
                        Directory.CreateDirectory(Path.Combine(tempDirectory, fileId[..2]));
                        try
                        {
                            decryptor.DecryptFileWithSha256(encryptedPath, reader.GetFieldValue<byte[]>(1), Path.Combine(tempDirectory, fileId[..2], fileId), cancellationToken);
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException)
                        {
                            // Like the miner's unreadable blobs, a file that does not decrypt is skipped.
                        }
                    }
                }
                return ParseLibrary(root, tempDirectory, manifest, libraryPath, hashFiles: false, cancellationToken);
            }
            finally
            {
                IosEncryptedBackupPhoneDataService.DeleteTempDirectory(tempDirectory);
            }
        }, cancellationToken);
    }

    private static IosPhotoLibraryResult ParseLibrary(
        string root,
        string residualRoot,
        SqliteConnection manifest,
        string? libraryPath,
        bool hashFiles,
        CancellationToken cancellationToken)
    {
        if (libraryPath is null || !File.Exists(libraryPath))
            return IosPhotoLibraryResult.FromError(PhotoLibraryMissing);

        var result = new IosPhotoLibraryResult();
        var linkedDcim = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var library = new SqliteConnection(new SqliteConnectionStringBuilder
               {
                   DataSource = libraryPath,
                   Mode = SqliteOpenMode.ReadOnly,
                   Pooling = false
               }.ToString()))
        {
            library.Open();
            // iOS 14 and later name the asset table ZASSET; earlier versions ZGENERICASSET.
            string? table = new[] { "ZASSET", "ZGENERICASSET" }.FirstOrDefault(name => Columns(library, name).Count > 0);
            if (table is null)
                return IosPhotoLibraryResult.FromError(AssetTableMissing);
            var columns = Columns(library, table);
            string Column(string name, string fallback = "NULL") => columns.Contains(name) ? name : fallback;

            using var command = library.CreateCommand();
            command.CommandText =
                $"SELECT Z_PK, {Column("ZDIRECTORY")}, {Column("ZFILENAME")}, {Column("ZKIND", "0")}, {Column("ZKINDSUBTYPE", "0")}, " +
                $"{Column("ZDATECREATED")}, {Column("ZTRASHEDSTATE", "0")}, {Column("ZTRASHEDDATE")}, {Column("ZWIDTH", "0")}, " +
                $"{Column("ZHEIGHT", "0")}, {Column("ZDURATION", "0")}, {Column("ZFAVORITE", "0")}, {Column("ZHIDDEN", "0")}, " +
                $"{Column("ZUNIFORMTYPEIDENTIFIER")} FROM {table} ORDER BY Z_PK";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                cancellationToken.ThrowIfCancellationRequested();
                result.RawAssetRows++;
                string directory = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                string fileName = reader.IsDBNull(2) ? string.Empty : reader.GetString(2);
                if (string.IsNullOrWhiteSpace(fileName))
                {
                    result.AddRejection(MissingFileName);
                    continue;
                }

                string relativePath = "Media/" + (directory.Length == 0 ? fileName : directory.TrimEnd('/') + "/" + fileName);
                var record = new IosPhotoRecord
                {
                    AssetId = reader.GetInt64(0),
                    FileName = fileName,
                    AssetDirectory = directory,
                    RelativePath = relativePath,
                    MediaType = reader.GetInt64(3) == 1 ? IosPhotoKnownValues.MediaTypeVideo : IosPhotoKnownValues.MediaTypeImage,
                    AssetSubtype = (int)reader.GetInt64(4),
                    DateCreatedTime = CocoaToUnix(reader, 5),
                    IsDeleted = reader.GetInt64(6) != 0,
                    TrashedTime = CocoaToUnix(reader, 7),
                    Width = (int)reader.GetInt64(8),
                    Height = (int)reader.GetInt64(9),
                    DurationSeconds = reader.GetDouble(10),
                    IsFavorite = reader.GetInt64(11) != 0,
                    IsHidden = reader.GetInt64(12) != 0,
                    UniformTypeIdentifier = reader.IsDBNull(13) ? string.Empty : reader.GetString(13)
                };
                result.ParsedAssetRows++;
                if (record.IsDeleted)
                    result.DeletedAssetCount++;

                var (fileId, path) = LookupManifestFile(root, manifest, relativePath);
                record.FileId = fileId ?? string.Empty;
                record.IsFilePresent = path is not null && File.Exists(path);
                if (record.IsFilePresent)
                {
                    result.PresentAssetFileCount++;
                    record.SourceBackupPath = path!;
                    record.FileSize = new FileInfo(path!).Length;
                    if (hashFiles)
                    {
                        using var stream = File.OpenRead(path!);
                        record.Sha256 = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
                        result.HashedBytes += record.FileSize;
                    }
                }
                else
                {
                    result.MissingAssetFileCount++;
                }

                if (relativePath.StartsWith(DcimPrefix, StringComparison.OrdinalIgnoreCase))
                    linkedDcim.Add(relativePath);
                result.AddRecord(record);
            }
        }

        // Every DCIM file in the manifest counts once: linked when an asset names it, else orphan.
        using (var dcim = manifest.CreateCommand())
        {
            dcim.CommandText = "SELECT relativePath FROM Files WHERE domain = @domain AND relativePath LIKE @prefix AND flags = 1";
            dcim.Parameters.AddWithValue("@domain", CameraRollDomain);
            dcim.Parameters.AddWithValue("@prefix", DcimPrefix + "%");
            using var reader = dcim.ExecuteReader();
            while (reader.Read())
            {
                result.DcimFileCount++;
                if (linkedDcim.Contains(reader.GetString(0)))
                    result.DcimLinkedFileCount++;
                else
                    result.DcimOrphanFileCount++;
            }
        }

        var dcimTokens = linkedDcim.Select(IosPhotoDataResidualMiner.GetAssetToken).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var residual in IosPhotoDataResidualMiner.MineAsync(residualRoot, manifest, dcimTokens, cancellationToken).GetAwaiter().GetResult())
        {
            result.PhotoDataResidualCount++;
            result.AddRecord(new IosPhotoRecord
            {
                FileId = residual.FileId,
                FileName = Path.GetFileName(residual.RelativePath),
                RelativePath = residual.RelativePath,
                IsPhotoDataResidual = true,
                ResidualKind = residual.ResidualKind,
                IsFilePresent = true,
                FileSize = residual.FileSize,
                Sha256 = residual.Sha256
            });
        }

        return result;
    }

    private static string? ResolveManifestFile(string root, SqliteConnection manifest, string relativePath)
        => LookupManifestFile(root, manifest, relativePath).Path;

    /// <summary>The file id of a CameraRollDomain file and where the backup keeps it.</summary>
    private static (string? FileId, string? Path) LookupManifestFile(string root, SqliteConnection manifest, string relativePath)
    {
        using var command = manifest.CreateCommand();
        command.CommandText = "SELECT fileID FROM Files WHERE domain = @domain AND relativePath = @relativePath LIMIT 1";
        command.Parameters.AddWithValue("@domain", CameraRollDomain);
        command.Parameters.AddWithValue("@relativePath", relativePath);
        var fileId = command.ExecuteScalar() as string;
        if (string.IsNullOrEmpty(fileId))
            return (null, null);
        return (fileId, IosEncryptedBackupPhoneDataService.ResolveBackupFilePath(root, fileId));
    }

    private static long CocoaToUnix(SqliteDataReader reader, int ordinal)
    {
        if (reader.IsDBNull(ordinal))
            return 0;
        double seconds = reader.GetDouble(ordinal);
        return seconds <= 0 ? 0 : (long)seconds + CocoaEpochUnixSeconds;
    }

    private static HashSet<string> Columns(SqliteConnection connection, string table)
    {
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT name FROM pragma_table_info(@table)";
        command.Parameters.AddWithValue("@table", table);
        using var reader = command.ExecuteReader();
        while (reader.Read())
            columns.Add(reader.GetString(0));
        return columns;
    }
}
