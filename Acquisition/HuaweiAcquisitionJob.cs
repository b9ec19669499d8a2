/*
 * One no-root pull's staging area. The job creates a fresh staging directory beside the output
 * path; the probe callback copies the device's files into it; on success the runner moves staging
 * to the output path in one rename, and on every path it removes whatever staging is left. The
 * copied files are reported by size and SHA-256 from the committed output.
 */
namespace Acquisition;

using System.Security.Cryptography;
using WeChatDecrypt.Recovery.Core.Acquisition.Huawei;
using WeChatDecrypt.Recovery.Core.Stability;

internal sealed class HuaweiAcquisitionJob
{
    private readonly string outputDirectory;
    private bool committed;

    internal HuaweiAcquisitionJob(string outputDirectory, AcquisitionGuidanceStateMachine guidance, TaskWatchdog watchdog, TimeProvider timeProvider, List<string> notes)
    {
        this.outputDirectory = outputDirectory;
        Guidance = guidance;
        Watchdog = watchdog;
        TimeProvider = timeProvider;
        Notes = notes;
        StagingDirectory = outputDirectory + ".staging-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(StagingDirectory);
    }

    /// <summary>The directory the probe callback copies the device's files into.</summary>
    internal string StagingDirectory { get; }

    internal AcquisitionGuidanceStateMachine Guidance { get; }

    internal TaskWatchdog Watchdog { get; }

    internal TimeProvider TimeProvider { get; }

    /// <summary>The run's notes; the caller's tag comes first and the probe may append.</summary>
    internal List<string> Notes { get; }

    internal void CommitStagingDirectory()
    {
        Directory.Move(StagingDirectory, outputDirectory);
        committed = true;
    }

    /// <summary>Removes staging if it is still there; false when that fails.</summary>
    internal bool TryDeleteStagingDirectory()
    {
        try
        {
            if (Directory.Exists(StagingDirectory))
            {
                Directory.Delete(StagingDirectory, recursive: true);
            }

            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    internal List<NoRootAcquisitionFile> GetCopiedFiles()
    {
        var files = new List<NoRootAcquisitionFile>();
        if (!committed)
        {
            return files;
        }

        foreach (var path in Directory.EnumerateFiles(outputDirectory, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            using var stream = File.OpenRead(path);
            files.Add(new NoRootAcquisitionFile(stream.Length, Convert.ToHexStringLower(SHA256.HashData(stream))));
        }

        return files;
    }
}
