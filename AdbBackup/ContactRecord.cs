/*
 * Immutable record holding a contact's uid, names, numeric kind and status, and origin.
 */
namespace AdbBackup;

internal sealed record ContactRecord(string Uid, string Nickname, int Kind, int Status, string Remark, string Origin);
