/*
 * Holds the outcome of one voice-memo extraction: the database path, a success flag with its
 * failure reason, the recovered IosVoiceMemoItem entries and free-text diagnostics. The
 * constructor takes a snapshot of both lists, and every field is read-only after that. Init
 * accessors, Clone and Deconstruct let callers copy or take apart a report without changing it.
 * Equality, hashing, printing and the private copy constructor all go through the same five fields
 * in the same order, so a new field has to be added to every one of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace WeChatDecrypt.Recovery.Core.PersonalData;

/// <summary>
/// Sealed, so EqualityContract is always exactly this type and Equals never meets a derived
/// instance.
/// </summary>
public sealed class IosVoiceMemosReport : IEquatable<IosVoiceMemosReport>
{
    private readonly string databasePath;

    private readonly bool succeeded;

    private readonly string failureReason;

    /// <summary>
    /// Holds a read-only wrapper over a private array copy, never the list the caller passed in.
    /// </summary>
    private readonly IReadOnlyList<IosVoiceMemoItem> recordings;

    private readonly IReadOnlyList<string> diagnostics;

    /// <summary>
    /// Each list is copied with ToArray before it is wrapped, so later edits to the caller's list
    /// leave the report unchanged. A null list makes ToArray throw ArgumentNullException, while
    /// null strings are stored as given.
    /// </summary>
    public IosVoiceMemosReport(string DatabasePath, bool Succeeded, string FailureReason, IReadOnlyList<IosVoiceMemoItem> Recordings, IReadOnlyList<string> Diagnostics)
    {
        databasePath = DatabasePath;
        succeeded = Succeeded;
        failureReason = FailureReason;
        recordings = Array.AsReadOnly(Recordings.ToArray());
        diagnostics = Array.AsReadOnly(Diagnostics.ToArray());
    }

    private Type EqualityContract
    {
        get
        {
            return typeof(IosVoiceMemosReport);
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
    /// There is no init accessor here, so the lists can only be set through the constructor, which
    /// is where the snapshot is taken.
    /// </summary>
    public IReadOnlyList<IosVoiceMemoItem> Recordings => recordings;

    public IReadOnlyList<string> Diagnostics => diagnostics;

    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append(Resources.Messages.aAU());
        stringBuilder.Append(Resources.Messages.ah());
        // PrintMembers always returns true, so a space is always written before the closing brace.
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException when the stack is nearly used up, instead of
        // overflowing while nested values are printed.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append(Resources.Messages.aAi());
        builder.Append(DatabasePath);
        builder.Append(Resources.Messages.aAJ());
        builder.Append(Succeeded.ToString());
        builder.Append(Resources.Messages.hW());
        builder.Append(FailureReason);
        builder.Append(Resources.Messages.aAu());
        // The list goes through StringBuilder.Append(object), so the collection's own ToString is
        // written rather than its items.
        builder.Append(Recordings);
        builder.Append(Resources.Messages.ig());
        builder.Append(Diagnostics);
        return true;
    }

    public static bool operator !=(IosVoiceMemosReport? left, IosVoiceMemosReport? right)
    {
        return !(left == right);
    }

    public static bool operator ==(IosVoiceMemosReport? left, IosVoiceMemosReport? right)
    {
        // The same reference, including both being null, counts as equal. If only left is null,
        // left?.Equals yields null, and comparing that to true gives false.
        if ((object?)left != right)
        {
            return left?.Equals(right) == true;
        }
        return true;
    }

    public override int GetHashCode()
    {
        // Each step multiplies the running hash by the constant and adds the next field's hash,
        // wrapping on int overflow. The list fields add the hash of their wrapper object, which
        // matches how Equals compares them.
        return ((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(databasePath)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(succeeded)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(failureReason)) * -1521134295 + EqualityComparer<IReadOnlyList<IosVoiceMemoItem>>.Default.GetHashCode(recordings)) * -1521134295 + EqualityComparer<IReadOnlyList<string>>.Default.GetHashCode(diagnostics);
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as IosVoiceMemosReport);
    }

    public bool Equals(IosVoiceMemosReport? other)
    {
        if ((object)this != other)
        {
            // The lists are compared by reference through the default comparer. Two reports built
            // from equal lists by separate constructor calls are therefore unequal, while a Clone
            // equals its source because it shares the same wrappers.
            if ((object?)other != null && EqualityContract == other.EqualityContract && EqualityComparer<string>.Default.Equals(databasePath, other.databasePath) && EqualityComparer<bool>.Default.Equals(succeeded, other.succeeded) && EqualityComparer<string>.Default.Equals(failureReason, other.failureReason) && EqualityComparer<IReadOnlyList<IosVoiceMemoItem>>.Default.Equals(recordings, other.recordings))
            {
                return EqualityComparer<IReadOnlyList<string>>.Default.Equals(diagnostics, other.diagnostics);
            }
            return false;
        }
        return true;
    }

    public IosVoiceMemosReport Clone()
    {
        return new IosVoiceMemosReport(this);
    }

    /// <summary>
    /// Copies the field references directly and skips the snapshot, so the clone and the original
    /// share the same read-only wrappers.
    /// </summary>
    private IosVoiceMemosReport(IosVoiceMemosReport original)
    {
        databasePath = original.databasePath;
        succeeded = original.succeeded;
        failureReason = original.failureReason;
        recordings = original.recordings;
        diagnostics = original.diagnostics;
    }

    /// <summary>
    /// The out parameters follow the constructor's order, so positional deconstruction reads the
    /// fields back in the order they were given.
    /// </summary>
    public void Deconstruct(out string DatabasePath, out bool Succeeded, out string FailureReason, out IReadOnlyList<IosVoiceMemoItem> Recordings, out IReadOnlyList<string> Diagnostics)
    {
        DatabasePath = this.DatabasePath;
        Succeeded = this.Succeeded;
        FailureReason = this.FailureReason;
        Recordings = this.Recordings;
        Diagnostics = this.Diagnostics;
    }
}
