using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Localization;

namespace App.Records;

/// <summary>
/// Record of a backup's path, product name and storage root, with value equality over all three
/// strings, compared ordinally and case-sensitively. Because every setter is public, changing a
/// field after the instance is placed in a hash-based collection changes its hash and breaks
/// lookup.
/// </summary>
internal sealed class BackupSummary : IEquatable<BackupSummary>
{
    private string? _path;

    private string? _productName;

    private string? _storageRoot;

    public BackupSummary(string? path, string? productName, string? storageRoot)
    {
        _path = path;
        _productName = productName;
        _storageRoot = storageRoot;
    }

    /// <summary>
    /// Checked in Equals, so instances only match others of exactly this type.
    /// </summary>
    private Type EqualityContract => typeof(BackupSummary);

    public string? GetPath()
    {
        return _path;
    }

    public void SetPath(string? value)
    {
        _path = value;
    }

    public string? GetProductName()
    {
        return _productName;
    }

    public void SetProductName(string? value)
    {
        _productName = value;
    }

    public string? GetStorageRoot()
    {
        return _storageRoot;
    }

    public void SetStorageRoot(string? value)
    {
        _storageRoot = value;
    }

    public override string ToString()
    {
        StringBuilder builder = new StringBuilder();
        builder.Append(UiStrings.adK());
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
        // Throws InsufficientExecutionStackException rather than overflowing if formatting
        // recurses.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append(UiStrings.adk());
        builder.Append((object?)GetPath());
        builder.Append(UiStrings.adL());
        builder.Append((object?)GetProductName());
        builder.Append(UiStrings.bQ());
        builder.Append((object?)GetStorageRoot());
        return true;
    }

    public static bool operator !=(BackupSummary? left, BackupSummary? right)
    {
        return !(left == right);
    }

    public static bool operator ==(BackupSummary? left, BackupSummary? right)
    {
        return ReferenceEquals(left, right) || (left is not null && left.Equals(right));
    }

    public override int GetHashCode()
    {
        // Null fields hash as 0, matching Equals, which treats two nulls as equal. Overflow wraps
        // in the default unchecked context.
        return ((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(_path!)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(_productName!)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(_storageRoot!);
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as BackupSummary);
    }

    public bool Equals(BackupSummary? other)
    {
        return ReferenceEquals(this, other) || ((object?)other != null && EqualityContract == other.EqualityContract && EqualityComparer<string>.Default.Equals(_path, other._path) && EqualityComparer<string>.Default.Equals(_productName, other._productName) && EqualityComparer<string>.Default.Equals(_storageRoot, other._storageRoot));
    }

    public BackupSummary Clone()
    {
        // Field-by-field copy. Later setter calls on either instance do not affect the other.
        return new BackupSummary(this);
    }

    private BackupSummary(BackupSummary original)
    {
        _path = original._path;
        _productName = original._productName;
        _storageRoot = original._storageRoot;
    }

    public void Deconstruct(out string? path, out string? productName, out string? storageRoot)
    {
        path = GetPath();
        productName = GetProductName();
        storageRoot = GetStorageRoot();
    }
}
