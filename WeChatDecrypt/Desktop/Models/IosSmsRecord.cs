/*
 * Plain data holders for messages read from an SMS database. IosSmsRecord is one message tagged
 * with its source database path, table and local row id. IosSmsConversation summarizes one chat
 * with its peers, message count and time span. Timestamps are unix seconds, which the display
 * cards turn into local time.
 */
using System;
using System.Collections.Generic;
using WeChatDecrypt.Core.Ios;

namespace WeChatDecrypt.Desktop.Models;

public sealed class IosSmsRecord
{
    public string SourceDatabasePath { get; set; } = string.Empty;
    public string SourceTable { get; set; } = string.Empty;
    public long SourceLocalId { get; set; }
    public string MessageGuid { get; set; } = string.Empty;
    public long ChatRowId { get; set; }
    public string ChatGuid { get; set; } = string.Empty;
    public string ChatIdentifier { get; set; } = string.Empty;
    public string ConversationDisplayName { get; set; } = string.Empty;
    public string HandleNumber { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    /// <summary>
    /// BodyStatus starts as the missing status until the code that fills the record sets it.
    /// </summary>
    public string BodyStatus { get; set; } = IosSmsBodyStatus.Missing;
    public long TimestampUtc { get; set; }
    public bool IsFromMe { get; set; }
    public string Service { get; set; } = string.Empty;
    public bool HasAttachment { get; set; }
}

public sealed class IosSmsConversation
{
    public long ChatRowId { get; set; }
    public string ChatGuid { get; set; } = string.Empty;
    public string ChatIdentifier { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string ServiceName { get; set; } = string.Empty;
    public bool IsGroup { get; set; }
    /// <summary>
    /// Defaults to an empty array, so PeerNumber can read Count without a null check. PeerNumber
    /// picks the display name, then the chat identifier, then the first peer; with an empty name
    /// and identifier plus two peers, it shows the first peer.
    /// </summary>
    public IReadOnlyList<string> PeerNumbers { get; set; } = Array.Empty<string>();
    /// <summary>对话列表展示用的最佳对端标识。</summary>
    public string PeerNumber => DisplayName.Length > 0 ? DisplayName : ChatIdentifier.Length > 0 ? ChatIdentifier : PeerNumbers.Count > 0 ? PeerNumbers[0] : string.Empty;
    public long MessageCount { get; set; }
    /// <summary>
    /// Both timestamps are unix seconds. A non-positive LatestTimestampUtc makes the conversation
    /// card show no time.
    /// </summary>
    public long EarliestTimestampUtc { get; set; }
    public long LatestTimestampUtc { get; set; }
}
