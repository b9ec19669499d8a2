/*
 * Value record pairing an error code with a user message and a suggested action.
 */
namespace WeChatDecrypt.Recovery.Core.IosBackup;

public sealed record IosBackupErrorDiagnostic(string Code, string UserMessage, string SuggestedAction);
