/*
 * Immutable record for one item inside an emoticon package, keyed by PackageId and Md5, with size
 * and offset pairs for the emoticon and its thumbnail plus caption text. Source role, path and
 * table default to values from SmsLiterals.
 */
using Localization;
namespace WeChatDecrypt.Desktop.Models {
	public sealed record EmoticonStoreItemRecord {
		public string PackageId {
			get;
			init;
		} = string.Empty;
		public string Md5 {
			get;
			init;
		} = string.Empty;
		public int Type {
			get;
			init;
		}
		public int SortOrder {
			get;
			init;
		}
		public long EmoticonSize {
			get;
			init;
		}
		/// <summary>
		/// Paired with EmoticonSize, and neither value is range-checked here.
		/// </summary>
		public long EmoticonOffset {
			get;
			init;
		}
		public long ThumbnailSize {
			get;
			init;
		}
		public long ThumbnailOffset {
			get;
			init;
		}
		public string Caption {
			get;
			init;
		} = string.Empty;
		public string CaptionLanguage {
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
		} = SmsLiterals.StoreItemTableName();
		public long SourceRowId {
			get;
			init;
		}
	}
}
