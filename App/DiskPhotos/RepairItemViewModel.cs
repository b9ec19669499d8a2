/*
 * Holds one file's row in a repair list: its detected kind and size, fixed when the row is built,
 * and the outcome of the latest repair attempt. Apply copies a FileRepairReport into the fields,
 * and Reset clears them back to the pending state. Both then raise change notifications for every
 * property derived from those fields. Until a report arrives the status is null, which the display
 * texts turn into pending or not-available placeholders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WeChatDecrypt.Desktop.ViewModels;
using WeChatDecrypt.Recovery.Core.Repair;
using UiStrings = Localization.UiStrings;

namespace App.DiskPhotos
{
    /// <summary>
    /// Row model bound by the repair session's file-task area.
    /// </summary>
    internal sealed class RepairItemViewModel : ViewModelBase
    {
        private RepairFileKind kind;
        private long originalBytes;
        /// <summary>
        /// Null means no repair has run since construction or the last Reset; the display
        /// properties key on that.
        /// </summary>
        private RepairStatus? status;
        private int recoveredUnits;
        private int skippedCorruptUnits;
        private long repairedBytes;
        private string outputPath = string.Empty;
        private string summary = string.Empty;
        private IReadOnlyList<string> diagnostics = Array.Empty<string>();

        public RepairItemViewModel(string path)
        {
            FilePath = path;
            // Kind is detected before the size is read. If either step throws one of the listed
            // exceptions, the row is marked Unsupported with size 0, so a file whose kind was
            // detected but whose length cannot be read still ends up Unsupported. Other exceptions
            // propagate.
            try
            {
                kind = FileRepairOrchestrator.DetectKind(path);
                originalBytes = new FileInfo(path).Length;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                kind = RepairFileKind.Unsupported;
                originalBytes = 0;
            }
        }

        public string FilePath { get; }

        public string FileName => System.IO.Path.GetFileName(FilePath);

        public RepairFileKind Kind => kind;

        public string KindLabel => kind switch
        {
            RepairFileKind.Database => UiStrings.RepairKindDatabase,
            RepairFileKind.Image => UiStrings.RepairKindImage,
            RepairFileKind.Voice => UiStrings.RepairKindVoice,
            RepairFileKind.Archive => UiStrings.RepairKindArchive,
            RepairFileKind.Document => UiStrings.RepairKindDocument,
            RepairFileKind.PdfDocument => UiStrings.RepairKindPdf,
            RepairFileKind.Video => UiStrings.RepairKindVideo,
            RepairFileKind.Audio => UiStrings.RepairKindAudio,
            RepairFileKind.Backup => UiStrings.RepairKindBackup,
            _ => UiStrings.UnsupportedFormat,
        };

        /// <summary>
        /// Some kinds share one description: PDF with video, and audio with backup.
        /// </summary>
        public string KindDescription => kind switch
        {
            RepairFileKind.Database => UiStrings.RepairKindDatabaseDescription,
            RepairFileKind.Image => UiStrings.RepairKindImageDescription,
            RepairFileKind.Voice => UiStrings.RepairKindVoiceDescription,
            RepairFileKind.Archive => UiStrings.RepairKindArchiveDescription,
            RepairFileKind.Document => UiStrings.RepairKindDocumentDescription,
            RepairFileKind.PdfDocument or RepairFileKind.Video => UiStrings.RepairKindPdfOrVideoDescription,
            RepairFileKind.Audio or RepairFileKind.Backup => UiStrings.RepairKindAudioOrBackupDescription,
            _ => UiStrings.RepairKindUnsupportedDescription,
        };

        public string FileSizeText => MaintenanceViewModel.FormatBytes(originalBytes);

        /// <summary>
        /// Shows not-available until a report has set a status, even though repairedBytes is 0
        /// before that.
        /// </summary>
        public string RepairedBytesText => status is null
            ? UiStrings.NotAvailable
            : MaintenanceViewModel.FormatBytes(repairedBytes);

        /// <summary>
        /// Null reads as pending; Failed, Cancelled and any other value fall to one generic label.
        /// </summary>
        public string StatusLabel => status switch
        {
            RepairStatus.Succeeded => UiStrings.RepairStatusSucceeded,
            RepairStatus.InProgress => UiStrings.RepairStatusInProgress,
            RepairStatus.Partial => UiStrings.RepairStatusPartial,
            null => UiStrings.RepairStatusPending,
            _ => UiStrings.RepairStatusOther,
        };

        public bool HasNoStatus => status is null;

        public bool IsSucceeded => status == RepairStatus.Succeeded;

        public bool IsPartial => status == RepairStatus.Partial;

        public bool IsInProgress => status == RepairStatus.InProgress;

        public bool IsCancelled => status == RepairStatus.Cancelled;

        public int RecoveredUnits => recoveredUnits;

        /// <summary>
        /// Recovered units are formatted with the invariant culture, and the skipped part is
        /// appended only when the count is above zero. Example: 12 recovered and 3 skipped give the
        /// formatted 12, the skipped prefix, 3 and the suffix; with 0 skipped only the formatted 12
        /// remains.
        /// </summary>
        public string RecoveredSummary => status is null
            ? UiStrings.NotAvailable
            : recoveredUnits.ToString(UiStrings.RecoveredUnitsFormat, System.Globalization.CultureInfo.InvariantCulture) +
              (skippedCorruptUnits > 0
              ? UiStrings.RepairSkippedPrefix + skippedCorruptUnits.ToString() + UiStrings.RepairSkippedSuffix
              : string.Empty);

        public string OutputPath => outputPath;

        /// <summary>
        /// Empty means there is no output yet, which Apply also produces from a null report path.
        /// </summary>
        public string OutputPathOrDefault => outputPath.Length == 0
            ? UiStrings.OutputPathPlaceholder
            : outputPath;

        public string SummaryOrDefault => summary.Length == 0
            ? UiStrings.SummaryPlaceholder
            : summary;

        public IReadOnlyList<string> Diagnostics => diagnostics;

        public void Reset()
        {
            // Returns every report-derived field to its initial value; kind, path and original
            // size are kept because they depend only on the file.
            status = null;
            recoveredUnits = 0;
            skippedCorruptUnits = 0;
            outputPath = string.Empty;
            summary = string.Empty;
            diagnostics = Array.Empty<string>();
            repairedBytes = 0;
            RaiseComputedProperties();
        }

        public void Apply(FileRepairReport report)
        {
            status = report.Status;
            recoveredUnits = report.RecoveredUnits;
            skippedCorruptUnits = report.SkippedCorruptUnits;
            // A null output path is stored as empty so OutputPathOrDefault can test Length.
            outputPath = report.OutputPath ?? string.Empty;
            summary = report.Summary;
            diagnostics = report.Diagnostics;
            repairedBytes = report.RepairedBytes;
            RaiseComputedProperties();
        }

        /// <summary>
        /// Covers every property that reads a report-derived field; the file-derived ones never
        /// change after construction and are not raised.
        /// </summary>
        private void RaiseComputedProperties()
        {
            OnPropertyChanged(nameof(RepairedBytesText));
            OnPropertyChanged(nameof(StatusLabel));
            OnPropertyChanged(nameof(HasNoStatus));
            OnPropertyChanged(nameof(IsSucceeded));
            OnPropertyChanged(nameof(IsPartial));
            OnPropertyChanged(nameof(IsInProgress));
            OnPropertyChanged(nameof(IsCancelled));
            OnPropertyChanged(nameof(RecoveredUnits));
            OnPropertyChanged(nameof(RecoveredSummary));
            OnPropertyChanged(nameof(OutputPath));
            OnPropertyChanged(nameof(OutputPathOrDefault));
            OnPropertyChanged(nameof(SummaryOrDefault));
            OnPropertyChanged(nameof(Diagnostics));
        }
    }
}
