/*
 * Carries the export dialog's choices: format, media, recovered evidence and case title.
 */
using System.Windows;
using WeChatDecrypt.Desktop.ViewModels;

namespace WeChatDecrypt.Desktop.ViewModels;
public sealed record ExportChatDialogResult(ExportChatFormat Format, bool IncludeMedia, bool IncludeRecoveredEvidence, string CaseTitle);
