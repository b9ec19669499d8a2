/*
 * holds one decoded plist value as an immutable tagged object. The private constructor fixes Kind,
 * and each From factory sets just the one backing property that matches it. The other properties
 * keep their defaults, such as an empty string, an empty array or an empty dictionary. The readers
 * check Kind before returning data, so a mismatched request gives null, false or Null instead of
 * throwing. That lets lookups be chained: value["a"]["b"] ends in Null when any step is missing.
 */
namespace WeChatDecrypt.Recovery.Core.IosBackup;

/// <summary>
/// the value kinds a property list can hold.
/// </summary>
public enum PlistKind
{
    Null,

    Boolean,

    Integer,

    Real,

    String,

    Data,

    Date,

    Array,

    Dictionary,

    UID,
}

/// <summary>
/// a decoded property-list value (covers both the binary `bplist00` and the XML
/// flavours - iOS Manifest.plist / Info.plist).
/// </summary>
public sealed class PlistValue
{
    /// <summary>
    /// private, so every instance comes from a factory and its Kind matches the property that was
    /// set.
    /// </summary>
    private PlistValue(PlistKind kind)
    {
        Kind = kind;
    }

    public PlistKind Kind { get; }

    private bool   BooleanValue    { get; init; }

    private long   IntegerValue    { get; init; }

    private double RealValue       { get; init; }

    /// <summary>
    /// defaults mean that a value of any other kind never exposes a null here.
    /// </summary>
    private string StringValue     { get; init; } = string.Empty;

    private byte[] DataValue       { get; init; } = Array.Empty<byte>();

    private DateTime DateValue     { get; init; }

    private ulong  UidValue        { get; init; }

    private IReadOnlyList<PlistValue> ArrayValue            { get; init; } =
        Array.Empty<PlistValue>();

    /// <summary>
    /// an empty ordinal dictionary stands in for non-dictionary values, so lookups on it simply
    /// find nothing.
    /// </summary>
    private IReadOnlyDictionary<string, PlistValue> DictionaryValue { get; init; } =
        new Dictionary<string, PlistValue>(StringComparer.Ordinal);

    /// <summary>
    /// a new instance is built on every access, so callers should test Kind rather than compare
    /// references.
    /// </summary>
    public static PlistValue Null
        => new(PlistKind.Null);

    public static PlistValue FromBoolean(bool v)
        => new(PlistKind.Boolean)
           {
               BooleanValue = v,
           };

    public static PlistValue FromInteger(long v)
        => new(PlistKind.Integer)
           {
               IntegerValue = v,
           };

    public static PlistValue FromReal(double v)
        => new(PlistKind.Real)
           {
               RealValue = v,
           };

    public static PlistValue FromString(string v)
        => new(PlistKind.String)
           {
               StringValue = v,
           };

    /// <summary>
    /// the array is stored as given, so changes the caller later makes to it show through this
    /// value.
    /// </summary>
    public static PlistValue FromData(byte[] v)
        => new(PlistKind.Data)
           {
               DataValue = v,
           };

    public static PlistValue FromDate(DateTime v)
        => new(PlistKind.Date)
           {
               DateValue = v,
           };

    public static PlistValue FromUid(ulong v)
        => new(PlistKind.UID)
           {
               UidValue = v,
           };

    /// <summary>
    /// the list reference is kept as passed, with no copy taken.
    /// </summary>
    public static PlistValue FromArray(IReadOnlyList<PlistValue> v)
        => new(PlistKind.Array)
           {
               ArrayValue = v,
           };

    public static PlistValue FromDictionary(IReadOnlyDictionary<string, PlistValue> v)
        => new(PlistKind.Dictionary)
           {
               DictionaryValue = v,
           };

    /// <summary>
    /// the underlying string when this is a `String`, otherwise null.
    /// </summary>
    public string? AsString()
        => Kind == PlistKind.String ? StringValue : null;

    /// <summary>
    /// looks up a child of a dictionary by key (case-sensitive, Apple plists are).
    /// returns `Null` when this is not a dictionary or the key is absent.
    /// </summary>
    public PlistValue this[string key]
    {
        get
        {
            if (Kind != PlistKind.Dictionary)
            {
                return Null;
            }

            // the key must match exactly, including case; an absent key yields Null rather than an
            // exception.
            return DictionaryValue.TryGetValue(key, out var value)
                       ? value
                       : Null;
        }
    }

    /// <summary>
    /// returns true only when this is a dictionary holding the key with a String child; a present
    /// key of another kind returns false with value null.
    /// </summary>
    public bool TryGetString(string key, out string? value)
    {
        if (Kind == PlistKind.Dictionary &&
            DictionaryValue.TryGetValue(key, out var child) &&
            child.Kind == PlistKind.String)
        {
            value = child.StringValue;
            return true;
        }

        value = null;
        return false;
    }
}
