using UiStrings = Localization.UiStrings;

namespace AdbBackup;

/// <summary>
/// Turns a backup-recovery failure into the message shown to the user. KnownFailureCodes lists the
/// messages that the Android backup import raises itself; any other text is shown as a generic
/// failure by its callers.
/// </summary>
internal static class ErrorClassifier
{
    private static readonly HashSet<string> Known = new(StringComparer.Ordinal)
    {
        UiStrings.fF(),
        UiStrings.fH(),
        UiStrings.fh(),
        UiStrings.ft(),
        UiStrings.fw(),
        UiStrings.fX(),
        UiStrings.EnterBackupPassword,
        UiStrings.BackupPasswordIncorrectOrFormatUnsupported,
        UiStrings.ChooseFileOrFolderContainingBackup,
        UiStrings.NoWechatData,
        UiStrings.BackupFilesChanged,
        UiStrings.DatabasePackageCleanupFailed,
    };

    internal static IReadOnlySet<string> KnownFailureCodes() => Known;

    internal static string GetUserMessage(Exception error) => global::Records.HarmonyBackupReader.ToProductionMessage(error);
}
