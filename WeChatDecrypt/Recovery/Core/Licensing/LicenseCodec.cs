/*
 * Builds and checks offline license codes. Issue serializes a payload to pipe-separated UTF-8 text
 * and signs it with ECDSA over SHA-256. It appends a fixed 64-byte signature, Base32-encodes the
 * result and inserts a dash every four characters. TryValidate reverses these steps: Base32Decode
 * skips dashes and whitespace, TrySplitCode takes the last 64 bytes as the signature, the public
 * key verifies the rest, and only then does TryParsePayload rebuild the record. Issuer and
 * verifier share NormalizeMachineHash and NormalizeModules so that signed bytes and parsed fields
 * agree, while product and machine matching stay with the caller.
 */
using System.Security.Cryptography;
using System.Text;

namespace WeChatDecrypt.Recovery.Core.Licensing;

/// <summary>
/// 无服务端自校验卡密编码/解码。
/// 签发端（编码+私钥签名）与桌面端（解码+公钥验证）共用，
/// 保证两端编码字段顺序与边界一致。
/// <para>
/// 载荷为 UTF-8 文本 <c>FormatVersion|productId|serial|expDate|hwidHash[|modules=...]</c>，
/// 其后接 64 字节 ECDSA（SHA-256）签名，整体以 Base32 编码，每 4 位以连字符分组。
/// </para>
/// </summary>
public static class LicenseCodec
{
    /// <summary>加密卡密当前格式版本。</summary>
    public const string FormatVersion = "WCD1";

    /// <summary>桌面端产品标识。</summary>
    public const string ProductId = "WCDESKTOP";
    public const string LicenseFileName = "license.dat";

    /// <summary>签名段长度（IEEE-P1363 定长 r||s）。</summary>
    private const int SignatureLength = 64;
    /// <summary>
    /// Exact character count of the machine field in a serialized payload; TryParsePayload rejects
    /// any other length, so a hash normalized to fewer than 32 characters gives a code that can be
    /// issued but never parses.
    /// </summary>
    private const int MachineHashLength = 32;
    /// <summary>
    /// Marker that the optional sixth payload field must start with; without it the sixth field is
    /// rejected as malformed.
    /// </summary>
    private const string ModulesClaimPrefix = "modules=";
    // Base32 字母表（RFC 4648）。
    private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>载荷载体（不含签名）。</summary>
    public sealed record LicensePayload(
        string ProductId,
        string Serial,
        DateOnly ExpiresOn,
        string MachineHash,
        string? Modules = null);

    /// <summary>
    /// Ok means the signature verified and the payload parsed; Malformed covers undecodable text, a
    /// blob too short to hold a signature, a verify call that throws, or a payload that fails
    /// parsing; BadSignature means the bytes decoded but the key rejected them.
    /// </summary>
    public enum ValidationResult
    {
        Ok,
        Malformed,
        BadSignature,
    }

    /// <summary>将硬件指纹哈希归一化为最多 32 个小写字符。</summary>
    public static string NormalizeMachineHash(string machineFingerprintHash)
    {
        // Blank or null input collapses to an empty string rather than throwing.
        if (string.IsNullOrWhiteSpace(machineFingerprintHash))
        {
            return string.Empty;
        }

        string normalized = machineFingerprintHash.Trim().Replace(Resources.Messages.x(), string.Empty);
        // Keeps only the first 32 characters, so a 64-character SHA-256 hex string shrinks to its
        // leading half, and lowercases both branches so comparisons are case-free.
        if (normalized.Length > MachineHashLength)
        {
            return normalized.Substring(0, MachineHashLength).ToLowerInvariant();
        }
        return normalized.ToLowerInvariant();
    }

    /// <summary>签发卡密：返回带连字符分组的 Base32 码（客户端拿公钥验证）。</summary>
    public static string Issue(LicensePayload payload, ECDsa privateKey)
    {
        byte[] data = SerializePayload(payload);
        // SignData hashes the serialized bytes with SHA-256 itself, so the same bytes must be
        // passed to VerifyData on the checking side.
        byte[] sigDer = privateKey.SignData(data, HashAlgorithmName.SHA256);
        // .NET returns the fixed-width r||s form from SignData by default, which is kept as is;
        // any other length is treated as DER and rebuilt into 64 bytes so the split at decode time
        // stays at a fixed offset.
        byte[] sig = sigDer.Length == SignatureLength ? sigDer : PadToLength(sigDer, SignatureLength);

        // Signature goes after the payload because TrySplitCode always takes the trailing 64 bytes
        // as the signature.
        byte[] blob = new byte[data.Length + sig.Length];
        Buffer.BlockCopy(data, 0, blob, 0, data.Length);
        Buffer.BlockCopy(sig, 0, blob, data.Length, sig.Length);

        return GroupDashes(Base32Encode(blob));
    }

    /// <summary>
    /// 校验签名并解出载荷。
    /// 调用方仍负责校验 <see cref="LicensePayload.ProductId"/> 与硬件匹配。
    /// </summary>
    public static ValidationResult TryValidate(string code, ECDsa publicKey,
        out LicensePayload? payload)
    {
        payload = null;
        // Decoding failure or a blob of 64 bytes or fewer is reported as Malformed, not
        // BadSignature.
        if (!TrySplitCode(code, out byte[] data, out byte[] sig))
        {
            return ValidationResult.Malformed;
        }

        bool sigOk;
        try
        {
            // Verification runs on the raw payload bytes before any parsing, so fields are only
            // read from text the key has accepted.
            sigOk = publicKey.VerifyData(data, sig, HashAlgorithmName.SHA256);
        }
        catch (CryptographicException)
        {
            return ValidationResult.Malformed;
        }
        if (!sigOk)
        {
            return ValidationResult.BadSignature;
        }

        // A correctly signed payload can still fail here, for example a machine field that is not
        // 32 hex digits; payload stays null in that case.
        if (!TryParsePayload(data, out payload))
        {
            return ValidationResult.Malformed;
        }

        return ValidationResult.Ok;
    }

    /// <summary>
    /// 不验签直接读载荷。
    /// <b>禁止</b>借此读出的任何字段做安全判定——过期日/产品必须走
    /// <see cref="TryValidate"/> 再取载荷。
    /// </summary>
    public static bool TryReadPayloadUnsafe(string code, out LicensePayload? payload)
    {
        payload = null;
        // Uses the same split and parse as TryValidate but discards the signature bytes unchecked.
        return TrySplitCode(code, out byte[] data, out _) && TryParsePayload(data, out payload);
    }

    /// <summary>将载荷编码为待签名字节。格式 version|productId|serial|expDate|hwidHash，
    /// 有模块声明时追加 <c>|modules=...</c>。</summary>
    public static byte[] SerializePayload(LicensePayload payload)
    {
        // Field order and the pipe separator must match TryParsePayload exactly, since the
        // signature covers these bytes verbatim.
        string body = string.Join("|",
            FormatVersion,
            payload.ProductId,
            payload.Serial,
            payload.ExpiresOn.ToString("yyyyMMdd"),
            NormalizeMachineHash(payload.MachineHash));
        // The modules field is only written when at least one non-empty module survives
        // normalization, so a null, blank or all-comma value yields a five-field payload.
        string? normalizedModules = NormalizeModules(payload.Modules);
        if (normalizedModules is not null)
        {
            body += "|" + ModulesClaimPrefix + normalizedModules;
        }
        return Encoding.UTF8.GetBytes(body);
    }

    /// <summary>
    /// Splits on commas, trims, drops empties, lowercases and removes duplicates while keeping
    /// first-seen order; for example " PDF, export,pdf,," becomes "pdf,export", and a result with
    /// no entries is null.
    /// </summary>
    public static string? NormalizeModules(string? modules)
    {
        if (string.IsNullOrWhiteSpace(modules))
        {
            return null;
        }

        string[] normalized = modules
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(item => item.ToLowerInvariant())
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        return normalized.Length == 0 ? null : string.Join(',', normalized);
    }

    private static bool TrySplitCode(string code, out byte[] data, out byte[] sig)
    {
        data = sig = [];
        // Null, empty or whitespace codes are rejected before decoding.
        if (string.IsNullOrWhiteSpace(code))
        {
            return false;
        }

        byte[]? blob = Base32Decode(code);
        // A blob must be longer than 64 bytes so that at least one payload byte precedes the
        // signature.
        if (blob is null || blob.Length <= SignatureLength)
        {
            return false;
        }

        // Everything before the last 64 bytes is payload; for a 100-byte blob that is bytes 0–35,
        // and the signature is bytes 36–99.
        int dataLength = blob.Length - SignatureLength;
        data = blob[..dataLength];
        sig = blob[dataLength..];
        return true;
    }

    /// <summary>解析 5 段载荷；可选第 6 段必须是 <c>modules=</c> 模块声明，否则判为格式错误。</summary>
    private static bool TryParsePayload(byte[] data, out LicensePayload? payload)
    {
        payload = null;

        string text;
        try
        {
            text = Encoding.UTF8.GetString(data);
        }
        catch (DecoderFallbackException)
        {
            return false;
        }

        // Split on the pipe means a serial or product containing a pipe would add fields and fail
        // the 5-or-6 count check.
        string[] parts = text.Split('|');
        // Requires the version tag to match exactly, a non-empty product, a non-blank serial, an
        // invariant yyyyMMdd expiry and a 32-character machine field.
        if (parts.Length is not (5 or 6)
            || parts[0] != FormatVersion
            || parts[1].Length == 0
            || parts[1].Contains('|')
            || string.IsNullOrWhiteSpace(parts[2])
            || !DateOnly.TryParseExact(parts[3], "yyyyMMdd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out DateOnly expDate)
            || parts[4].Length != MachineHashLength)
        {
            return false;
        }

        // Every machine character must be a hex digit in either case; it is lowercased when the
        // record is built.
        foreach (char c in parts[4])
        {
            if (!Uri.IsHexDigit(c))
            {
                return false;
            }
        }

        string? modules = null;
        if (parts.Length == 6)
        {
            // The sixth field is only accepted as a module claim; any other sixth value makes the
            // whole payload invalid.
            if (!parts[5].StartsWith(ModulesClaimPrefix, StringComparison.Ordinal))
            {
                return false;
            }

            modules = NormalizeModules(parts[5][ModulesClaimPrefix.Length..]);
            // A claim such as "modules=" or "modules=,," normalizes to null and is rejected
            // instead of being treated as no modules.
            if (modules is null)
            {
                return false;
            }
        }

        payload = new LicensePayload(
            parts[1],
            parts[2],
            expDate,
            parts[4].ToLowerInvariant(),
            modules);
        return true;
    }

    /// <summary>
    /// Inserts a dash before every fourth character after the first; "ABCDEFGHIJ" becomes
    /// "ABCD-EFGH-IJ".
    /// </summary>
    private static string GroupDashes(string s)
    {
        var sb = new StringBuilder(s.Length + s.Length / 4);
        for (int i = 0; i < s.Length; i++)
        {
            if (i > 0 && i % 4 == 0)
            {
                sb.Append('-');
            }
            sb.Append(s[i]);
        }
        return sb.ToString();
    }
    /// <summary>
    /// Emits 5 bits per character, most significant bits first, without '=' padding; a single byte
    /// 0xFF becomes "74".
    /// </summary>
    public static string Base32Encode(byte[] data)
    {
        var sb = new StringBuilder((data.Length + 4) / 5 * 8);
        int buffer = 0;
        int bufferLength = 0;
        foreach (byte b in data)
        {
            // Bits are shifted in from the right; older bits beyond those still pending are masked
            // off when read, so they never reach the output.
            buffer = buffer << 8 | b;
            bufferLength += 8;
            while (bufferLength >= 5)
            {
                bufferLength -= 5;
                sb.Append(Base32Alphabet[buffer >> bufferLength & 0x1F]);
            }
        }

        // 尾部剩余位左移对齐补零。
        if (bufferLength > 0)
        {
            // Pads the leftover bits on the right with zeros: after 0xFF the 3 remaining bits 111
            // become 11100, which is index 28, '4'.
            sb.Append(Base32Alphabet[buffer << 5 - bufferLength & 0x1F]);
        }
        return sb.ToString();
    }

    /// <summary>大小写不敏感的 Base32 解码；跳过连字符、空白与填充符，其它非字母表字符直接判空。</summary>
    public static byte[]? Base32Decode(string text)
    {
        int buffer = 0;
        int bufferLength = 0;
        using var output = new MemoryStream((text.Length / 8 + 1) * 5);
        foreach (char charCode in text)
        {
            char c = char.ToUpperInvariant(charCode);
            if (c == '-' || char.IsWhiteSpace(c) || c == '=')
            {
                continue;
            }

            // Any character outside the alphabet, such as '0', '1' or '8', makes the whole code
            // undecodable.
            int value = Base32Alphabet.IndexOf(c);
            if (value < 0)
            {
                return null;
            }

            buffer = buffer << 5 | value;
            bufferLength += 5;
            // Each time 8 bits are available one byte is written; decoding "74" gives 31 then
            // 31<<5|28 = 1020 with 10 bits, so 1020>>2 = 255 is written and the last 2 padding
            // bits are dropped.
            if (bufferLength >= 8)
            {
                bufferLength -= 8;
                output.WriteByte((byte)((buffer >> bufferLength) & 0xFF));
            }
        }
        return output.ToArray();
    }

    // ------------------------------------------------------------------
    // ECDSA 签名工具（DER SEQUENCE → IEEE-P1363 定长 r||s）
    // ------------------------------------------------------------------

    private static byte[] PadToLength(byte[] der, int length)
    {
        // 解析 DER 整数对，转换为固定宽度的 r/s 字节。
        int offset = 2; // SEQUENCE tag + length
        // A length byte with the high bit set is long form, and its low bits give how many extra
        // length bytes to skip before the first INTEGER.
        if ((der[1] & 0x80) != 0)
        {
            offset += der[1] & 0x7F;
        }

        // r and s are read in order, with the shared offset advanced past each one.
        byte[] r = ReadDerInteger(ref offset);
        byte[] s = ReadDerInteger(ref offset);

        int halfSize = length / 2;
        byte[] fixedSig = new byte[length];
        // Each integer is right-aligned in its 32-byte half, so a 31-byte r starts at offset 1 and
        // byte 0 stays zero.
        Buffer.BlockCopy(r, 0, fixedSig, halfSize - r.Length, r.Length);
        Buffer.BlockCopy(s, 0, fixedSig, length - s.Length, s.Length);
        return fixedSig;

        byte[] ReadDerInteger(ref int position)
        {
            if (der[position] != 0x02)
            {
                throw new CryptographicException("期望 DER INTEGER。");
            }

            // Reads only a single-byte length, which is enough for integers of this size.
            int integerLength = der[position + 1];
            position += 2;
            // Strips leading zero bytes added as sign padding, always keeping at least one byte; a
            // 33-byte r starting with 0x00 becomes 32 bytes.
            while (integerLength > 1 && der[position] == 0)
            {
                position++;
                integerLength--;
            }

            byte[] value = new byte[integerLength];
            Buffer.BlockCopy(der, position, value, 0, integerLength);
            position += integerLength;
            return value;
        }
    }
}
