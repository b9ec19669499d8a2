/*
 * Holds one chat message for display. Plain settable properties carry the values read from a
 * source database, such as ids, type, content, timestamp and media paths. A few presentation
 * properties raise PropertyChanged, so a bound view updates when they are set after loading. The
 * logical-label members mark read-only derived entries, and media entries among them show a
 * bracketed type description from IosBackupPresentation.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using WeChatDecrypt.Desktop.Services;

namespace WeChatDecrypt.Desktop.Models
{
    public partial class MessageInfo : INotifyPropertyChanged
    {
        /// <summary>
        /// These three type codes count as non-media: on a read-only logical entry, any other
        /// MessageType makes IsLogicalMedia true.
        /// </summary>
        private const int TextMessageType = 1;
        private const int SystemMessageType = 10000;
        private const int SystemNoticeMessageType = 10002;

        /// <summary>
        /// Backing fields for the notifying properties below; each setter compares against its
        /// field before raising PropertyChanged.
        /// </summary>
        private bool _showTimeGroup;
        private bool _showSenderName;
        private string? _senderAvatarPath;
        private string? _senderDisplayName;

        /// <summary>
        /// 逻辑标签会直接参与交互与无障碍，因此必须与来源消息同时建立并用类型隔离。
        /// </summary>
        public string? LogicalSourceLabel { get; set; }

        /// <summary>
        /// 媒体标签不一定拥有文本，只能通过来源消息的稳定关系键保留自己的来源主键。
        /// </summary>
        public string? LogicalPrimarySourceId { get; set; }

        /// <summary>
        /// False for both null and empty, so an empty label counts as no label.
        /// </summary>
        public bool HasLogicalSourceLabel =>
            !string.IsNullOrEmpty(LogicalSourceLabel);

        public bool IsLogicalReadOnly { get; set; }

        /// <summary>
        /// Both parts must hold: for example, read-only with type 3 gives true, read-only with type
        /// 1 gives false, and any entry that is not read-only gives false whatever its type.
        /// </summary>
        public bool IsLogicalMedia =>
            IsLogicalReadOnly &&
            MessageType is not (TextMessageType or SystemMessageType or SystemNoticeMessageType);

        /// <summary>
        /// Rebuilt on every read and never announced through PropertyChanged, so it follows
        /// MessageType only when a view reads it again.
        /// </summary>
        public string LogicalMediaLabel =>
            "[" + IosBackupPresentation.DescribeMessageType(MessageType) + "]";

        #region 属性通知
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling member's name when the argument is omitted; the
        /// setters here pass nameof explicitly, so the raised name doesn't depend on where the call
        /// sits.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        public long Id { get; set; }
        public long ServerId { get; set; }
        public string? SourceDatabaseRole { get; set; }
        public string? SourceDatabasePath { get; set; }
        public string? SourceTable { get; set; }
        public long SourceLocalId { get; set; }
        public string Username { get; set; } = string.Empty;
        public string Content { get; set; } = string.Empty;
        public byte[]? ContentBytes { get; set; }
        public int MessageType { get; set; }
        public bool IsSender { get; set; }
        public bool IsDirectionUnknown { get; set; }
        public string SenderName { get; set; } = string.Empty;
        public long CreateTime { get; set; }
        /// <summary>
        /// CreateTime is treated as Unix seconds and converted to the machine's local time on every
        /// read, so the shown hour depends on the time zone; for example, 0 becomes 1970-01-01
        /// 00:00 UTC expressed in local time. Values outside the range DateTimeOffset supports make
        /// FromUnixTimeSeconds throw ArgumentOutOfRangeException.
        /// </summary>
        public DateTime CreateDateTime => DateTimeOffset.FromUnixTimeSeconds(CreateTime).LocalDateTime;
        public int Status { get; set; }
        public int CompressionType { get; set; }
        public string? ParseStatus { get; set; }

        private string? _recoveredRecalledText;

        public string? RecoveredRecalledText
        {
            get => _recoveredRecalledText;
            set
            {
                // String inequality compares values ordinally, so assigning an identical text
                // raises no event and causes no needless refresh.
                if (_recoveredRecalledText != value)
                {
                    _recoveredRecalledText = value;
                    OnPropertyChanged(nameof(RecoveredRecalledText));
                }
            }
        }

        public string? ResourceId { get; set; }
        public string? ThumbnailPath { get; set; }
        public string? FilePath { get; set; }
        public string? EmoticonStatusNote { get; set; }

        /// <summary>
        /// 加载消息时计算的分组属性：是否显示时间
        /// </summary>
        public bool ShowTimeGroup
        {
            get => _showTimeGroup;
            set
            {
                // Raising only on a real change keeps repeated grouping passes from flooding the
                // view with events.
                if (_showTimeGroup != value)
                {
                    _showTimeGroup = value;
                    OnPropertyChanged(nameof(ShowTimeGroup));
                }
            }
        }

        /// <summary>
        /// 加载消息时计算的分组属性：是否显示发送者名称
        /// </summary>
        public bool ShowSenderName
        {
            get => _showSenderName;
            set
            {
                if (_showSenderName != value)
                {
                    _showSenderName = value;
                    OnPropertyChanged(nameof(ShowSenderName));
                }
            }
        }

        /// <summary>
        /// 加载消息时计算的发送者头像完整路径
        /// </summary>
        public string? SenderAvatarPath
        {
            get => _senderAvatarPath;
            set
            {
                if (_senderAvatarPath != value)
                {
                    _senderAvatarPath = value;
                    OnPropertyChanged(nameof(SenderAvatarPath));
                }
            }
        }

        /// <summary>
        /// 加载消息时计算的发送者显示名称（备注名或昵称）
        /// </summary>
        public string? SenderDisplayName
        {
            // The getter falls back to SenderName when the stored name is null or empty, so
            // assigning "" brings back SenderName. The setter compares against the stored field
            // rather than the getter's result, so assigning a value equal to SenderName while the
            // field is empty still stores it and notifies.
            get => string.IsNullOrEmpty(_senderDisplayName) ? SenderName : _senderDisplayName;
            set
            {
                if (_senderDisplayName != value)
                {
                    _senderDisplayName = value;
                    OnPropertyChanged(nameof(SenderDisplayName));
                }
            }
        }
    }
}
