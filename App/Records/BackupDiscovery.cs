using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security;
using System.Text;
using Localization;
using WeChatDecrypt.Recovery.Core.HuaweiBackup;

namespace App.Records;

/// <summary>
/// A directory counts as a backup when HarmonyNextBackupExtractor recognises it, or when its
/// manifest prefix carries the expected markers.
/// </summary>
internal static class BackupDiscovery
{
    private const string ManifestFileName = "info.xml";

    private const long MaximumManifestLength = 4194304L;

    private const int MarkerScanLength = 262144;

    /// <summary>
    /// Roots are depth 0. With a limit of 2, directories one to three levels below each root are
    /// checked.
    /// </summary>
    private const int MaximumScanDepth = 2;

    private const string HiSuiteLabel = "鸿蒙 HiSuite 备份";

    private const string UsbStorageLabel = "OTG 外部存储";

    /// <summary>
    /// The order of entries matters: the first root that reaches a directory sets its source label.
    /// A failed documents lookup drops only those two entries; the fixed paths are still added.
    /// Removable drives are used only when ready.
    /// </summary>
    internal static IReadOnlyList<BackupCandidate> GetCandidateBackups()
    {
        List<(string, string)> candidates = [];
        try
        {
            string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (documents.Length > 0)
            {
                candidates.Add((Path.Combine(documents, UiStrings.@add(), UiStrings.adE()), UiStrings.@add()));
                candidates.Add((Path.Combine(documents, UiStrings.ade(), UiStrings.adE()), UiStrings.ade()));
            }
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
        }
        candidates.Add((UiStrings.adF(), UiStrings.@add()));
        candidates.Add((UiStrings.adf(), UiStrings.ade()));
        try
        {
            DriveInfo[] drives = DriveInfo.GetDrives();
            foreach (DriveInfo drive in drives)
            {
                if (drive.DriveType == DriveType.Removable && drive.IsReady)
                {
                    candidates.Add((drive.Name + UiStrings.adG(), UiStrings.adg()));
                    candidates.Add((drive.Name + UiStrings.adH(), UiStrings.adg()));
                }
            }
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
        }
        return CollectBackups(candidates);
    }

    internal static IReadOnlyList<BackupCandidate> CollectBackups(IEnumerable<(string Path, string Source)> candidateRoots)
    {
        List<BackupCandidate> results = [];
        // seenRoots keeps a backup reachable from overlapping roots from being listed twice.
        // scannedParents keeps a root from being walked twice. Both ignore case.
        HashSet<string> seenRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        HashSet<string> scannedParents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach ((string path, string source) in candidateRoots)
        {
            if (!string.IsNullOrWhiteSpace(path) && scannedParents.Add(NormalizePath(path)))
            {
                try
                {
                    if (!Directory.Exists(path))
                    {
                        continue;
                    }
                    // Enumeration is lazy, so an I/O error anywhere in the walk ends that root
                    // here, while the remaining roots are still scanned.
                    foreach (DirectoryInfo directory in EnumerateDirectories(new DirectoryInfo(path), 0))
                    {
                        string normalized = NormalizePath(directory.FullName);
                        if (!seenRoots.Contains(normalized))
                        {
                            bool isHarmonyBackup = HarmonyNextBackupExtractor.IsHarmonyNextBackupDirectory(normalized);
                            if (isHarmonyBackup || LooksLikeHiSuiteBackup(normalized))
                            {
                                seenRoots.Add(normalized);
                                // Falls back to the current time, which sorts an undated backup to
                                // the top.
                                DateTime lastWriteUtc = TryGetLastWriteUtc(directory) ?? DateTime.UtcNow;
                                // Harmony backups always get their own origin label, whatever root
                                // found them.
                                string origin = (isHarmonyBackup ? UiStrings.adh() : source);
                                string name = (isHarmonyBackup ? (TryGetManifestDisplayName(normalized) ?? directory.Name) : directory.Name);
                                results.Add(new BackupCandidate(normalized, BuildDisplayName(origin, name, lastWriteUtc), origin, lastWriteUtc));
                            }
                        }
                    }
                }
                catch (Exception ex) when (IsRecoverable(ex))
                {
                }
            }
        }
        // Newest first. OrderByDescending is stable, so equal timestamps keep their discovery
        // order.
        return results.OrderByDescending(candidate => candidate.GetLastWriteUtc()).ToList().AsReadOnly();
    }

    private static IEnumerable<DirectoryInfo> EnumerateDirectories(DirectoryInfo root, int depth)
    {
        foreach (DirectoryInfo child in root.GetDirectories())
        {
            yield return child;

            if (depth >= MaximumScanDepth)
            {
                continue;
            }

            foreach (DirectoryInfo nested in EnumerateDirectories(child, depth + 1))
            {
                yield return nested;
            }
        }
    }

    private static bool LooksLikeHiSuiteBackup(string directory)
    {
        string manifestPath = Path.Combine(directory, UiStrings.rZ());
        try
        {
            if (!File.Exists(manifestPath))
            {
                return false;
            }
            FileInfo manifest = new FileInfo(manifestPath);
            long length = manifest.Length;
            // Empty manifests and those over 4,194,304 bytes (the MaximumManifestLength value) are
            // rejected before the file is opened.
            if (length <= 0L || length > 4194304L)
            {
                return false;
            }
            // FileShare.ReadWrite lets the read succeed while another process has the file open
            // for writing.
            FileStream stream = new FileStream(manifestPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            try
            {
                // Only the first 262,144 bytes are decoded, so markers beyond that point are not
                // seen.
                int scanLength = (int)Math.Min(stream.Length, 262144L);
                byte[] prefix = new byte[scanLength];
                // With throwOnEndOfStream false, a file that shrank since the length check yields
                // fewer bytes instead of an exception.
                int readLength = stream.ReadAtLeast(prefix, scanLength, false);
                string text = Encoding.UTF8.GetString(prefix, 0, readLength);
                return text.Contains(UiStrings.adI(), StringComparison.Ordinal) && (text.Contains(UiStrings.adi(), StringComparison.Ordinal) || text.Contains(UiStrings.adJ(), StringComparison.Ordinal));
            }
            finally
            {
                stream?.Dispose();
            }
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
        }
        return false;
    }

    private static string BuildDisplayName(string origin, string name, DateTime lastWriteUtc)
    {
        DefaultInterpolatedStringHandler handler = new DefaultInterpolatedStringHandler(5, 3);
        handler.AppendLiteral(UiStrings.gx());
        handler.AppendFormatted(origin);
        handler.AppendLiteral(UiStrings.adj());
        handler.AppendFormatted(name);
        handler.AppendLiteral(UiStrings.FI());
        // The timestamp is stored in UTC but shown in local time.
        handler.AppendFormatted(lastWriteUtc.ToLocalTime(), UiStrings.hX());
        handler.AppendLiteral(UiStrings.ab());
        return handler.ToStringAndClear();
    }

    private static string? TryGetManifestDisplayName(string directory)
    {
        try
        {
            HarmonyNextBackupManifest manifest = HarmonyNextBackupExtractor.InspectManifest(directory);
            // ProductModel is preferred. DeviceModel may itself be null, and then the caller falls
            // back to the folder name.
            return string.IsNullOrWhiteSpace(manifest.ProductModel) ? manifest.DeviceModel : manifest.ProductModel;
        }
        catch (Exception ex) when (IsRecoverable(ex) || global::Records.HarmonyBackupReader.IsErrorCategory(ex))
        {
        }
        return null;
    }

    private static DateTime? TryGetLastWriteUtc(DirectoryInfo directory)
    {
        try
        {
            return directory.LastWriteTimeUtc;
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
        }
        return null;
    }

    private static string NormalizePath(string path)
    {
        try
        {
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim()));
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
        }
        // Fallback key when full-path resolution fails. Unlike the normal path, trailing
        // separators are kept.
        return path.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Only these exception types are swallowed. Anything else propagates to the caller.
    /// </summary>
    private static bool IsRecoverable(Exception exception)
    {
        return exception is IOException || exception is UnauthorizedAccessException || exception is SecurityException || exception is ArgumentException;
    }
}
