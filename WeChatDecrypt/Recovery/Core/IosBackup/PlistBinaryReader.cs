/*
 * Holds one decoded property-list value as a tagged union. A single private constructor stores the
 * kind beside one payload field, chosen by the matching From* factory. The As* accessors return
 * that payload or throw InvalidOperationException naming the actual kind. Reference-typed payloads
 * are checked by null and value-typed ones by Kind, since a zero default cannot tell a stored 0
 * from an unset field. TryGet does shallow dictionary lookup, falling back to the shared Null
 * instance.
 */
using System.Buffers.Binary;

namespace WeChatDecrypt.Recovery.Core.IosBackup;

/// <summary>
/// Kind discriminator for PlistValue.
/// </summary>
public enum PlistKind {
    Dictionary,
    Array,
    String,
    Data,
    Integer,
    Real,
    Boolean,
    Date,
    Uid,
    /// <summary>
    /// Kind with no payload, used only by the Null instance.
    /// </summary>
    Null
}

/// <summary>
/// Read-only property list value: a dictionary, array, string, data,
/// integer, real, boolean, date or uid, with typed accessors that throw when
/// the value is of another kind.
/// </summary>
public sealed class PlistValue {
    /// <summary>
    /// Only the field matching _kind is set; the rest keep their defaults.
    /// </summary>
    private readonly IReadOnlyDictionary<string, PlistValue>? _dictionary;
    private readonly IReadOnlyList<PlistValue>? _array;
    private readonly string? _string;
    private readonly byte[]? _data;
    private readonly long _integer;
    private readonly double _real;
    private readonly bool _boolean;
    private readonly DateTime _date;
    private readonly ulong _uid;
    private readonly PlistKind _kind;

    public PlistKind Kind => _kind;

    /// <summary>
    /// Private, so values are built only through the factories, each setting a single payload.
    /// </summary>
    private PlistValue(
        PlistKind kind,
        IReadOnlyDictionary<string, PlistValue>? dictionary = null,
        IReadOnlyList<PlistValue>? array = null,
        string? stringValue = null,
        byte[]? data = null,
        long integer = 0,
        double real = 0,
        bool boolean = false,
        DateTime date = default,
        ulong uid = 0) {
        _kind = kind;
        _dictionary = dictionary;
        _array = array;
        _string = stringValue;
        _data = data;
        _integer = integer;
        _real = real;
        _boolean = boolean;
        _date = date;
        _uid = uid;
    }

    public static PlistValue FromDictionary(IReadOnlyDictionary<string, PlistValue> value) => new(PlistKind.Dictionary, dictionary: value);
    public static PlistValue FromArray(IReadOnlyList<PlistValue> value) => new(PlistKind.Array, array: value);
    public static PlistValue FromString(string value) => new(PlistKind.String, stringValue: value);
    public static PlistValue FromData(byte[] value) => new(PlistKind.Data, data: value);
    public static PlistValue FromInteger(long value) => new(PlistKind.Integer, integer: value);
    public static PlistValue FromReal(double value) => new(PlistKind.Real, real: value);
    public static PlistValue FromBoolean(bool value) => new(PlistKind.Boolean, boolean: value);
    public static PlistValue FromDate(DateTime value) => new(PlistKind.Date, date: value);
    public static PlistValue FromUid(ulong value) => new(PlistKind.Uid, uid: value);
    /// <summary>
    /// One shared instance; TryGet hands it back on a miss.
    /// </summary>
    public static PlistValue Null { get; } = new(PlistKind.Null);

    /// <summary>
    /// Checks the field rather than Kind, so any value built without a dictionary throws.
    /// </summary>
    public IReadOnlyDictionary<string, PlistValue> AsDictionary() => _dictionary
        ?? throw new InvalidOperationException("Plist value is not a dictionary (is " + Kind + ").");

    public IReadOnlyList<PlistValue> AsArray() => _array
        ?? throw new InvalidOperationException("Plist value is not an array (is " + Kind + ").");

    public string AsString() => _string
        ?? throw new InvalidOperationException("Plist value is not a string (is " + Kind + ").");

    public byte[] AsData() => _data
        ?? throw new InvalidOperationException("Plist value is not data (is " + Kind + ").");

    /// <summary>
    /// Needs the Kind check because _integer is 0 for every other kind too.
    /// </summary>
    public long AsInteger() => Kind == PlistKind.Integer
        ? _integer
        : throw new InvalidOperationException("Plist value is not an integer (is " + Kind + ").");

    public double AsReal() => Kind == PlistKind.Real
        ? _real
        : throw new InvalidOperationException("Plist value is not a real (is " + Kind + ").");

    public bool AsBoolean() => Kind == PlistKind.Boolean
        ? _boolean
        : throw new InvalidOperationException("Plist value is not a boolean (is " + Kind + ").");

    public DateTime AsDate() => Kind == PlistKind.Date
        ? _date
        : throw new InvalidOperationException("Plist value is not a date (is " + Kind + ").");

    public ulong AsUid() => Kind == PlistKind.Uid
        ? _uid
        : throw new InvalidOperationException("Plist value is not a uid (is " + Kind + ").");

    /// <summary>
    /// Shallow dictionary lookup: Returns false when Dictionary lacks key (or
    /// this value is not a dictionary).
    /// </summary>
    public bool TryGet(string key, out PlistValue value) {
        // Non-dictionary values have a null _dictionary, so the lookup fails without throwing.
        if (_dictionary is not null && _dictionary.TryGetValue(key, out var candidate)) {
            value = candidate;
            return true;
        }

        // The out value is the Null instance rather than a C# null, so callers can still read its
        // Kind.
        value = Null;
        return false;
    }
}
