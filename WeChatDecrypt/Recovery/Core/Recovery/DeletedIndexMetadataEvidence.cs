/*
 * Carries metadata-only evidence for one possibly deleted message: the parsed identifiers, the raw
 * index values and a required origin record.
 */
using System;
using System.Collections.Generic;
using WeChatDecrypt.Recovery.Core.Models;

namespace WeChatDecrypt.Recovery.Core.Recovery;

/// <summary>
/// Candidate-only Layer 1 B-tree deleted-cell metadata. Never deserialize content into this type.
/// </summary>
public sealed record DeletedIndexMetadataEvidence
{
    public long LocalId { get; init; }

    public long? CreateTime { get; init; }

    public long? ServerId { get; init; }

    public IReadOnlyList<object> RawIndexValues { get; init; } = Array.Empty<object>();

    /// <summary>
    /// Fixed at true, so no instance of this record ever holds message content.
    /// </summary>
    public bool MetadataOnly => true;

    public required RecoveredRecord Provenance { get; init; }
}
