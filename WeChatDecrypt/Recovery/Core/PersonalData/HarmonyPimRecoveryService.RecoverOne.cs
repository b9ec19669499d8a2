/*
 * The driver of the personal-data recovery: an encrypted backup without a password is reported as
 * needing one; otherwise the contacts, telephony and messaging modules are extracted into a
 * temporary folder, which is deleted afterwards, and contacts, SMS and calls are each read from
 * the first candidate database that holds their tables, live rows first and then deleted ones.
 */
using Carving;
using WeChatDecrypt.Recovery.Core.HuaweiBackup;

namespace WeChatDecrypt.Recovery.Core.PersonalData;

public static partial class HarmonyPimRecoveryService
{
    private const string PlatformName = "harmony";

    private static PersonalDataRecoveryReport RecoverOne(string root, string? password, CancellationToken cancellationToken)
    {
        var report = new ReportBuilder();
        if (HarmonyNextBackupExtractor.InspectManifest(root).IsEncrypted && string.IsNullOrWhiteSpace(password))
        {
            report.SetNeedsPassword(true);
            return report.BuildReport(PlatformName);
        }

        var temp = Directory.CreateTempSubdirectory("wxdump-harmony-pim.").FullName;
        try
        {
            HarmonyNextBackupExtractor.ExtractModules(root, password, temp,
                new([PimModuleName, SmsModuleName, MmsModuleName]), cancellationToken: cancellationToken);
            var files = Directory.EnumerateFiles(temp, "*.db", RecoveryUtilities.RecursiveOptions).Order(StringComparer.Ordinal).ToArray();
            // Each distinct file name keeps the module and area order that OrderModuleFiles gives.
            IEnumerable<string> Candidates(params string[] modules) => files
                .Select(Path.GetFileName).Distinct(StringComparer.OrdinalIgnoreCase)
                .SelectMany(name => OrderModuleFiles(files, name!, modules));
            // Soft-deleted messages sit in their own database beside the message store.
            var softDeleted = Candidates(MessageModuleNames)
                .Where(path => IsUnderModuleInstance(path, SoftDeleteRdbArea)
                    || Path.GetFileNameWithoutExtension(path).Equals(SoftDeleteRdbDatabaseName, StringComparison.OrdinalIgnoreCase))
                .ToArray();

            TryRecoverIfAny(Candidates(PimModuleName), nameof(PersonalDataRecoveryReport.Contacts),
                file => ScanContactsDatabase(file, report, cancellationToken), report, cancellationToken);
            TryRecoverIfAny(Candidates(MessageModuleNames).Except(softDeleted), Resources.Messages.zU(),
                file => CarveIfPresent(SmsRecordLoader, file, report.GetSms(), report, cancellationToken,
                    merger => TryRecoverSms(AccountScopedOrder(file, softDeleted), merger, report, cancellationToken)),
                report, cancellationToken);
            TryRecoverIfAny(Candidates(PimModuleNames), nameof(PersonalDataRecoveryReport.Calls),
                file => CarveIfPresent(CallRecordLoader, file, report.GetCalls(), report, cancellationToken), report, cancellationToken);
            return report.BuildReport(PlatformName);
        }
        finally { Directory.Delete(temp, true); }
    }

    /// <summary>
    /// False when the file lacks the loader's table, so the next candidate is tried; otherwise the
    /// live and deleted rows are merged into items and failed scans are added to the notes.
    /// </summary>
    private static bool CarveIfPresent<T0, T1>(
        RecordLoader<T0, T1> loader, string file, List<T0> items, ReportBuilder report,
        CancellationToken cancellationToken, Action<RecordMerger<T0, T1>>? beforeCarving = null)
    {
        if (!DatabaseCopyHelper.WithDatabaseCopy(file,
                (connection, _) => loader.LoadRows(connection, string.Empty, cancellationToken) is not null, cancellationToken))
            return false;
        loader.CarveRows(file, items, report.GetNotes(), false, cancellationToken, beforeCarving);
        return true;
    }
}
