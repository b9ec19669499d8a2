using System.Security.Cryptography;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Recovery.Core;
using WeChatDecrypt.Recovery.Core.Models;

namespace WeChatDecrypt.Desktop.Services;

public partial class DirectImportService : IDisposable
{
    internal readonly record struct DecodedText(
        bool IsSuccess,
        string Content,
        string? Note,
        string? Error)
    {
        public static DecodedText Success(string content) => new(true, content, null, null);

        public static DecodedText SuccessWithNote(string content, string note) => new(true, content, note, null);

        /// <summary>
        /// Content is empty rather than null on failure, so callers must check IsSuccess instead of
        /// testing Content.
        /// </summary>
        public static DecodedText Failure(string error) => new(false, string.Empty, null, error);
    }

    internal readonly record struct ChatGroupKey(
        string DatabasePath,
        string TableName,
        long LocalId)
    {
        /// <summary>
        /// Null source path or table becomes an empty string, so messages missing either one share
        /// a key with messages whose value is empty.
        /// </summary>
        public ChatGroupKey(MessageInfo message)
            : this(
                message.SourceDatabasePath ?? string.Empty,
                message.SourceTable ?? string.Empty,
                message.SourceLocalId)
        {
        }
    }

    internal sealed record ConversationSource(
        DatabaseKeyInfo KeyInfo,
        DatabaseCapabilityDefinition Capability,
        string SourcePath,
        string SourceName);

    private sealed record DatabaseCapabilityCandidate(
        DatabaseKeyInfo KeyInfo,
        DatabaseCapabilityDefinition Capability,
        string SourcePath,
        string SourceName);

    private readonly record struct ChatKey(
        string DatabasePath,
        long LocalId);

    private readonly partial struct TableRef
    {
        private readonly long createTime;
        private readonly string content;
        private readonly int messageType;
        private readonly bool isComplete;
        private readonly string errorMessage;

        public TableRef(long createTime, string content, int messageType, bool isSender, string senderName)
        {
            this.createTime = createTime;
            this.content = content;
            this.messageType = messageType;
            isComplete = isSender;
            errorMessage = senderName;
        }

        public long GetCreateTime() => createTime;
        public string GetContent() => content;
        public int GetMessageType() => messageType;
        public bool GetIsSender() => isComplete;
        public string GetSenderName() => errorMessage;

        /// <summary>
        /// Null content and sender name become empty strings, so two messages that differ only in
        /// null versus empty compare equal.
        /// </summary>
        public TableRef(MessageInfo source)
            : this(
                source.CreateTime,
                source.Content ?? string.Empty,
                source.MessageType,
                source.IsSender,
                source.SenderName ?? string.Empty)
        {
        }
    }

    public sealed partial class SenderContextResolution
    {
        private readonly long NoSenderId = -1;
        private readonly Dictionary<long, string> senderNames = new();
        private readonly string contextTag = Localization.UiStrings.lT();
    }

    private sealed class ImportBatch
    {
        /// <summary>
        /// Chat names are matched with ordinal, case-insensitive comparison, so names that differ
        /// only in letter case merge into one entry.
        /// </summary>
        public Dictionary<string, DirectImportService.ChatImportInfo> ChatsByName { get; } = new(StringComparer.OrdinalIgnoreCase);

        public List<MessageInfo> Messages { get; } = [];

        public MessageImportReconciliation Reconciliation { get; } = new();
    }

    private sealed class ImportAbortException : Exception
    {
        public ImportAbortException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    private sealed class DatabaseImportException : Exception
    {
        private readonly MessageImportReconciliation reconciliation;

        /// <summary>
        /// Carries the reconciliation so counts gathered before the failure can still be reported.
        /// </summary>
        public DatabaseImportException(MessageImportReconciliation reconciliation, string message) : base(message)
        {
            this.reconciliation = reconciliation;
        }

        public MessageImportReconciliation Reconciliation => reconciliation;
    }

    private sealed class ImportException : Exception
    {
        private readonly string errorMessage;

        public ImportException(string reason) : base(reason)
        {
            this.errorMessage = reason;
        }

        public string ErrorMessage => errorMessage;
    }

}
