/*
 * Carries the result of a notes extraction, together with the per-recording item type that the
 * voice-memo report lists. IosNotesReport adds three counters to the path, success flag, failure
 * reason, notes list and diagnostics. IosVoiceMemoItem describes one recording by id, label, path,
 * duration, recording and eviction times in Unix seconds, a deletion flag and the source it was
 * recovered from. Both types are immutable after construction: the report takes a snapshot of its
 * lists in the constructor, and the item holds only scalars and strings. For each type, equality,
 * hashing, printing, the copy constructor and Deconstruct cover the same fields in the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace WeChatDecrypt.Recovery.Core.PersonalData;

/// <summary>
/// Sealed, so EqualityContract is fixed to this type, and an IosVoiceMemosReport with matching
/// values still never equals it.
/// </summary>
public sealed class IosNotesReport : IEquatable<IosNotesReport>
{
    private readonly string databasePath;

    private readonly bool succeeded;

    private readonly string failureReason;

    /// <summary>
    /// The three counters are stored as given. Nothing checks how they relate to each other or to
    /// Notes, so negative values or a MarkedForDeletionCount above TotalCount pass through
    /// unchanged.
    /// </summary>
    private readonly int totalCount;

    private readonly int markedForDeletionCount;

    private readonly int bodyDecodedCount;

    /// <summary>
    /// Refers only to the read-only wrapper that the constructor builds over its own array copy.
    /// </summary>
    private readonly IReadOnlyList<IosNoteItem> notes;

    private readonly IReadOnlyList<string> diagnostics;

    /// <summary>
    /// Notes and Diagnostics are copied into new arrays and wrapped read-only, so the report keeps
    /// exactly the items present at construction. Passing null for either list makes construction
    /// throw.
    /// </summary>
    public IosNotesReport(string DatabasePath, bool Succeeded, string FailureReason, int TotalCount, int MarkedForDeletionCount, int BodyDecodedCount, IReadOnlyList<IosNoteItem> Notes, IReadOnlyList<string> Diagnostics)
    {
        databasePath = DatabasePath;
        succeeded = Succeeded;
        failureReason = FailureReason;
        totalCount = TotalCount;
        markedForDeletionCount = MarkedForDeletionCount;
        bodyDecodedCount = BodyDecodedCount;
        notes = Array.AsReadOnly(Notes.ToArray());
        diagnostics = Array.AsReadOnly(Diagnostics.ToArray());
    }

    private Type EqualityContract
    {
        get
        {
            return typeof(IosNotesReport);
        }
    }

    public string DatabasePath
    {
        get
        {
            return databasePath;
        }
        init
        {
            databasePath = value;
        }
    }

    public bool Succeeded
    {
        get
        {
            return succeeded;
        }
        init
        {
            succeeded = value;
        }
    }

    public string FailureReason
    {
        get
        {
            return failureReason;
        }
        init
        {
            failureReason = value;
        }
    }

    /// <summary>
    /// The init accessor lets a with-expression or object initializer replace this count on a copy.
    /// Notes and Diagnostics have no such accessor and keep the constructor's snapshot.
    /// </summary>
    public int TotalCount
    {
        get
        {
            return totalCount;
        }
        init
        {
            totalCount = value;
        }
    }

    public int MarkedForDeletionCount
    {
        get
        {
            return markedForDeletionCount;
        }
        init
        {
            markedForDeletionCount = value;
        }
    }

    public int BodyDecodedCount
    {
        get
        {
            return bodyDecodedCount;
        }
        init
        {
            bodyDecodedCount = value;
        }
    }

    public IReadOnlyList<IosNoteItem> Notes => notes;

    public IReadOnlyList<string> Diagnostics => diagnostics;

    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        // Writes the type-name text and then the opening text from Resources.Messages. After the
        // members it always adds a space and '}', because PrintMembers returns true.
        stringBuilder.Append(Resources.Messages.aAp());
        stringBuilder.Append(Resources.Messages.ah());
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        // Each label text from Resources.Messages comes before its value, in field order. The
        // counts are formatted by int.ToString under the current culture.
        builder.Append(Resources.Messages.aAi());
        builder.Append(DatabasePath);
        builder.Append(Resources.Messages.aAJ());
        builder.Append(Succeeded.ToString());
        builder.Append(Resources.Messages.hW());
        builder.Append(FailureReason);
        builder.Append(Resources.Messages.aAj());
        builder.Append(TotalCount.ToString());
        builder.Append(Resources.Messages.aAQ());
        builder.Append(MarkedForDeletionCount.ToString());
        builder.Append(Resources.Messages.aAq());
        builder.Append(BodyDecodedCount.ToString());
        builder.Append(Resources.Messages.ug());
        // Notes is appended as an object, so the output shows the collection's own ToString rather
        // than each IosNoteItem.
        builder.Append(Notes);
        builder.Append(Resources.Messages.ig());
        builder.Append(Diagnostics);
        return true;
    }

    public static bool operator !=(IosNotesReport? left, IosNotesReport? right)
    {
        return !(left == right);
    }

    public static bool operator ==(IosNotesReport? left, IosNotesReport? right)
    {
        // Returns true at once for the same reference or for two nulls. A null left with a
        // non-null right gives false through the null-conditional call.
        if ((object?)left != right)
        {
            return left?.Equals(right) == true;
        }
        return true;
    }

    public override int GetHashCode()
    {
        // With eight fields, the running value is multiplied by the constant eight times.
        // Arithmetic is unchecked by default, so overflow wraps instead of throwing. Reports that
        // are equal get equal hashes because the same fields and comparers are used as in Equals.
        return (((((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(databasePath)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(succeeded)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(failureReason)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(totalCount)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(markedForDeletionCount)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(bodyDecodedCount)) * -1521134295 + EqualityComparer<IReadOnlyList<IosNoteItem>>.Default.GetHashCode(notes)) * -1521134295 + EqualityComparer<IReadOnlyList<string>>.Default.GetHashCode(diagnostics);
    }

    public override bool Equals(object? obj)
    {
        // The as cast yields null for any other type, including IosVoiceMemosReport, and
        // Equals(null) then returns false.
        return Equals(obj as IosNotesReport);
    }

    public bool Equals(IosNotesReport? other)
    {
        if ((object)this != other)
        {
            // The && chain stops at the first field that differs. The lists are compared by
            // reference, so reports from separate constructor calls with the same contents differ,
            // while a Clone matches its source.
            if ((object?)other != null && EqualityContract == other.EqualityContract && EqualityComparer<string>.Default.Equals(databasePath, other.databasePath) && EqualityComparer<bool>.Default.Equals(succeeded, other.succeeded) && EqualityComparer<string>.Default.Equals(failureReason, other.failureReason) && EqualityComparer<int>.Default.Equals(totalCount, other.totalCount) && EqualityComparer<int>.Default.Equals(markedForDeletionCount, other.markedForDeletionCount) && EqualityComparer<int>.Default.Equals(bodyDecodedCount, other.bodyDecodedCount) && EqualityComparer<IReadOnlyList<IosNoteItem>>.Default.Equals(notes, other.notes))
            {
                return EqualityComparer<IReadOnlyList<string>>.Default.Equals(diagnostics, other.diagnostics);
            }
            return false;
        }
        return true;
    }

    public IosNotesReport Clone()
    {
        return new IosNotesReport(this);
    }

    /// <summary>
    /// Shares the source's list wrappers instead of copying them again; because they are read-only,
    /// neither report can change the other's lists.
    /// </summary>
    private IosNotesReport(IosNotesReport original)
    {
        databasePath = original.databasePath;
        succeeded = original.succeeded;
        failureReason = original.failureReason;
        totalCount = original.totalCount;
        markedForDeletionCount = original.markedForDeletionCount;
        bodyDecodedCount = original.bodyDecodedCount;
        notes = original.notes;
        diagnostics = original.diagnostics;
    }

    /// <summary>
    /// The order matches the constructor, so deconstructing into eight variables gives path,
    /// success, reason, the three counts, notes and diagnostics in that sequence.
    /// </summary>
    public void Deconstruct(out string DatabasePath, out bool Succeeded, out string FailureReason, out int TotalCount, out int MarkedForDeletionCount, out int BodyDecodedCount, out IReadOnlyList<IosNoteItem> Notes, out IReadOnlyList<string> Diagnostics)
    {
        DatabasePath = this.DatabasePath;
        Succeeded = this.Succeeded;
        FailureReason = this.FailureReason;
        TotalCount = this.TotalCount;
        MarkedForDeletionCount = this.MarkedForDeletionCount;
        BodyDecodedCount = this.BodyDecodedCount;
        Notes = this.Notes;
        Diagnostics = this.Diagnostics;
    }
}
/// <summary>
/// One recovered recording. Unlike the reports it holds no collections, so its equality compares
/// every field by value.
/// </summary>
public sealed class IosVoiceMemoItem : IEquatable<IosVoiceMemoItem>
{
    private readonly long recordingId;

    private readonly string label;

    private readonly string path;

    /// <summary>
    /// Stored as a double, so fractional lengths such as 2.5 are kept.
    /// </summary>
    private readonly double durationSeconds;

    /// <summary>
    /// A timestamp in Unix seconds, stored as given with no range check.
    /// </summary>
    private readonly long recordedUnixSeconds;

    /// <summary>
    /// Null when there is no eviction time. Two items are equal on this field only when both are
    /// null or both hold the same value.
    /// </summary>
    private readonly long? evictedUnixSeconds;

    private readonly bool isDeleted;

    private readonly string recoverySource;

    /// <summary>
    /// Every argument is stored as given. Strings are immutable, so no copy is needed for the item
    /// to stay unchanged.
    /// </summary>
    public IosVoiceMemoItem(long RecordingId, string Label, string Path, double DurationSeconds, long RecordedUnixSeconds, long? EvictedUnixSeconds, bool IsDeleted, string RecoverySource)
    {
        recordingId = RecordingId;
        label = Label;
        path = Path;
        durationSeconds = DurationSeconds;
        recordedUnixSeconds = RecordedUnixSeconds;
        evictedUnixSeconds = EvictedUnixSeconds;
        isDeleted = IsDeleted;
        recoverySource = RecoverySource;
    }

    private Type EqualityContract
    {
        get
        {
            return typeof(IosVoiceMemoItem);
        }
    }

    public long RecordingId
    {
        get
        {
            return recordingId;
        }
        init
        {
            recordingId = value;
        }
    }

    public string Label
    {
        get
        {
            return label;
        }
        init
        {
            label = value;
        }
    }

    public string Path
    {
        get
        {
            return path;
        }
        init
        {
            path = value;
        }
    }

    public double DurationSeconds
    {
        get
        {
            return durationSeconds;
        }
        init
        {
            durationSeconds = value;
        }
    }

    public long RecordedUnixSeconds
    {
        get
        {
            return recordedUnixSeconds;
        }
        init
        {
            recordedUnixSeconds = value;
        }
    }

    public long? EvictedUnixSeconds
    {
        get
        {
            return evictedUnixSeconds;
        }
        init
        {
            evictedUnixSeconds = value;
        }
    }

    public bool IsDeleted
    {
        get
        {
            return isDeleted;
        }
        init
        {
            isDeleted = value;
        }
    }

    public string RecoverySource
    {
        get
        {
            return recoverySource;
        }
        init
        {
            recoverySource = value;
        }
    }

    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append(Resources.Messages.aAR());
        stringBuilder.Append(Resources.Messages.ah());
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append(Resources.Messages.aAr());
        builder.Append(RecordingId.ToString());
        builder.Append(Resources.Messages.aAS());
        builder.Append(Label);
        builder.Append(Resources.Messages.aAs());
        builder.Append(Path);
        builder.Append(Resources.Messages.wP());
        // double.ToString uses the current culture, so a duration of 2.5 can print as "2,5" under
        // a culture that uses a comma decimal separator.
        builder.Append(DurationSeconds.ToString());
        builder.Append(Resources.Messages.aAT());
        builder.Append(RecordedUnixSeconds.ToString());
        builder.Append(Resources.Messages.aAt());
        // A null EvictedUnixSeconds prints as an empty string, because Nullable<T>.ToString
        // returns an empty string when there is no value.
        builder.Append(EvictedUnixSeconds.ToString());
        builder.Append(Resources.Messages.Oe());
        builder.Append(IsDeleted.ToString());
        builder.Append(Resources.Messages.aAh());
        builder.Append(RecoverySource);
        return true;
    }

    public static bool operator !=(IosVoiceMemoItem? left, IosVoiceMemoItem? right)
    {
        return !(left == right);
    }

    public static bool operator ==(IosVoiceMemoItem? left, IosVoiceMemoItem? right)
    {
        if ((object?)left != right)
        {
            return left?.Equals(right) == true;
        }
        return true;
    }

    public override int GetHashCode()
    {
        // The nullable eviction time hashes to 0 when null. Fields are folded in declaration order
        // with the same multiplier as the reports.
        return (((((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(recordingId)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(label)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(path)) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(durationSeconds)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(recordedUnixSeconds)) * -1521134295 + EqualityComparer<long?>.Default.GetHashCode(evictedUnixSeconds)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(isDeleted)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(recoverySource);
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as IosVoiceMemoItem);
    }

    public bool Equals(IosVoiceMemoItem? other)
    {
        if ((object)this != other)
        {
            // double.Equals treats NaN as equal to NaN, so two items whose durations are both NaN
            // still compare equal here, unlike with the == operator on doubles.
            if ((object?)other != null && EqualityContract == other.EqualityContract && EqualityComparer<long>.Default.Equals(recordingId, other.recordingId) && EqualityComparer<string>.Default.Equals(label, other.label) && EqualityComparer<string>.Default.Equals(path, other.path) && EqualityComparer<double>.Default.Equals(durationSeconds, other.durationSeconds) && EqualityComparer<long>.Default.Equals(recordedUnixSeconds, other.recordedUnixSeconds) && EqualityComparer<long?>.Default.Equals(evictedUnixSeconds, other.evictedUnixSeconds) && EqualityComparer<bool>.Default.Equals(isDeleted, other.isDeleted))
            {
                return EqualityComparer<string>.Default.Equals(recoverySource, other.recoverySource);
            }
            return false;
        }
        return true;
    }

    public IosVoiceMemoItem Clone()
    {
        return new IosVoiceMemoItem(this);
    }

    /// <summary>
    /// Every field is a value or an immutable string, so this field-by-field copy gives an equal
    /// item that shares nothing changeable with its source.
    /// </summary>
    private IosVoiceMemoItem(IosVoiceMemoItem original)
    {
        recordingId = original.recordingId;
        label = original.label;
        path = original.path;
        durationSeconds = original.durationSeconds;
        recordedUnixSeconds = original.recordedUnixSeconds;
        evictedUnixSeconds = original.evictedUnixSeconds;
        isDeleted = original.isDeleted;
        recoverySource = original.recoverySource;
    }

    /// <summary>
    /// The out parameters follow the constructor's order, so an item deconstructs into id, label,
    /// path, duration, recorded time, eviction time, deletion flag and recovery source.
    /// </summary>
    public void Deconstruct(out long RecordingId, out string Label, out string Path, out double DurationSeconds, out long RecordedUnixSeconds, out long? EvictedUnixSeconds, out bool IsDeleted, out string RecoverySource)
    {
        RecordingId = this.RecordingId;
        Label = this.Label;
        Path = this.Path;
        DurationSeconds = this.DurationSeconds;
        RecordedUnixSeconds = this.RecordedUnixSeconds;
        EvictedUnixSeconds = this.EvictedUnixSeconds;
        IsDeleted = this.IsDeleted;
        RecoverySource = this.RecoverySource;
    }
}
