/*
 * Immutable record linking an emoticon's Md5 and Order to the database role, path, table and row
 * it came from.
 */
using Localization;
namespace WeChatDecrypt.Desktop.Models {
	public sealed record EmoticonOrderRecord {
		public string Md5 {
			get;
			init;
		} = string.Empty;
		public int Order {
			get;
			init;
		}
		public string SourceDatabaseRole {
			get;
			init;
		} = SmsLiterals.EmoticonDatabaseRole();
		public string SourceDatabasePath {
			get;
			init;
		} = SmsLiterals.EmoticonDatabasePath();
		/// <summary>
		/// Stays empty unless the creator sets it.
		/// </summary>
		public string SourceTable {
			get;
			init;
		} = string.Empty;
		public long SourceRowId {
			get;
			init;
		}
	}
}
