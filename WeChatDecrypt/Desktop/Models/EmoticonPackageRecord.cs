/*
 * Immutable record holding one emoticon package's metadata, such as ids, names, statuses, times,
 * texts and URLs, plus where it was read from. The source role, path and table default to values
 * from SmsLiterals, so a creator only needs to set them when the row comes from somewhere else.
 */
using Localization;
namespace WeChatDecrypt.Desktop.Models {
	public sealed record EmoticonPackageRecord {
		public string PackageId {
			get;
			init;
		} = string.Empty;
		public string PackageHash {
			get;
			init;
		} = string.Empty;
		public string Name {
			get;
			init;
		} = string.Empty;
		public int PaymentStatus {
			get;
			init;
		}
		public int DownloadStatus {
			get;
			init;
		}
		/// <summary>
		/// Kept as the raw stored number, with no time conversion done here.
		/// </summary>
		public long InstallTime {
			get;
			init;
		}
		public long RemoveTime {
			get;
			init;
		}
		public int SortOrder {
			get;
			init;
		}
		public string Introduction {
			get;
			init;
		} = string.Empty;
		public string FullDescription {
			get;
			init;
		} = string.Empty;
		public string Copyright {
			get;
			init;
		} = string.Empty;
		public string Author {
			get;
			init;
		} = string.Empty;
		public string StoreIconUrl {
			get;
			init;
		} = string.Empty;
		public string PanelUrl {
			get;
			init;
		} = string.Empty;
		public string SourceDatabaseRole {
			get;
			init;
		} = SmsLiterals.EmoticonDatabaseRole();
		public string SourceDatabasePath {
			get;
			init;
		} = SmsLiterals.EmoticonDatabasePath();
		public string SourceTable {
			get;
			init;
		} = SmsLiterals.PackageTableName();
		/// <summary>
		/// Defaults to 0 when not set.
		/// </summary>
		public long SourceRowId {
			get;
			init;
		}
	}
}
