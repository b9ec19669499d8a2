/*
 * Identifies a resource by path, variant and suffix, compared without regard to case so it can key
 * hashed collections. Create normalizes input before storing it, and GetHashCode uses the same
 * case-insensitive comparer as Equals so equal keys hash alike.
 */
using System;

namespace Records;
/// <summary>
/// default(ResourceKey) bypasses Create and leaves all three fields null, so it does not equal
/// Create(null, null, null), whose fields are empty strings.
/// </summary>
internal readonly struct ResourceKey : IEquatable<ResourceKey> {
    private readonly string path;
    private readonly string variant;
    private readonly string suffix;
    private ResourceKey(string path, string variant, string suffix) {
        this.path = path;
        this.variant = variant;
        this.suffix = suffix;
    }
    public string Path() {
        return path;
    }
    public string Variant() {
        return variant;
    }
    public string Suffix() {
        return suffix;
    }
    public static ResourceKey Create(string path, string variant, string suffix) {
        // Nulls become empty strings, and only the path has backslashes turned into forward
        // slashes, so Create("Icons\Save", null, "PNG") equals Create("icons/save", "", "png").
        return new ResourceKey((path ?? string.Empty).Replace('\\', '/'), variant ?? string.Empty, suffix ?? string.Empty);
    }
    public bool Equals(ResourceKey other) {
        return string.Equals(path, other.path, StringComparison.OrdinalIgnoreCase) && string.Equals(variant, other.variant, StringComparison.OrdinalIgnoreCase) && string.Equals(suffix, other.suffix, StringComparison.OrdinalIgnoreCase);
    }
    public override bool Equals(object? value) {
        return value is ResourceKey other && Equals(other);
    }
    public override int GetHashCode() {
        HashCode hash = default(HashCode);
        hash.Add(path, StringComparer.OrdinalIgnoreCase);
        hash.Add(variant, StringComparer.OrdinalIgnoreCase);
        hash.Add(suffix, StringComparer.OrdinalIgnoreCase);
        return hash.ToHashCode();
    }
    public static bool operator ==(ResourceKey left, ResourceKey right) {
        return left.Equals(right);
    }
    public static bool operator !=(ResourceKey left, ResourceKey right) {
        return !left.Equals(right);
    }
} // ResourceKey
