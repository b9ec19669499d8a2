/*
 * Pairs a found file with the offset and length of its carved bytes.
 */
using WeChatDecrypt.Recovery.Core.Recovery;

namespace Carving;

internal sealed record CarvedLocation(
    DiskPhotoCandidateItem Candidate,
    long Offset,
    long Length);
