namespace WeChatDecrypt.Recovery.Core.Speech;

/// <summary>One voice message to transcribe: its id and its playable audio file.</summary>
public sealed record VoiceTranscriptionItem(string VoiceId, string AudioPath);

/// <summary>A speech-to-text engine: the text of one audio file.</summary>
public interface ISpeechRecognizer
{
    Task<string> TranscribeAsync(string audioPath, CancellationToken cancellationToken = default);
}

/// <summary>Where transcripts are kept between runs.</summary>
public interface IVoiceTranscriptStore
{
    Task<IReadOnlySet<string>> GetTranscribedVoiceIdsAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(IReadOnlyList<VoiceTranscript> transcripts, CancellationToken cancellationToken = default);
}

public enum VoiceTranscriptState
{
    Transcribed,
    Skipped,
    Missing,
    Failed
}

public sealed record VoiceTranscript(string VoiceId, VoiceTranscriptState State, string? Text, string? Error = null);

public sealed class VoiceTranscriptionOptions
{
    public int MaxConcurrency { get; init; } = 1;

    /// <summary>A voice for which this answers true is skipped.</summary>
    public Func<string, bool>? AlreadyTranscribed { get; init; }
}

public sealed record VoiceTranscriptionProgress(int Completed, int Total);

public sealed record VoiceTranscriptionSummary(IReadOnlyList<VoiceTranscript> Transcripts)
{
    public int TranscribedCount => Transcripts.Count(static transcript => transcript.State == VoiceTranscriptState.Transcribed);
}

/// <summary>
/// Runs the recognizer over the voices, at most MaxConcurrency at a time. Each voice gets one
/// transcript, in the input order: skipped, missing (no audio file), failed, or transcribed.
/// </summary>
public static class VoiceTranscriptionService
{
    public static async Task<VoiceTranscriptionSummary> TranscribeAsync(
        IReadOnlyList<VoiceTranscriptionItem> items,
        ISpeechRecognizer recognizer,
        VoiceTranscriptionOptions? options = null,
        IProgress<VoiceTranscriptionProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(recognizer);
        options ??= new VoiceTranscriptionOptions();
        var transcripts = new VoiceTranscript[items.Count];
        int completed = 0;
        using var gate = new SemaphoreSlim(Math.Max(1, options.MaxConcurrency));
        var tasks = items.Select(async (item, index) =>
        {
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                transcripts[index] = await TranscribeOneAsync(item, recognizer, options, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                gate.Release();
                progress?.Report(new VoiceTranscriptionProgress(Interlocked.Increment(ref completed), items.Count));
            }
        }).ToList();
        await Task.WhenAll(tasks).ConfigureAwait(false);
        return new VoiceTranscriptionSummary(transcripts);
    }

    private static async Task<VoiceTranscript> TranscribeOneAsync(
        VoiceTranscriptionItem item,
        ISpeechRecognizer recognizer,
        VoiceTranscriptionOptions options,
        CancellationToken cancellationToken)
    {
        if (options.AlreadyTranscribed?.Invoke(item.VoiceId) == true)
            return new VoiceTranscript(item.VoiceId, VoiceTranscriptState.Skipped, null);
        if (string.IsNullOrWhiteSpace(item.AudioPath) || !File.Exists(item.AudioPath))
            return new VoiceTranscript(item.VoiceId, VoiceTranscriptState.Missing, null);
        try
        {
            var text = await recognizer.TranscribeAsync(item.AudioPath, cancellationToken).ConfigureAwait(false);
            return new VoiceTranscript(item.VoiceId, VoiceTranscriptState.Transcribed, text?.Trim());
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new VoiceTranscript(item.VoiceId, VoiceTranscriptState.Failed, null, ex.Message);
        }
    }
}
