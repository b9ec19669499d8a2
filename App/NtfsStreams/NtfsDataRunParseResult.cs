/*
 * Reports a data-run parse. Success carries the runs with IssueOffset -1; failure carries an issue
 * code, an offset and an empty run list, so DataRuns can still be enumerated.
 */
using System;
using System.Collections.Generic;
using WeChatDecrypt.Recovery.Core.DiskImages.Ntfs;

namespace App.NtfsStreams;

internal sealed record NtfsDataRunParseResult(
    bool IsSuccess,
    NtfsMetadataIssueCode IssueCode,
    int IssueOffset,
    IReadOnlyList<NtfsDataRun> DataRuns)
{
    internal static NtfsDataRunParseResult Success(IReadOnlyList<NtfsDataRun> runs)
    {
        return new NtfsDataRunParseResult(true, NtfsMetadataIssueCode.None, -1, runs);
    }

    internal static NtfsDataRunParseResult Failure(NtfsMetadataIssueCode issueCode, int issueOffset)
    {
        return new NtfsDataRunParseResult(false, issueCode, issueOffset, Array.Empty<NtfsDataRun>());
    }
}
