using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Localization;

namespace App.Records;

/// <summary>
/// One discovered backup with value equality. Two instances are equal only when root path, display
/// name, origin and timestamp all match, with strings compared ordinally and case-sensitively. The
/// setters are public, so an instance mutated while held in a set or used as a dictionary key will
/// no longer be found.
/// </summary>
internal sealed class BackupCandidate : IEquatable<BackupCandidate>
{
    private string? _rootPath;

    private string? _displayName;

    private string? _origin;

    private DateTime _lastWriteUtc;

    public BackupCandidate(string? rootPath, string? displayName, string? origin, DateTime lastWriteUtc)
    {
        _rootPath = rootPath;
        _displayName = displayName;
        _origin = origin;
        _lastWriteUtc = lastWriteUtc;
    }

    /// <summary>
    /// Compared in Equals, so an instance only ever equals another of exactly this type.
    /// </summary>
    private Type EqualityContract => typeof(BackupCandidate);

    public string? GetRootPath()
    {
        return _rootPath;
    }

    public void SetRootPath(string? value)
    {
        _rootPath = value;
    }

    public string? GetDisplayName()
    {
        return _displayName;
    }

    public void SetDisplayName(string? value)
    {
        _displayName = value;
    }

    public string? GetOrigin()
    {
        return _origin;
    }

    public void SetOrigin(string? value)
    {
        _origin = value;
    }

    public DateTime GetLastWriteUtc()
    {
        return _lastWriteUtc;
    }

    public void SetLastWriteUtc(DateTime value)
    {
        _lastWriteUtc = value;
    }

    public override string ToString()
    {
        StringBuilder builder = new StringBuilder();
        builder.Append(UiStrings.adb());
        builder.Append(UiStrings.bI());
        if (AppendMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }

    private bool AppendMembers(StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException rather than overflowing the stack if
        // formatting recurses.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append(UiStrings.adC());
        builder.Append((object?)GetRootPath());
        builder.Append(UiStrings.Cl());
        builder.Append((object?)GetDisplayName());
        builder.Append(UiStrings.adc());
        builder.Append((object?)GetOrigin());
        builder.Append(UiStrings.adD());
        // Uses the current culture's default DateTime format, so the text differs between
        // machines.
        builder.Append(GetLastWriteUtc().ToString());
        return true;
    }

    public static bool operator !=(BackupCandidate? left, BackupCandidate? right)
    {
        return !(left == right);
    }

    public static bool operator ==(BackupCandidate? left, BackupCandidate? right)
    {
        return ReferenceEquals(left, right) || (left is not null && left.Equals(right));
    }

    public override int GetHashCode()
    {
        // A null field hashes as 0, consistent with Equals treating two nulls as equal. In the
        // default unchecked context the multiplications wrap instead of throwing.
        return (((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(_rootPath!)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(_displayName!)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(_origin!)) * -1521134295 + EqualityComparer<DateTime>.Default.GetHashCode(_lastWriteUtc);
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as BackupCandidate);
    }

    public bool Equals(BackupCandidate? other)
    {
        return ReferenceEquals(this, other) || ((object?)other != null && EqualityContract == other.EqualityContract && EqualityComparer<string>.Default.Equals(_rootPath, other._rootPath) && EqualityComparer<string>.Default.Equals(_displayName, other._displayName) && EqualityComparer<string>.Default.Equals(_origin, other._origin) && EqualityComparer<DateTime>.Default.Equals(_lastWriteUtc, other._lastWriteUtc));
    }

    /// <summary>
    /// Field-by-field copy. Setters called on the copy do not affect the original.
    /// </summary>
    public BackupCandidate Clone()
    {
        return new BackupCandidate(this);
    }

    private BackupCandidate(BackupCandidate original)
    {
        _rootPath = original._rootPath;
        _displayName = original._displayName;
        _origin = original._origin;
        _lastWriteUtc = original._lastWriteUtc;
    }

    public void Deconstruct(out string? rootPath, out string? displayName, out string? origin, out DateTime lastWriteUtc)
    {
        rootPath = GetRootPath();
        displayName = GetDisplayName();
        origin = GetOrigin();
        lastWriteUtc = GetLastWriteUtc();
    }
}
