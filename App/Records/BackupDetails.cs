using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Localization;

namespace App.Records;

/// <summary>
/// Record of six optional strings describing a backup, with value equality: all six must match by
/// ordinal, case-sensitive comparison for two instances to be equal. A null field equals only null,
/// never an empty string. The setters are public, so mutating an instance after it has been added
/// to a set or used as a dictionary key makes it unreachable there.
/// </summary>
internal sealed class BackupDetails : IEquatable<BackupDetails>
{
    private string? _key;

    private string? _name;

    private string? _model;

    private string? _version;

    private string? _kind;

    private string? _source;

    public BackupDetails(string? key, string? name, string? model, string? version, string? kind, string? source)
    {
        _key = key;
        _name = name;
        _model = model;
        _version = version;
        _kind = kind;
        _source = source;
    }

    /// <summary>
    /// Checked in Equals, so instances only match others of exactly this type.
    /// </summary>
    private Type EqualityContract => typeof(BackupDetails);

    public string? GetKey()
    {
        return _key;
    }

    public void SetKey(string? value)
    {
        _key = value;
    }

    public string? GetName()
    {
        return _name;
    }

    public void SetName(string? value)
    {
        _name = value;
    }

    public string? GetModel()
    {
        return _model;
    }

    public void SetModel(string? value)
    {
        _model = value;
    }

    public string? GetVersion()
    {
        return _version;
    }

    public void SetVersion(string? value)
    {
        _version = value;
    }

    public string? GetKind()
    {
        return _kind;
    }

    public void SetKind(string? value)
    {
        _kind = value;
    }

    public string? GetSource()
    {
        return _source;
    }

    public void SetSource(string? value)
    {
        _source = value;
    }

    public override string ToString()
    {
        StringBuilder builder = new StringBuilder();
        builder.Append(UiStrings.adl());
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
        // Uses the same label string as the path field of BackupSummary.
        builder.Append(UiStrings.adk());
        builder.Append((object?)GetKey());
        builder.Append(UiStrings.adM());
        builder.Append((object?)GetName());
        builder.Append(UiStrings.adm());
        builder.Append((object?)GetModel());
        builder.Append(UiStrings.bZ());
        builder.Append((object?)GetVersion());
        builder.Append(UiStrings.adN());
        builder.Append((object?)GetKind());
        builder.Append(UiStrings.adn());
        builder.Append((object?)GetSource());
        return true;
    }

    public static bool operator !=(BackupDetails? left, BackupDetails? right)
    {
        return !(left == right);
    }

    public static bool operator ==(BackupDetails? left, BackupDetails? right)
    {
        return ReferenceEquals(left, right) || (left is not null && left.Equals(right));
    }

    public override int GetHashCode()
    {
        // Each step multiplies by -1521134295 and adds the next field's hash. Null fields
        // contribute 0, and in the default unchecked context overflow wraps instead of throwing.
        return (((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(_key!)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(_name!)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(_model!)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(_version!)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(_kind!)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(_source!);
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as BackupDetails);
    }

    public bool Equals(BackupDetails? other)
    {
        return ReferenceEquals(this, other) || ((object?)other != null && EqualityContract == other.EqualityContract && EqualityComparer<string>.Default.Equals(_key, other._key) && EqualityComparer<string>.Default.Equals(_name, other._name) && EqualityComparer<string>.Default.Equals(_model, other._model) && EqualityComparer<string>.Default.Equals(_version, other._version) && EqualityComparer<string>.Default.Equals(_kind, other._kind) && EqualityComparer<string>.Default.Equals(_source, other._source));
    }

    public BackupDetails Clone()
    {
        // Field-by-field copy. Later setter calls on either instance leave the other unchanged.
        return new BackupDetails(this);
    }

    private BackupDetails(BackupDetails original)
    {
        _key = original._key;
        _name = original._name;
        _model = original._model;
        _version = original._version;
        _kind = original._kind;
        _source = original._source;
    }

    /// <summary>
    /// Out parameters follow constructor order, so positional deconstruction mirrors construction.
    /// </summary>
    public void Deconstruct(out string? key, out string? name, out string? model, out string? version, out string? kind, out string? source)
    {
        key = GetKey();
        name = GetName();
        model = GetModel();
        version = GetVersion();
        kind = GetKind();
        source = GetSource();
    }
}
