/*
 * Holds the choices of a chat export dialog. The constructor clamps the given counts and fixes a
 * default title and the evidence toggle. The view then binds the format flags, the media and
 * evidence switches and the title, and BuildResult packs the final choices into an
 * ExportChatDialogResult. The three Is*Selected flags all read and write the single
 * SelectedFormat, so at most one of them reads true.
 */
using System;
using WeChatDecrypt.Desktop.ViewModels;

namespace WeChatDecrypt.Desktop.ViewModels;

public sealed class ExportChatDialogViewModel : ViewModelBase
{
    private ExportChatFormat _selectedFormat;
    private bool _includeMedia = true;
    private bool _includeRecoveredEvidence;
    private string _caseTitle;
    private readonly string _defaultCaseTitle;

    public ExportChatDialogViewModel(
        string firstSessionName,
        int selectedSessionCount,
        long totalMessageCount,
        long recoveredEvidenceCount,
        string? defaultCaseTitle = null)
    {
        // A blank name gets a fixed placeholder label. Negative counts are clamped so they show as
        // zero.
        FirstSessionName = string.IsNullOrWhiteSpace(firstSessionName) ? "未命名会话" : firstSessionName.Trim();
        SelectedSessionCount = Math.Max(selectedSessionCount, 0);
        TotalMessageCount = Math.Max(totalMessageCount, 0);
        RecoveredEvidenceCount = Math.Max(recoveredEvidenceCount, 0);
        // Without a supplied title, the default is a fixed prefix plus the current local date as
        // yyyyMMdd, computed once at construction.
        _defaultCaseTitle = string.IsNullOrWhiteSpace(defaultCaseTitle)
            ? "微信聊天证据包_" + DateTime.Now.ToString("yyyyMMdd")
            : defaultCaseTitle.Trim();
        _caseTitle = DefaultCaseTitle;
        // Evidence inclusion starts on only when at least one recovered entry exists.
        _includeRecoveredEvidence = RecoveredEvidenceCount > 0;
    }

    public string FirstSessionName { get; }

    public int SelectedSessionCount { get; }

    public long TotalMessageCount { get; }

    public long RecoveredEvidenceCount { get; }

    public bool HasRecoveredEvidence => RecoveredEvidenceCount > 0;

    /// <summary>
    /// The count of other sessions is the selected count minus one, floored at zero: 3 selected
    /// gives 2, and 0 selected gives 0.
    /// </summary>
    public string SummaryText => $"当前将导出会话“{FirstSessionName}”及另外 {Math.Max(SelectedSessionCount - 1, 0)} 个会话，共 {TotalMessageCount:N0} 条消息。";

    public string EvidenceSummaryText => $"其中已保留的恢复证据 {RecoveredEvidenceCount} 条，会优先沉淀为本地 SQLite 库和 JSON 证据链。";

    public ExportChatFormat SelectedFormat
    {
        get => _selectedFormat;
        set
        {
            // Only a real change raises the flag notifications, so the bound flags re-read their
            // state once per change.
            if (!SetProperty(ref _selectedFormat, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsEvidencePackageSelected));
            OnPropertyChanged(nameof(IsHtmlSelected));
            OnPropertyChanged(nameof(IsCsvSelected));
        }
    }

    public bool IsEvidencePackageSelected
    {
        get => SelectedFormat == ExportChatFormat.EvidencePackage;
        set
        {
            // Writing false does nothing, so only a flag set to true changes the format; the other
            // flags update through the notifications in SelectedFormat.
            if (value)
            {
                SelectedFormat = ExportChatFormat.EvidencePackage;
            }
        }
    }

    public bool IsHtmlSelected
    {
        get => SelectedFormat == ExportChatFormat.Html;
        set
        {
            if (value)
            {
                SelectedFormat = ExportChatFormat.Html;
            }
        }
    }

    public bool IsCsvSelected
    {
        get => SelectedFormat == ExportChatFormat.Csv;
        set
        {
            if (value)
            {
                SelectedFormat = ExportChatFormat.Csv;
            }
        }
    }

    public bool IncludeMedia
    {
        get => _includeMedia;
        set => SetProperty(ref _includeMedia, value);
    }

    public bool IncludeRecoveredEvidence
    {
        get => _includeRecoveredEvidence;
        set => SetProperty(ref _includeRecoveredEvidence, value);
    }

    public bool CanIncludeRecoveredEvidence => HasRecoveredEvidence;

    public string RecoveredEvidenceHint => HasRecoveredEvidence
        ? "勾选后会把底层证据链中的已保留恢复条目额外并入导出记录与索引，并继续沉淀为本地证据 SQLite 库与 JSON 证据链。"
        : "当前底层证据链中还没有可并入导出的已保留恢复条目。";

    public string DefaultCaseTitle => _defaultCaseTitle;

    public string CaseTitle
    {
        get => _caseTitle;
        // Null becomes empty, so CaseTitle never holds null.
        set => SetProperty(ref _caseTitle, value ?? string.Empty);
    }

    /// <summary>
    /// A blank or whitespace-only title falls back to the default; any other title is trimmed.
    /// </summary>
    public string EffectiveCaseTitle => string.IsNullOrWhiteSpace(CaseTitle) ? DefaultCaseTitle : CaseTitle.Trim();

    public ExportChatDialogResult BuildResult()
    {
        // Evidence is ANDed with availability, so a true left over in IncludeRecoveredEvidence
        // never reaches the result when there are no recovered entries.
        return new ExportChatDialogResult(
            SelectedFormat,
            IncludeMedia,
            IncludeRecoveredEvidence && CanIncludeRecoveredEvidence,
            EffectiveCaseTitle);
    }
}
