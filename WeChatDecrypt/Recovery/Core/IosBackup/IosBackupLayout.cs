/*
 * Fixed names of an iTunes-style backup folder, of the keys read from Manifest.plist, and of the
 * libimobiledevice command-line arguments the planner builds.
 */
namespace WeChatDecrypt.Recovery.Core.IosBackup;

internal static class IosBackupLayout
{
    public const string ManifestDatabaseFileName = "Manifest.db";
    public const string ManifestPlistFileName = "Manifest.plist";
    public const string StatusPlistFileName = "Status.plist";
    public const string ManifestDatabaseSideFileSuffix = "-wal";
    public const string ManifestIsEncryptedPlistKey = "IsEncrypted";
    public const string ManifestBackupKeyBagPlistKey = "BackupKeyBag";
    public const string ManifestKeyPlistKey = "ManifestKey";
    public const string ManifestFilesProbeQuery = "SELECT fileID, domain, relativePath, flags, file FROM Files LIMIT 1";
    public const string RegularFilesDirectory = "Documents";
    public const string TempRootDirectoryName = "WeChatDecrypt.IosBackup";
    public const string DecryptTempRootPrefix = "decrypt-";
    public const string VerifyTempRootPrefix = "verify-";

    // ideviceinfo -u <udid> -q <domain> -k <key>; idevicebackup2 -u <udid> backup [--full] <dir>.
    public const string CommandUdidFlag = "-u";
    public const string CommandQueryFlag = "-q";
    public const string CommandKeyFlag = "-k";
    public const string CommandSourceFlag = "backup";
    public const string CommandPartFlag = "--full";
    public const string WillEncryptEncryptionQuery = "com.apple.mobile.backup";
    public const string WillEncryptQueryKey = "WillEncrypt";
}

internal static class IosBackupDefaults
{
    public const string TempDirectoryGuidFormatSpecifier = "N";
    public const string WillEncryptMarker = "true";
    public const string WillNotEncryptMarker = "false";
}

/// <summary>The problem texts that the iOS backup checks report.</summary>
internal static class IosBackupNames
{
    public const string ParameterErrorText = "The backup folder or password is missing.";
    public const string SelectedBackupRequiresPasswordText = "The selected backup is encrypted and needs its password.";
    public const string ManifestPlistMissingText = "Manifest.plist is missing from the backup folder.";
    public const string ManifestDatabaseMissingText = "Manifest.db is missing from the backup folder.";
    public const string ManifestPlistUnreadableProblemPrefix = "Manifest.plist could not be read: ";
    public const string BackupIsNotEncryptedText = "The backup is not encrypted.";
    public const string ManifestBackupKeyBagMissingText = "Manifest.plist has no BackupKeyBag.";
    public const string ManifestLacksBackupKeyBagProblem = "The backup is marked encrypted but Manifest.plist has no BackupKeyBag.";
    public const string ManifestKeyValueIsImplausibleProblem = "The ManifestKey in Manifest.plist does not have the shape of a wrapped key.";
    public const string ManifestDatabaseIsNotBinaryPlistProblem = "Manifest.db is not a readable manifest database.";
    public const string BackupKeyBagUnreadableProblemPrefix = "The backup key bag could not be read: ";
    public const string IncorrectBackupPasswordText = "The backup password is incorrect.";
    public const string ManifestKeyUnwrappedSizeProblem = "The unwrapped manifest key has the wrong length.";
    public const string ManifestDbDecryptionVerificationProblem = "The decrypted Manifest.db could not be verified.";
    public const string ManifestDatabaseDecryptionFailedProblemPrefix = "Manifest.db could not be decrypted: ";
    public const string DecryptedManifestDatabaseVerificationFailedProblemPrefix = "The decrypted Manifest.db failed verification: ";
    public const string FileKeyUnwrappedSizeProblem = "The unwrapped file key has the wrong length.";
    public const string FileSizeNotMultipleOf16Problem = "The encrypted file size is not a multiple of 16 bytes.";
    public const string DecryptedLengthMismatchProblem = "The decrypted length does not match the recorded file size.";
}
