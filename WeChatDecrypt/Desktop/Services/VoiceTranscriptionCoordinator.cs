/*
 * Transcribes a batch of voice items, saves the results and turns successful transcripts into
 * search documents. RunAsync reads the voice ids the store already holds and merges them into the
 * skip rule. It then runs VoiceTranscriptionService and saves every transcript the summary
 * returns. Only after that, and only when a context lookup is given, does it build one document
 * per transcribed voice that has both a context and non-empty text.
 */
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Recovery.Core.Speech;

namespace WeChatDecrypt.Desktop.Services;

public static class VoiceTranscriptionCoordinator
{
    public static async Task<VoiceTranscriptionRunResult> RunAsync(
        IReadOnlyList<VoiceTranscriptionItem> items,
        ISpeechRecognizer recognizer,
        IVoiceTranscriptStore store,
        Func<string, VoiceSearchContext?>? searchContext = null,
        VoiceTranscriptionOptions? options = null,
        IProgress<VoiceTranscriptionProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(recognizer);
        ArgumentNullException.ThrowIfNull(store);

        // The set is read once, before any work starts, so transcripts saved during this run are
        // not in it.
        var transcribedIds = await store.GetTranscribedVoiceIdsAsync(cancellationToken)
            .ConfigureAwait(false);
        // A voice is skipped if the store already has it or if the caller's predicate returns
        // true; a missing predicate counts as false. MaxConcurrency falls back to the default of a
        // fresh options object.
        var effectiveOptions = new VoiceTranscriptionOptions
        {
            MaxConcurrency = options?.MaxConcurrency ?? new VoiceTranscriptionOptions().MaxConcurrency,
            AlreadyTranscribed = voiceId => transcribedIds.Contains(voiceId) || options?.AlreadyTranscribed?.Invoke(voiceId) == true
        };
        var summary = await VoiceTranscriptionService.TranscribeAsync(
            items,
            recognizer,
            effectiveOptions,
            progress,
            cancellationToken).ConfigureAwait(false);

        // The summary's whole transcript list is saved, whatever each transcript's state, before
        // any search document is built.
        await store.SaveAsync(summary.Transcripts, cancellationToken).ConfigureAwait(false);

        var documents = new List<UnifiedSearchDocument>();
        if (searchContext is not null)
        {
            foreach (var transcript in summary.Transcripts)
            {
                // Build would reject these too, but skipping them here also avoids calling the
                // context lookup for them.
                if (transcript.State != VoiceTranscriptState.Transcribed)
                {
                    continue;
                }

                var context = searchContext(transcript.VoiceId);
                // A voice with no context is still saved but gets no search document.
                if (context is null)
                {
                    continue;
                }

                var document = VoiceTranscriptSearchDocumentBuilder.Build(
                    transcript,
                    context.ConversationUsername,
                    context.SortTime,
                    context.SourceDatabasePath,
                    context.SourceRowId);
                // Build returns null when the transcript text is null or empty.
                if (document is not null)
                {
                    documents.Add(document);
                }
            }
        }

        return new VoiceTranscriptionRunResult(summary, documents);
    }
}

/// <summary>
/// Location data that the lookup supplies for one voice id and that is copied into its search
/// document. The path defaults to null and the row id to 0.
/// </summary>
public sealed class VoiceSearchContext
{
    public VoiceSearchContext(
        string conversationUsername,
        long sortTime,
        string? sourceDatabasePath = null,
        long sourceRowId = 0L)
    {
        ConversationUsername = conversationUsername;
        SortTime = sortTime;
        SourceDatabasePath = sourceDatabasePath;
        SourceRowId = sourceRowId;
    }

    public string ConversationUsername { get; }

    public long SortTime { get; }

    public string? SourceDatabasePath { get; }

    public long SourceRowId { get; }
}

public sealed class VoiceTranscriptionRunResult
{
    public VoiceTranscriptionRunResult(
        VoiceTranscriptionSummary summary,
        IReadOnlyList<UnifiedSearchDocument> searchDocuments)
    {
        Summary = summary;
        SearchDocuments = searchDocuments;
    }

    public VoiceTranscriptionSummary Summary { get; }

    public IReadOnlyList<UnifiedSearchDocument> SearchDocuments { get; }
}

public static class VoiceTranscriptSearchDocumentBuilder
{
    public const string SourceRole = "voice-transcript";
    /// <summary>
    /// Voice id "abc" gives the key "voice-transcript:abc", so rebuilding the same voice yields the
    /// same key.
    /// </summary>
    public const string CanonicalKeyPrefix = "voice-transcript:";

    public static UnifiedSearchDocument? Build(
        VoiceTranscript transcript,
        string? conversationUsername,
        long sortTime,
        string? sourceDatabasePath = null,
        long sourceRowId = 0L)
    {
        ArgumentNullException.ThrowIfNull(transcript);
        if (transcript.State != VoiceTranscriptState.Transcribed ||
            string.IsNullOrEmpty(transcript.Text))
        {
            return null;
        }

        return new UnifiedSearchDocument
        {
            Domain = UnifiedSearchDomain.Message,
            CanonicalKey = $"{CanonicalKeyPrefix}{transcript.VoiceId}",
            SourceDatabaseRole = SourceRole,
            SourceDatabasePath = sourceDatabasePath ?? string.Empty,
            SourceTable = "transcript",
            SourceRowId = sourceRowId,
            Title = conversationUsername ?? string.Empty,
            Body = transcript.Text,
            Keywords = string.Empty,
            SortTime = sortTime,
            ConversationUsername = conversationUsername,
            IsResolved = true
        };
    }
}
