/*
 * Turns a raw phone string into a PhoneNumberAttribution. It first normalizes the text, then
 * decides whether the number is international, mainland national or domestic, and matches it
 * against static tables of calling codes, mobile carrier prefixes, landline city codes and service
 * short codes. Resolve is the single entry point, and AnnotateReport runs it over every number in
 * a recovery report. Mobile numbers can also be matched by their first seven digits against an
 * optional read-only SQLite file, with results kept in a bounded per-instance cache guarded by one
 * lock. The static tables are built once per process and only read afterwards; the cache and the
 * database failure flag are the only mutable state.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;

namespace WeChatDecrypt.Recovery.Core.PersonalData;

/// <summary>
/// Resolves E.164-like phone inputs to carrier, geographic locality, and line type.
/// </summary>
public sealed class PhoneNumberAttributionService
{
    /// <summary>
    /// Upper bound on cached seven-digit prefixes. CacheExternalPrefix evicts the oldest inserted
    /// entry once the count exceeds it, so at most this many are held after each insert.
    /// </summary>
    private const int MaxCachedPrefixResults = 4096;

    /// <summary>
    /// Path handed to SQLite on each uncached lookup; it is only used when
    /// _hasTrustedExternalPrefixDatabase was set at construction.
    /// </summary>
    private readonly string? _externalPrefixDatabasePath;
    /// <summary>
    /// Computed once in the constructor. A file that appears after construction is not used, and
    /// the file's attributes are not rechecked later.
    /// </summary>
    private readonly bool _hasTrustedExternalPrefixDatabase;
    /// <summary>
    /// Serializes cache reads, cache writes, the failure flag and the database queries themselves,
    /// so concurrent Resolve calls on one instance run prefix lookups one at a time.
    /// </summary>
    private readonly object _externalPrefixLock = new();
    /// <summary>
    /// Maps a seven-digit prefix to its region text. A null value records a miss or a failure, so
    /// TryGetValue, not a null check, decides whether a lookup already happened.
    /// </summary>
    private readonly Dictionary<string, string?> _externalPrefixCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Records the insertion order of cache keys for first-in-first-out eviction. Each key is
    /// enqueued only once, because a prefix is only cached after a miss found under the lock.
    /// </summary>
    private readonly Queue<string> _externalPrefixCacheOrder = new();
    /// <summary>
    /// Set on the first exception from the database query and never cleared; from then on every
    /// mobile lookup skips the database and returns null.
    /// </summary>
    private bool _externalPrefixDatabaseCannotOpen;

    /// <param name="externalPrefixDatabasePath">
    /// Optional SQLite database used to look up the locality of seven-digit mobile prefixes.
    /// It is not discovered automatically; without it mobile numbers resolve to their carrier only.
    /// </param>
    public PhoneNumberAttributionService(string? externalPrefixDatabasePath = null)
    {
        _externalPrefixDatabasePath = externalPrefixDatabasePath;
        // Only the existence and reparse-point checks happen here; the file is not opened until
        // the first mobile number needs a region.
        _hasTrustedExternalPrefixDatabase = CanUseExternalPrefixDatabase(externalPrefixDatabasePath);
    }

    /// <summary>
    /// Never throws for bad input. Every path returns an attribution, and anything that cannot be
    /// classified comes back through PhoneNumberAttribution.Unresolved with the furthest normalized
    /// form reached.
    /// </summary>
    public PhoneNumberAttribution Resolve(string? rawInput)
    {
        // A null input becomes an empty string. That text is then passed through unchanged as the
        // first argument of every result, while the second argument carries the normalized or
        // stripped form.
        var original = rawInput ?? string.Empty;
        // Separators and invisible characters are dropped, so "+86 (138) 1234-5678" becomes
        // "+8613812345678". Any other non-digit character sets invalid, and the input is then left
        // unresolved.
        var normalized = Normalize(original, out var invalid);
        if (invalid || normalized.Length == 0)
            return PhoneNumberAttribution.Unresolved(original, normalized);

        // Normalize keeps a plus sign only when it comes before every digit, so normalized[0]
        // alone decides whether the number was written with a calling code.
        var explicitInternational = normalized[0] == '+';
        var digits = explicitInternational ? normalized[1..] : normalized;
        // A lone "+" leaves digits empty and is rejected here before any table lookup.
        if (digits.Length == 0 || !IsStrictDigits(digits))
            return PhoneNumberAttribution.Unresolved(original, digits);

        if (explicitInternational)
            return ResolveInternational(original, digits);

        if (digits.StartsWith("86", StringComparison.Ordinal))
            return ResolveChinaNational(original, digits[2..]);

        // A leading prefix is removed only when what remains is a mobile number or starts with 0,
        // or when a leading 00 is followed by 86.
        // For example, "0013812345678" becomes "13812345678", while "01012345678" is kept whole
        // and later read as a landline with city code 010.
        var withoutTrunk = StripDomesticTrunkPrefix(digits);
        if (withoutTrunk.Length > 2 && withoutTrunk.StartsWith("86", StringComparison.Ordinal))
        {
            var national = withoutTrunk[2..];
            if (national.Length == 11 && IsChinaMobile(national))
                return ResolveChinaNational(original, national);
            if (national.Length > 0 && (national[0] == '0' || national.Length >= 9))
                return ResolveChinaNational(original, national);
        }

        // Anything not caught above is classified by its first digit in ResolveDomestic.
        return ResolveDomestic(original, withoutTrunk);
    }

    /// <summary>
    /// Collects phone strings in a fixed order and resolves each distinct one once: each contact's
    /// primary number, then its phone list, then SMS addresses, then call numbers. Keys are the raw
    /// strings compared ordinally, so "138 1234 5678" and "13812345678" get separate entries.
    /// </summary>
    public IReadOnlyDictionary<string, PhoneNumberAttribution> AnnotateReport(PersonalDataRecoveryReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        var result = new Dictionary<string, PhoneNumberAttribution>(StringComparer.Ordinal);
        foreach (var contact in report.Contacts)
        {
            Add(contact.PrimaryPhone);
            foreach (var phone in contact.Phones)
                Add(phone);
        }

        foreach (var message in report.Sms)
            Add(message.Address);

        foreach (var call in report.Calls)
            Add(call.Number);

        // The caller receives a read-only view over the dictionary built here, and nothing else
        // keeps a reference to that dictionary.
        return new ReadOnlyDictionary<string, PhoneNumberAttribution>(result);

        // Null, empty and whitespace-only values are skipped. A value already present keeps its
        // first resolution, so a number repeated across contacts, messages and calls costs one
        // Resolve call.
        void Add(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw) || result.ContainsKey(raw))
                return;
            result[raw] = Resolve(raw);
        }
    }

    /// <summary>
    /// Receives the digits that followed the plus sign. Mainland numbers are handed on to
    /// ResolveChinaNational; every other known code yields a country-level result with no locality
    /// or carrier.
    /// </summary>
    private PhoneNumberAttribution ResolveInternational(string original, string digits)
    {
        // Longest-prefix match over the calling-code table. For example, "85212345678" tries 8521,
        // then stops at 852.
        var code = MatchCallingCode(digits);
        // Becomes the normalized form when the calling code is unknown, so the result still shows
        // the plus sign.
        var intlNumber = "+" + digits;
        if (code is null)
            return PhoneNumberAttribution.Unresolved(original, intlNumber);

        if (code == "86")
            return ResolveChinaNational(original, digits[2..]);

        // The indexer cannot throw here, because MatchCallingCode only returns keys that exist in
        // CountryNames.
        var country = CountryNames[code];
        // These three codes get the ChinaGeographic kind instead of InternationalGeographic but
        // are otherwise built the same way. For +44 the area code is "+44" and the display text is
        // the table label followed by " (+44)".
        var isChina = code is "852" or "853" or "886";
        return new PhoneNumberAttribution(
            original,
            intlNumber,
            isChina ? PhoneNumberKind.ChinaGeographic : PhoneNumberKind.InternationalGeographic,
            country,
            null,
            null,
            "+" + code,
            country + " (+" + code + ")");
    }

    /// <summary>
    /// Classifies mainland digits that followed the 86 code. An eleven-digit mobile pattern wins
    /// first, then a leading 0 means landline. A number of at least nine digits without the 0 gets
    /// one prepended, so "2112345678" is looked up as "02112345678" with city code 021. Shorter
    /// leftovers are unresolved.
    /// </summary>
    private PhoneNumberAttribution ResolveChinaNational(string original, string digits)
    {
        if (digits.Length == 0)
            return PhoneNumberAttribution.Unresolved(original, digits);

        // Checked before the leading-zero test; both cannot hold, since a mobile number starts
        // with 1.
        if (IsChinaMobile(digits))
            return ResolveChinaMobile(original, digits);

        if (digits[0] == '0')
            return ResolveChinaLandline(original, digits);

        if (digits.Length >= 9)
            return ResolveChinaLandline(original, "0" + digits);

        return PhoneNumberAttribution.Unresolved(original, digits);
    }

    /// <summary>
    /// Differs from ResolveChinaNational in three ways: the leading-zero test comes first, no 0 is
    /// ever prepended, and exact service short codes are recognized.
    /// </summary>
    private PhoneNumberAttribution ResolveDomestic(string original, string digits)
    {
        if (digits.Length == 0)
            return PhoneNumberAttribution.Unresolved(original, digits);

        if (digits[0] == '0')
            return ResolveChinaLandline(original, digits);

        if (IsChinaMobile(digits))
            return ResolveChinaMobile(original, digits);

        // The short-code table is matched against the whole digit string, so "95588" matches but
        // "955881" and "9558" fall through to unresolved.
        if (ChinaServiceShortCodePrefixes.TryGetValue(digits, out var prefixDescription))
        {
            // Short codes get the same mainland region text as mobiles and landlines. They have no
            // locality, carrier or area code, and the table's category text becomes the display
            // text.
            return new PhoneNumberAttribution(
                original,
                digits,
                PhoneNumberKind.ChinaServiceShortCode,
                "北京，中华人民共和国",
                null,
                null,
                null,
                prefixDescription);
        }

        return PhoneNumberAttribution.Unresolved(original, digits);
    }

    /// <summary>
    /// A carrier for the number's prefix is required. Without one, even a well-formed eleven-digit
    /// number is unresolved and the database is never consulted.
    /// </summary>
    private PhoneNumberAttribution ResolveChinaMobile(string original, string elevenDigits)
    {
        var carrier = MobileCarrier(elevenDigits);
        if (carrier is null)
            return PhoneNumberAttribution.Unresolved(original, elevenDigits);

        // Null when the external database is absent, has failed earlier, or has no row for the
        // first seven digits.
        var local = QueryExternalMobilePrefix(elevenDigits);
        // The display text puts the database region before the carrier, separated by a space, or
        // is just the carrier when no region was found.
        return new PhoneNumberAttribution(
            original,
            elevenDigits,
            PhoneNumberKind.ChinaMobile,
            "北京，中华人民共和国",
            local,
            carrier,
            null,
            local is null ? carrier : local + " " + carrier);
    }

    /// <summary>
    /// Expects digits beginning with 0, since ResolveChinaNational prepends one when needed. It
    /// picks a city code of three or four characters depending on the second digit.
    /// </summary>
    private PhoneNumberAttribution ResolveChinaLandline(string original, string digits)
    {
        // Fewer than three digits cannot hold even the shortest city code, so such input is
        // unresolved rather than a landline.
        if (digits.Length < 3)
            return PhoneNumberAttribution.Unresolved(original, digits);

        // A second digit of 1 or 2 selects three characters, so "02112345678" gives 021 while
        // "057112345678" gives 0571. Input of exactly three digits always uses all three.
        var cityCode = digits[1] is '1' or '2' || digits.Length < 4
            ? digits[..3]
            : digits[..4];
        if (ChinaLandlineCityCodes.TryGetValue(cityCode, out var city))
        {
            return new PhoneNumberAttribution(
                original,
                digits,
                PhoneNumberKind.ChinaLandline,
                "北京，中华人民共和国",
                city,
                null,
                cityCode,
                city + "（" + cityCode + "）");
        }

        // An unknown city code still keeps the ChinaLandline kind, but with no locality or area
        // code and an empty display text, instead of being returned as unresolved.
        return new PhoneNumberAttribution(
            original,
            digits,
            PhoneNumberKind.ChinaLandline,
            "北京，中华人民共和国",
            null,
            null,
            null,
            string.Empty);
    }

    /// <summary>
    /// A four-digit prefix is checked before the three-digit one, so a four-digit key overrides its
    /// three-digit parent. For example, a key 1340 would win over 134 for 13401234567. The result
    /// is null when neither prefix is known.
    /// </summary>
    private static string? MobileCarrier(string eleven)
    {
        if (eleven.Length >= 4 &&
            ChinaMobilePrefixCarriers.TryGetValue(eleven[..4], out var four))
        {
            return four;
        }

        return eleven.Length >= 3 &&
               ChinaMobilePrefixCarriers.TryGetValue(eleven[..3], out var three)
            ? three
            : null;
    }

    /// <summary>
    /// Tries each trunk prefix in array order and returns the first remainder that is a mobile
    /// number or begins with 0, or that follows 00 and begins with 86. For example,
    /// "1213812345678" yields "13812345678". If no prefix
    /// produces such a remainder, the input comes back unchanged.
    /// </summary>
    private static string StripDomesticTrunkPrefix(string digits)
    {
        foreach (var prefix in TrunkPrefixes)
        {
            if (!digits.StartsWith(prefix, StringComparison.Ordinal))
                continue;
            var remainder = digits[prefix.Length..];
            // The length check keeps an input that equals a prefix exactly from indexing an empty
            // remainder.
            if (IsChinaMobile(remainder) || (remainder.Length > 0 && remainder[0] == '0') ||
                (prefix == "00" && remainder.StartsWith("86", StringComparison.Ordinal)))
                return remainder;
        }

        return digits;
    }

    /// <summary>
    /// True only for exactly eleven ASCII digits that start with 1 followed by a digit from 3 to 9.
    /// That accepts 13812345678 but rejects 12812345678 and any twelve-digit string. Carrier
    /// membership is checked separately in MobileCarrier.
    /// </summary>
    private static bool IsChinaMobile(string digits) =>
        digits.Length == 11 &&
        digits[0] == '1' &&
        digits[1] is >= '3' and <= '9' &&
        IsStrictDigits(digits);

    /// <summary>
    /// Accepts only ASCII 0 to 9 and rejects the empty string, which is why the empty digit string
    /// left by a bare plus sign fails.
    /// </summary>
    private static bool IsStrictDigits(string text)
    {
        foreach (var character in text)
        {
            if (character is < '0' or > '9')
                return false;
        }

        return text.Length > 0;
    }

    /// <summary>
    /// Produces ASCII digits with at most one leading plus, after mapping fullwidth digits and the
    /// fullwidth plus to ASCII. A plus that comes after a kept digit is dropped silently, so
    /// "86+138" becomes "86138". Any other non-separator character sets invalid, but scanning
    /// continues so the returned text still holds the digits found.
    /// </summary>
    private static string Normalize(string raw, out bool invalid)
    {
        var builder = new StringBuilder(raw.Length);
        invalid = false;
        foreach (var original in raw)
        {
            var character = original switch
            {
                >= '０' and <= '９' => (char)('0' + (original - '０')),
                '＋' => '+',
                _ => original
            };

            if (character == '+')
            {
                // builder stays empty until a digit is kept, because separators are never
                // appended, so " (+86)" still yields a leading plus.
                if (builder.Length == 0)
                    builder.Append('+');
                continue;
            }

            if (IsSeparatorOrInvisible(character))
                continue;

            if (character is >= '0' and <= '9')
                builder.Append(character);
            else
                invalid = true;
        }

        return builder.ToString();
    }

    /// <summary>
    /// Lists the characters removed without marking input invalid: any Unicode whitespace, ASCII
    /// and Unicode dashes and minus, ASCII and fullwidth parentheses, dots, slashes, middle dots,
    /// zero-width characters, the byte-order mark, and the bidirectional embedding, override and
    /// isolate controls.
    /// </summary>
    private static bool IsSeparatorOrInvisible(char character)
    {
        if (char.IsWhiteSpace(character))
            return true;

        return character switch
        {
            '-' or '‐' or '‑' or '–' or '—' or '−' => true,
            '(' or ')' or '（' or '）' => true,
            '.' or '/' or '·' or '・' => true,
            '\u200B' or '\u200C' or '\u200D' or '\uFEFF' => true,
            '\u202A' or '\u202B' or '\u202C' or '\u202D' or '\u202E' => true,
            '\u2066' or '\u2067' or '\u2068' or '\u2069' => true,
            _ => false
        };
    }

    /// <summary>
    /// Tries prefixes from four digits down to one and returns the first key found, so the longest
    /// known code wins. For "447911123456" it tries 4479 and 447 before stopping at 44. Input
    /// shorter than four digits starts at its own length.
    /// </summary>
    private static string? MatchCallingCode(string digits)
    {
        for (var length = Math.Min(4, digits.Length); length >= 1; length--)
        {
            var candidate = digits[..length];
            if (CountryNames.ContainsKey(candidate))
                return candidate;
        }

        return null;
    }

    /// <summary>
    /// True only for a non-blank path naming an existing file that is not a reparse point. Any
    /// exception from these checks, such as a malformed path, counts as unusable rather than
    /// failing construction.
    /// </summary>
    private static bool CanUseExternalPrefixDatabase(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        try
        {
            if (!File.Exists(path))
                return false;

            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Keys on the first seven digits, so all numbers sharing them share one cache entry. The lock
    /// is held across the database call, so one slow query blocks other lookups on this instance.
    /// </summary>
    private string? QueryExternalMobilePrefix(string elevenDigits)
    {
        if (!_hasTrustedExternalPrefixDatabase || elevenDigits.Length < 7)
            return null;

        var sevenDigitPrefix = elevenDigits[..7];
        lock (_externalPrefixLock)
        {
            // Read inside the lock because QueryExternalMobilePrefixUncached writes it while this
            // lock is held.
            if (_externalPrefixDatabaseCannotOpen)
                return null;

            // A cached null is returned here too, so a prefix with no row is queried only once
            // until it is evicted.
            if (_externalPrefixCache.TryGetValue(sevenDigitPrefix, out var cached))
                return cached;

            var region = QueryExternalMobilePrefixUncached(sevenDigitPrefix);
            // The result is cached even when the query failed and returned null.
            CacheExternalPrefix(sevenDigitPrefix, region);
            return region;
        }
    }

    /// <summary>
    /// Opens a new read-only, unpooled connection for each uncached prefix and disposes it on
    /// return, so no connection outlives the call.
    /// </summary>
    private string? QueryExternalMobilePrefixUncached(string sevenDigitPrefix)
    {
        try
        {
            // The prefix is bound as an integer parameter rather than as text.
            var value = long.Parse(sevenDigitPrefix, CultureInfo.InvariantCulture);
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = _externalPrefixDatabasePath,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false
            };

            using var connection = new SqliteConnection(builder.ToString());
            connection.Open();
            using var command = connection.CreateCommand();
            // In SQLite, || yields NULL when province or city is NULL. That comes back as DBNull,
            // which the as-string cast below turns into null, the same as a missing row.
            command.CommandText = """
                SELECT province || ' ' || city
                  FROM mobile_prefixes
                 WHERE prefix = $value
                 LIMIT 1
                """;
            command.Parameters.AddWithValue("$value", value);
            // ExecuteScalar returns null when no row matches. Both that and an empty string become
            // null, which callers read as no region.
            var result = command.ExecuteScalar() as string;
            return string.IsNullOrEmpty(result) ? null : result;
        }
        catch
        {
            // Any failure, from opening the file to a missing table or column, disables the
            // database for the rest of this instance's life.
            _externalPrefixDatabaseCannotOpen = true;
            return null;
        }
    }

    /// <summary>
    /// Runs only under _externalPrefixLock. After adding, it removes the oldest queued keys until
    /// the count is back at MaxCachedPrefixResults, so the 4097th distinct prefix evicts the first
    /// one inserted.
    /// </summary>
    private void CacheExternalPrefix(string prefix, string? region)
    {
        _externalPrefixCache[prefix] = region;
        _externalPrefixCacheOrder.Enqueue(prefix);
        // The queue-count guard ends the loop if the queue ever runs empty while the dictionary is
        // still over the limit.
        while (_externalPrefixCache.Count > MaxCachedPrefixResults && _externalPrefixCacheOrder.Count > 0)
            _externalPrefixCache.Remove(_externalPrefixCacheOrder.Dequeue());
    }

    /// <summary>
    /// StripDomesticTrunkPrefix checks these in this order and removes one only when the rest is a
    /// mobile number or starts with 0, or when 00 is followed by 86.
    /// </summary>
    private static readonly string[] TrunkPrefixes = { "00", "11", "12", "010" };

    /// <summary>
    /// The four static tables are built once per process and never modified afterwards, so all
    /// instances share them and read them without locking.
    /// </summary>
    private static readonly Dictionary<string, string> ChinaLandlineCityCodes = BuildChinaLandlineCityCodes();
    private static readonly Dictionary<string, string> CountryNames = BuildCountryNames();
    private static readonly Dictionary<string, string> ChinaMobilePrefixCarriers = BuildChinaMobilePrefixCarriers();
    private static readonly Dictionary<string, string> ChinaServiceShortCodePrefixes = BuildChinaServiceShortCodePrefixes();

    /// <summary>
    /// Later Add calls for a code already present replace its value, so for a repeated code the
    /// last line in this method is what lookups see. ResolveChinaLandline looks keys up as three
    /// characters when the second digit is 1 or 2 and as four otherwise, so a key is found only
    /// when its length follows that rule.
    /// </summary>
    private static Dictionary<string, string> BuildChinaLandlineCityCodes()
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        Add("010", "北京", ref result);
        Add("020", "广州", ref result);
        Add("021", "上海", ref result);
        Add("022", "天津", ref result);
        Add("023", "重庆", ref result);
        Add("024", "沈阳", ref result);
        Add("0311", "石家庄", ref result);
        Add("0312", "保定", ref result);
        Add("0313", "张家口", ref result);
        Add("0314", "承德", ref result);
        Add("0315", "唐山", ref result);
        Add("0316", "廊坊", ref result);
        Add("0317", "沧州", ref result);
        Add("0318", "衡水", ref result);
        Add("0319", "邢台", ref result);
        Add("0310", "邯郸", ref result);
        Add("0335", "秦皇岛", ref result);
        Add("0351", "太原", ref result);
        Add("0352", "大同", ref result);
        Add("0353", "阳泉", ref result);
        Add("0354", "长治", ref result);
        Add("0355", "晋城", ref result);
        Add("0356", "朔州", ref result);
        Add("0357", "晋中", ref result);
        Add("0358", "运城", ref result);
        Add("0359", "临汾", ref result);
        Add("0350", "忻州", ref result);
        Add("0570", "衢州", ref result);
        Add("0571", "杭州", ref result);
        Add("0572", "湖州", ref result);
        Add("0573", "嘉兴", ref result);
        Add("0574", "宁波", ref result);
        Add("0575", "绍兴", ref result);
        Add("0576", "台州", ref result);
        Add("0577", "温州", ref result);
        Add("0578", "丽水", ref result);
        Add("0579", "金华", ref result);
        Add("0580", "舟山", ref result);
        Add("024", "沈阳", ref result);
        Add("027", "武汉", ref result);
        Add("028", "成都", ref result);
        Add("0710", "襄阳", ref result);
        Add("0711", "鄂州", ref result);
        Add("0712", "孝感", ref result);
        Add("0713", "黄冈", ref result);
        Add("0714", "黄石", ref result);
        Add("0715", "咸宁", ref result);
        Add("0716", "荆州", ref result);
        Add("0717", "宜昌", ref result);
        Add("0718", "恩施", ref result);
        Add("0719", "十堰", ref result);
        Add("0722", "随州", ref result);
        Add("0724", "荆门", ref result);
        Add("0725", "天门", ref result);
        Add("0728", "仙桃", ref result);
        Add("0730", "岳阳", ref result);
        Add("0731", "长沙", ref result);
        Add("0733", "湘潭", ref result);
        Add("0734", "衡阳", ref result);
        Add("0735", "郴州", ref result);
        Add("0736", "常德", ref result);
        Add("0737", "益阳", ref result);
        Add("0738", "娄底", ref result);
        Add("0739", "邵阳", ref result);
        Add("0743", "吉首", ref result);
        Add("0744", "张家界", ref result);
        Add("0745", "怀化", ref result);
        Add("0746", "永州", ref result);
        Add("0751", "韶关", ref result);
        Add("0752", "惠州", ref result);
        Add("0753", "梅州", ref result);
        Add("0754", "汕头", ref result);
        Add("0755", "深圳", ref result);
        Add("0756", "珠海", ref result);
        Add("0757", "佛山", ref result);
        Add("0658", "茂名", ref result);
        Add("0660", "汕尾", ref result);
        Add("0662", "阳江", ref result);
        Add("0663", "潮州", ref result);
        Add("0668", "湛江", ref result);
        Add("0750", "江门", ref result);
        Add("0768", "潮州", ref result);
        Add("0769", "东莞", ref result);
        Add("2898", "海口", ref result);
        Add("0898", "三亚", ref result);
        Add("0018", "三沙", ref result);
        Add("0553", "马鞍山", ref result);
        Add("0565", "安庆", ref result);
        Add("0566", "池州", ref result);
        Add("0550", "蚌埠", ref result);
        Add("0551", "合肥", ref result);
        Add("0552", "滁州", ref result);
        Add("0556", "芜湖", ref result);
        Add("0557", "淮北", ref result);
        Add("0558", "淮南", ref result);
        Add("0561", "安庆", ref result);
        Add("0562", "铜陵", ref result);
        Add("0563", "宿州", ref result);
        Add("0564", "黄山", ref result);
        Add("0570", "衢州", ref result);
        Add("0592", "厦门", ref result);
        Add("0591", "福州", ref result);
        Add("0593", "宁德", ref result);
        Add("0594", "莆田", ref result);
        Add("0595", "泉州", ref result);
        Add("0596", "漳州", ref result);
        Add("0597", "龙岩", ref result);
        Add("0598", "三明", ref result);
        Add("025", "南京", ref result);
        Add("0510", "无锡", ref result);
        Add("0511", "镇江", ref result);
        Add("0512", "苏州", ref result);
        Add("0513", "南通", ref result);
        Add("0514", "扬州", ref result);
        Add("0515", "盐城", ref result);
        Add("0516", "徐州", ref result);
        Add("0517", "淮安", ref result);
        Add("0518", "连云港", ref result);
        Add("0519", "常州", ref result);
        Add("0523", "泰州", ref result);
        Add("0527", "宿迁", ref result);
        Add("0531", "济南", ref result);
        Add("0532", "青岛", ref result);
        Add("0533", "淄博", ref result);
        Add("0534", "德州", ref result);
        Add("0535", "烟台", ref result);
        Add("0536", "潍坊", ref result);
        Add("0537", "济宁", ref result);
        Add("0538", "泰安", ref result);
        Add("0539", "临沂", ref result);
        Add("0543", "滨州", ref result);
        Add("0546", "东营", ref result);
        Add("0631", "威海", ref result);
        Add("0632", "枣庄", ref result);
        Add("0633", "日照", ref result);
        Add("0634", "莱芜", ref result);
        Add("0635", "聊城", ref result);
        Add("0623", "白银", ref result);
        Add("0630", "定西", ref result);
        Add("0771", "南宁", ref result);
        Add("0773", "桂林", ref result);
        Add("0770", "柳州", ref result);
        Add("0772", "柳州", ref result);
        Add("0774", "梧州", ref result);
        Add("0775", "玉林", ref result);
        Add("0776", "贵港", ref result);
        Add("0777", "百色", ref result);
        Add("0828", "昆明", ref result);
        Add("0990", "乌鲁木齐", ref result);
        Add("0971", "拉萨", ref result);
        Add("0898", "三亚", ref result);
        Add("0891", "拉萨", ref result);
        Add("0593", "宁德", ref result);
        Add("0455", "伊春", ref result);
        Add("0456", "牡丹江", ref result);
        Add("0451", "哈尔滨", ref result);
        Add("0459", "大庆", ref result);
        Add("0464", "鸡西", ref result);
        Add("0467", "鹤岗", ref result);
        Add("0468", "绥化", ref result);
        Add("0469", "七台河", ref result);
        Add("0470", "呼伦贝尔", ref result);
        Add("0471", "呼和浩特", ref result);
        Add("0472", "包头", ref result);
        Add("0473", "赤峰", ref result);
        Add("0474", "乌兰察布", ref result);
        Add("0475", "通辽", ref result);
        Add("0476", "巴彦淖尔", ref result);
        Add("0477", "鄂尔多斯", ref result);
        Add("0478", "兴安盟", ref result);
        Add("0482", "乌海", ref result);
        Add("0483", "阿拉善盟", ref result);
        Add("0488", "锡林郭勒盟", ref result);
        Add("0857", "咸宁", ref result);
        Add("0859", "红河", ref result);
        Add("0790", "新余", ref result);
        Add("0791", "南昌", ref result);
        Add("0792", "九江", ref result);
        Add("0793", "赣州", ref result);
        Add("0794", "鹰潭", ref result);
        Add("0795", "上饶", ref result);
        Add("0796", "吉安", ref result);
        Add("0798", "景德镇", ref result);
        Add("0799", "萍乡", ref result);
        Add("0951", "咸阳", ref result);
        Add("0953", "延安", ref result);
        Add("0954", "铜川", ref result);
        Add("0951", "西安", ref result);
        Add("0956", "宝鸡", ref result);
        Add("0966", "咸阳", ref result);
        Add("0971", "青海", ref result);
        Add("0951", "西安", ref result);
        Add("0376", "新乡", ref result);
        Add("0375", "平顶山", ref result);
        Add("0373", "新乡", ref result);
        Add("0371", "郑州", ref result);
        Add("0370", "安阳", ref result);
        Add("0372", "安阳", ref result);
        Add("0374", "许昌", ref result);
        Add("0377", "南阳", ref result);
        Add("0378", "开封", ref result);
        Add("0379", "洛阳", ref result);
        Add("0391", "驻马店", ref result);
        Add("0392", "信阳", ref result);
        Add("0393", "漯河", ref result);
        Add("0394", "周口", ref result);
        Add("0395", "商丘", ref result);
        Add("0396", "驻马店", ref result);
        Add("0516", "徐州", ref result);
        Add("0517", "淮安", ref result);
        Add("0518", "连云港", ref result);
        Add("0519", "常州", ref result);
        Add("0520", "宜宾", ref result);
        Add("0527", "宿迁", ref result);
        Add("0528", "南通", ref result);
        Add("0529", "郑州", ref result);
        Add("0530", "安阳", ref result);
        Add("0531", "济南", ref result);
        Add("0532", "青岛", ref result);
        Add("0533", "淄博", ref result);
        Add("0534", "德州", ref result);
        Add("0535", "烟台", ref result);
        Add("0536", "潍坊", ref result);
        Add("0537", "济宁", ref result);
        Add("0538", "泰安", ref result);
        Add("0539", "临沂", ref result);
        Add("0543", "滨州", ref result);
        Add("0546", "东营", ref result);
        Add("0631", "威海", ref result);
        Add("0632", "枣庄", ref result);
        Add("0633", "日照", ref result);
        Add("0634", "莱芜", ref result);
        Add("0635", "聊城", ref result);
        Add("0623", "白银", ref result);
        Add("0630", "定西", ref result);
        Add("0851", "贵阳", ref result);
        Add("0852", "新疆", ref result);
        Add("0853", "港澳台", ref result);
        Add("0854", "西藏", ref result);
        Add("0855", "云南", ref result);
        Add("0856", "广西", ref result);
        Add("0857", "广东", ref result);
        Add("0858", "广州", ref result);
        Add("0859", "深圳", ref result);
        Add("0861", "哈尔滨", ref result);
        Add("0862", "大庆", ref result);
        Add("0863", "哈尔滨", ref result);
        Add("0864", "齐齐哈尔", ref result);
        Add("0865", "嫩江", ref result);
        Add("0866", "北安", ref result);
        Add("0867", "杜尔伯特蒙古族自治县", ref result);
        Add("0868", "大庆", ref result);
        Add("0869", "海伦", ref result);
        Add("0870", "呼和浩特", ref result);
        Add("0871", "昆明", ref result);
        Add("0872", "昭通", ref result);
        Add("0873", "昆明", ref result);
        Add("0874", "通海", ref result);
        Add("0875", "昆明", ref result);
        Add("0876", "昆明", ref result);
        Add("0877", "玉溪", ref result);
        Add("0878", "昆明", ref result);
        Add("0879", "昆明", ref result);
        Add("0881", "成都", ref result);
        Add("0882", "自贡", ref result);
        Add("0883", "德阳", ref result);
        Add("0884", "成都", ref result);
        Add("0885", "绵阳", ref result);
        Add("0886", "成都", ref result);
        Add("0887", "雅安", ref result);
        Add("0888", "德阳", ref result);
        Add("0896", "成都", ref result);
        Add("0897", "成都", ref result);
        Add("0898", "海口", ref result);
        Add("0899", "三亚", ref result);
        Add("0597", "龙岩", ref result);
        Add("0599", "泉州", ref result);
        Add("0731", "长沙", ref result);
        Add("0733", "湘潭", ref result);
        Add("0734", "衡阳", ref result);
        Add("0735", "郴州", ref result);
        Add("0736", "常德", ref result);
        Add("0737", "益阳", ref result);
        Add("0738", "娄底", ref result);
        Add("0739", "邵阳", ref result);
        Add("0743", "吉首", ref result);
        Add("0744", "张家界", ref result);
        Add("0745", "怀化", ref result);
        Add("0746", "永州", ref result);
        Add("0747", "郴州", ref result);
        Add("0748", "常德", ref result);
        Add("0768", "潮州", ref result);
        Add("0769", "东莞", ref result);
        Add("0771", "南宁", ref result);
        Add("0772", "柳州", ref result);
        Add("0773", "桂林", ref result);
        Add("0774", "梧州", ref result);
        Add("0775", "玉林", ref result);
        Add("0776", "贵港", ref result);
        Add("0777", "百色", ref result);
        Add("0778", "河池", ref result);
        Add("0791", "南昌", ref result);
        Add("0792", "九江", ref result);
        Add("0793", "赣州", ref result);
        Add("0794", "鹰潭", ref result);
        Add("0795", "三清山", ref result);
        Add("0796", "吉安", ref result);
        Add("0798", "景德镇", ref result);
        Add("0799", "萍乡", ref result);
        Add("0710", "襄阳", ref result);
        Add("0711", "鄂州", ref result);
        Add("0712", "孝感", ref result);
        Add("0713", "黄冈", ref result);
        Add("0714", "黄石", ref result);
        Add("0715", "咸宁", ref result);
        Add("0716", "荆州", ref result);
        Add("0717", "宜昌", ref result);
        Add("0718", "恩施", ref result);
        Add("0719", "十堰", ref result);
        Add("0722", "随州", ref result);
        Add("0724", "荆门", ref result);
        Add("0725", "天门", ref result);
        Add("0728", "仙桃", ref result);
        Add("0729", "十堰", ref result);
        Add("0755", "深圳", ref result);
        Add("0750", "江门", ref result);
        Add("0751", "韶关", ref result);
        Add("0752", "惠州", ref result);
        Add("0753", "梅州", ref result);
        Add("0754", "汕头", ref result);
        Add("0756", "珠海", ref result);
        Add("0757", "佛山", ref result);
        Add("0758", "肇庆", ref result);
        Add("0759", "湛江", ref result);
        Add("0660", "汕尾", ref result);
        Add("0661", "潮州", ref result);
        Add("0662", "阳江", ref result);
        Add("0663", "潮州", ref result);
        Add("0668", "湛江", ref result);
        Add("0670", "韶关", ref result);
        Add("0771", "南宁", ref result);
        Add("0757", "佛山", ref result);
        Add("0091", "广州", ref result);
        Add("0893", "广州", ref result);
        Add("0871", "昆明", ref result);
        Add("0872", "昭通", ref result);
        Add("0873", "昆明", ref result);
        Add("0874", "通海", ref result);
        Add("0875", "昆明", ref result);
        Add("0876", "昆明", ref result);
        Add("0877", "玉溪", ref result);
        Add("0878", "昆明", ref result);
        Add("0879", "昆明", ref result);
        Add("0871", "昆明", ref result);
        Add("0872", "昭通", ref result);
        Add("0873", "昆明", ref result);
        Add("0874", "通海", ref result);
        Add("0875", "昆明", ref result);
        Add("0876", "昆明", ref result);
        Add("0877", "玉溪", ref result);
        Add("0878", "昆明", ref result);
        Add("0879", "昆明", ref result);
        Add("0871", "昆明", ref result);
        Add("0872", "昭通", ref result);
        Add("0873", "昆明", ref result);
        Add("0874", "通海", ref result);
        Add("0875", "昆明", ref result);
        Add("0876", "昆明", ref result);
        Add("0877", "玉溪", ref result);
        Add("0878", "昆明", ref result);
        Add("0879", "昆明", ref result);
        Add("0510", "无锡", ref result);
        Add("0511", "镇江", ref result);
        Add("0512", "苏州", ref result);
        Add("0513", "南通", ref result);
        Add("0514", "扬州", ref result);
        Add("0515", "盐城", ref result);
        Add("0516", "徐州", ref result);
        Add("0517", "淮安", ref result);
        Add("0518", "连云港", ref result);
        Add("0519", "常州", ref result);
        Add("0523", "泰州", ref result);
        Add("0527", "宿迁", ref result);
        Add("0531", "济南", ref result);
        Add("0532", "青岛", ref result);
        Add("0533", "淄博", ref result);
        Add("0534", "德州", ref result);
        Add("0535", "烟台", ref result);
        Add("0536", "潍坊", ref result);
        Add("0537", "济宁", ref result);
        Add("0538", "泰安", ref result);
        Add("0539", "临沂", ref result);
        Add("0543", "滨州", ref result);
        Add("0546", "东营", ref result);
        Add("0631", "威海", ref result);
        Add("0632", "枣庄", ref result);
        Add("0633", "日照", ref result);
        Add("0634", "莱芜", ref result);
        Add("0635", "聊城", ref result);
        Add("0591", "福州", ref result);
        Add("0592", "厦门", ref result);
        Add("0593", "宁德", ref result);
        Add("0594", "莆田", ref result);
        Add("0595", "泉州", ref result);
        Add("0596", "漳州", ref result);
        Add("0597", "龙岩", ref result);
        Add("0598", "三明", ref result);
        Add("0853", "香港", ref result);
        Add("0852", "澳门", ref result);
        Add("0886", "台北", ref result);
        Add("0831", "日喀则", ref result);
        Add("0891", "拉萨", ref result);
        Add("0895", "拉萨", ref result);
        Add("0896", "成都", ref result);
        Add("0897", "成都", ref result);
        Add("0898", "海口", ref result);
        Add("0899", "三亚", ref result);
        return result;

        // Assigns through the indexer, so a repeated code overwrites instead of throwing as
        // Dictionary.Add would. The ref parameter refers to the same dictionary as result.
        void Add(string code, string city, ref Dictionary<string, string> local) => local[code] = city;
    }

    /// <summary>
    /// MatchCallingCode matches these keys by longest prefix of up to four digits. As in the city
    /// table, a repeated key keeps its last value.
    /// </summary>
    private static Dictionary<string, string> BuildCountryNames()
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        Add("1", "北美地区");
        Add("7", "哈萨克斯坦、俄罗斯联邦");
        Add("20", "开罗，埃及");
        Add("27", "约翰内斯堡，南非");
        Add("30", "雅典，希腊");
        Add("31", "阿姆斯特丹，荷兰");
        Add("32", "布鲁塞尔，比利时");
        Add("33", "巴黎，法国");
        Add("34", "马德里，西班牙");
        Add("36", "布达佩斯，匈牙利");
        Add("30", "雅典，希腊");
        Add("31", "阿姆斯特丹，荷兰");
        Add("32", "布鲁塞尔，比利时");
        Add("33", "巴黎，法国");
        Add("34", "马德里，西班牙");
        Add("36", "布达佩斯，匈牙利");
        Add("39", "罗马，意大利");
        Add("40", "布加勒斯特，罗马尼亚");
        Add("41", "苏黎世，瑞士");
        Add("43", "维也纳，奥地利");
        Add("44", "伦敦，英国");
        Add("45", "哥本哈根，丹麦");
        Add("46", "斯德哥尔摩，瑞典");
        Add("47", "奥斯陆，挪威");
        Add("48", "华沙，波兰");
        Add("49", "法兰克福，德国");
        Add("51", "利马，秘鲁");
        Add("52", "墨西哥城，墨西哥");
        Add("53", "哈瓦那，古巴");
        Add("54", "幸运伊拉谷亚，阿根廷");
        Add("55", "里约热内卢，巴西");
        Add("56", "圣地亚哥，智利");
        Add("57", "波哥大，哥伦比亚");
        Add("58", "卡拉卡斯，委内瑞拉");
        Add("60", "吉隆坡，马来西亚");
        Add("61", "堪培拉，澳大利亚");
        Add("62", "雅加达，印度尼西亚");
        Add("63", "马尼拉，菲律宾");
        Add("64", "惠灵顿，新西兰");
        Add("65", "新加坡，新加坡");
        Add("66", "曼谷，泰国");
        Add("81", "东京，日本");
        Add("82", "首尔，韩国");
        Add("84", "河内，越南");
        // ResolveInternational never reads this entry's text, because code 86 is handed to
        // ResolveChinaNational; the mainland results use the same text as a literal instead.
        Add("86", "北京，中华人民共和国");
        Add("90", "安卡拉，土耳其");
        Add("91", "印度新德里，印度");
        Add("92", "伊斯兰堡，巴基斯坦");
        Add("93", "喀布尔，阿富汗");
        Add("94", "科伦坡，斯里兰卡");
        Add("95", "仰光，缅甸");
        Add("98", "伊朗伊斯兰共和国");
        Add("212", "摩洛哥");
        Add("213", "阿尔及利亚民主共和国");
        Add("216", "突尼斯共和国");
        Add("218", "利比亚");
        Add("220", "冈比亚");
        Add("221", "达喀尔，塞内加尔");
        Add("222", "毛里塔尼亚");
        Add("223", "毛里塔尼亚");
        Add("224", "几内亚");
        Add("225", "象牙海岸");
        Add("226", "布基纳法索");
        Add("227", "尼日尔");
        Add("228", "多哥");
        Add("229", "贝宁");
        Add("230", "毛里求斯");
        Add("231", "自由城，利比里亚");
        Add("232", "塞拉利昂");
        Add("233", "阿克拉，加纳");
        Add("234", "阿布贾，尼日利亚");
        Add("235", "恩贾梅纳，乍得");
        Add("236", "班吉，中非共和国");
        Add("237", "雅温得，喀麦隆");
        Add("238", "佛得角");
        Add("239", "圣多美和普林西比");
        Add("240", "赤道几内亚");
        Add("241", "加蓬");
        Add("242", "布拉柴维尔，刚果共和国");
        Add("243", "金夏沙，刚果民主共和国");
        Add("244", "卢安达，安哥拉");
        Add("245", "比绍，几内亚比绍");
        Add("246", "迭戈加西亚岛，英属印度");
        Add("247", "阿森松");
        Add("248", "塞舌尔");
        Add("249", "喀土穆，苏丹");
        Add("250", "基加利，卢旺达");
        Add("251", "亚的斯亚贝巴，埃塞俄比亚");
        Add("252", "摩加迪沙，索马里");
        Add("253", "吉布提，吉布提");
        Add("254", "内罗毕，肯尼亚");
        Add("255", "达累斯萨拉姆，坦桑尼亚");
        Add("256", "坎帕拉，乌干达");
        Add("257", "布琼布拉，布隆迪");
        Add("258", "马普托，莫桑比克");
        Add("260", "卢萨卡，赞比亚");
        Add("262", "圣格奥尔姆一代尼研究所，留尼旺岛");
        Add("263", "哈拉雷，津巴布韦");
        Add("264", "温得和克，纳米比亚");
        Add("266", "马塞卢，莱索托");
        Add("267", "哈博罗内，博茨瓦纳");
        Add("268", "姆巴巴内，斯威士兰");
        Add("269", "莫罗尼，科摩罗");
        Add("290", "安蒂斯科尔纳");
        Add("291", "阿斯马拉，厄立特里亚");
        Add("297", "阿鲁巴岛");
        Add("298", "法罗群岛");
        Add("299", "格陵兰");
        Add("350", "直布罗陀");
        Add("351", "里斯本，葡萄牙");
        Add("352", "卢森堡");
        Add("356", "瓦莱塔，马耳他");
        Add("357", "塞浦路斯");
        Add("370", "维尔纽斯，立陶宛");
        Add("371", "里加，拉脱维亚");
        Add("372", "塔林，爱沙尼亚");
        Add("373", "基希讷乌，摩尔多瓦共和国");
        Add("376", "安道尔");
        Add("380", "基辅，乌克兰");
        Add("385", "萨格勒布，克罗地亚");
        Add("386", "卢布尔雅那，斯洛文尼亚");
        Add("387", "萨拉热窝，波斯尼亚－黑塞哥维那共和国");
        Add("389", "斯科普里，马其顿共和国");
        Add("420", "布拉格，捷克共和国");
        Add("421", "布拉迪斯拉发，斯洛伐克");
        Add("422", "布拉格");
        Add("424", "工作站，意大利");
        Add("425", "工作站，意大利");
        Add("500", "斯坦利港，福克兰群岛（马尔维纳斯）");
        Add("501", "伯利兹城，伯利兹");
        Add("502", "危地马拉城，危地马拉");
        Add("503", "圣萨尔瓦多，萨尔瓦多");
        Add("504", "特古西加尔巴，洪都拉斯");
        Add("505", "马拉瓜，尼加拉瓜");
        Add("506", "圣何塞，哥斯达黎加");
        Add("507", "巴拿马城，巴拿马");
        Add("508", "圣皮埃尔，格陵兰，圣皮埃尔和密克隆群岛");
        Add("509", "太子港，海地");
        Add("535", "国际任务 XNM359 同步服务");
        Add("588", "蒂蒂，马来西亚");
        Add("590", "瓜德罗普岛");
        Add("591", "拉巴斯，玻利维亚");
        Add("592", "乔治敦，圭亚那");
        Add("593", "基多，厄瓜多尔");
        Add("594", "库鲁，法属圭亚那");
        Add("595", "亚松森，巴拉圭");
        Add("596", "马提尼克");
        Add("597", "帕拉马里博，苏里南");
        Add("598", "蒙得维的亚，乌拉圭");
        Add("599", "威廉斯塔德，荷属安的列斯");
        Add("670", "帝力，东帝汶");
        Add("672", "帝力，东帝汶");
        Add("673", "文莱");
        Add("674", "雅加尔，瑙鲁");
        Add("675", "莫尔斯比港，巴布亚新几内亚");
        Add("676", "努库阿洛法，汤加");
        Add("677", "霍尼亚拉，所罗门群岛");
        Add("678", "维拉港，瓦努阿图");
        Add("679", "苏瓦，斐济");
        Add("680", "科罗尔，帕劳");
        Add("681", "瓦利斯群岛和富图纳群岛");
        Add("682", "阿瓦鲁阿，库克群岛");
        Add("683", "阿洛菲港，纽埃岛岛");
        Add("684", "公瓦努阿族");
        Add("685", "阿皮亚，萨摩亚");
        Add("686", "塔拉瓦，基里巴斯共和国");
        Add("687", "努美亚，新喀里多尼亚");
        Add("688", "冯富纳，图瓦卢");
        Add("689", "帕皮提，法属波利尼西亚");
        Add("690", "阿塔宫，托克劳");
        Add("850", "平壤，朝鲜");
        // ResolveInternational gives 852, 853 and 886 the ChinaGeographic kind, but their text
        // here is still used as the region and display label.
        Add("852", "香港");
        Add("853", "澳门特别行政区");
        Add("855", "金边，柬埔寨");
        Add("856", "万象，老挝人民民主共和国");
        Add("870", "国际移动用户识别码（IMSI），全球语音组");
        Add("878", "国际移动用户识别码（IMSI），全球语音组");
        Add("880", "达卡，孟加拉国");
        Add("886", "台北，中国台湾省");
        Add("960", "马累，马尔代夫");
        Add("961", "贝鲁特，黎巴嫩");
        Add("962", "安曼，约旦");
        Add("963", "大马士革，叙利亚");
        Add("964", "巴格达，伊拉克");
        Add("965", "科威特城，科威特");
        Add("966", "利雅得，沙特阿拉伯");
        Add("967", "萨那，也门");
        Add("968", "国际电信联盟（ITU），阿曼");
        Add("969", "国际电信联盟");
        Add("970", "国际电信联盟");
        Add("971", "阿布扎比/迪拜，阿尔沙尔加/阿尔库尼耶/阿吉曼/拉阿远/富查伊拉/乌姆阿尔基万/联合酋长国");
        Add("972", "特拉维夫，以色列");
        Add("973", "麦纳麦，巴林");
        Add("974", "多哈，卡塔尔");
        Add("975", "廷布，不丹");
        Add("976", "乌兰巴托，蒙古");
        Add("977", "加德满都，尼泊尔");
        Add("979", "世界服务");
        Add("991", "特拉斯补克松，特拉斯补克松");
        Add("992", "杜尚别，塔吉克斯坦");
        Add("993", "阿什哈巴德，土库曼斯坦");
        Add("994", "巴库，阿塞拜疆");
        Add("995", "格鲁吉亚");
        Add("996", "比什凯克，吉尔吉斯斯坦");
        Add("997", "国际电信联盟");
        Add("998", "塔什干，乌兹别克斯坦");
        Add("999", "国际电信联盟");
        return result;

        void Add(string code, string country) => result[code] = country;
    }

    /// <summary>
    /// Maps three-digit mobile prefixes to carrier names. A prefix missing here makes
    /// ResolveChinaMobile return an unresolved result even for a well-formed number, and
    /// MobileCarrier consults any four-digit key first.
    /// </summary>
    private static Dictionary<string, string> BuildChinaMobilePrefixCarriers()
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        Add("134", "中国移动");
        Add("135", "中国移动");
        Add("136", "中国移动");
        Add("137", "中国移动");
        Add("138", "中国移动");
        Add("139", "中国移动");
        Add("147", "中国移动");
        Add("148", "中国移动");
        Add("150", "中国移动");
        Add("151", "中国移动");
        Add("152", "中国移动");
        Add("157", "中国移动");
        Add("158", "中国移动");
        Add("159", "中国移动");
        Add("172", "中国移动");
        Add("178", "中国移动");
        Add("182", "中国移动");
        Add("183", "中国移动");
        Add("184", "中国移动");
        Add("187", "中国移动");
        Add("188", "中国移动");
        Add("195", "中国移动");
        Add("197", "中国移动");
        Add("198", "中国移动");
        Add("130", "中国联通");
        Add("131", "中国联通");
        Add("132", "中国联通");
        Add("140", "中国联通");
        Add("145", "中国联通");
        Add("146", "中国联通");
        Add("155", "中国联通");
        Add("156", "中国联通");
        Add("166", "中国联通");
        Add("167", "中国联通");
        Add("171", "中国联通");
        Add("175", "中国联通");
        Add("176", "中国联通");
        Add("185", "中国联通");
        Add("186", "中国联通");
        Add("196", "中国联通");
        Add("133", "中国电信");
        Add("149", "中国电信");
        Add("153", "中国电信");
        Add("162", "中国电信");
        Add("165", "中国电信");
        Add("173", "中国电信");
        Add("174", "中国电信");
        Add("177", "中国电信");
        Add("180", "中国电信");
        Add("181", "中国电信");
        Add("189", "中国电信");
        Add("191", "中国电信");
        Add("193", "中国电信");
        Add("199", "中国电信");
        return result;

        // Indexer assignment, so a repeated prefix keeps its last carrier instead of throwing.
        void Add(string prefix, string carrier) => result[prefix] = carrier;
    }

    /// <summary>
    /// Keys for ResolveDomestic, which requires the whole digit string to match exactly. A repeated
    /// code keeps its last description.
    /// </summary>
    private static Dictionary<string, string> BuildChinaServiceShortCodePrefixes()
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        Add("10009", "公共服务短号");
        Add("10219", "金融服务短号");
        Add("95013", "95开头短号");
        Add("95588", "95开头短号");
        Add("95562", "95开头短号");
        Add("95175", "95开头短号");
        Add("95025", "95开头短号");
        Add("95017", "95开头短号");
        Add("95568", "95开头短号");
        Add("95202", "95开头短号");
        Add("95270", "95开头短号");
        Add("95533", "95开头短号");
        Add("95311", "95开头短号");
        Add("95525", "95开头短号");
        Add("95500", "95开头短号");
        Add("95555", "95开头短号");
        Add("95588", "95开头短号");
        return result;

        void Add(string code, string description) => result[code] = description;
    }
}
