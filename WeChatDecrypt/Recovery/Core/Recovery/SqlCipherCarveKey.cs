/*
 * Holds a labelled 32-byte AES-256 key for carving, checked when it is built. ToString shows the
 * label but never the key bytes.
 */
namespace WeChatDecrypt.Recovery.Core.Recovery;

public sealed class SqlCipherCarveKey
{
    public SqlCipherCarveKey(string label, ReadOnlyMemory<byte> encKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(label);
        if (encKey.Length != 32)
            throw new ArgumentOutOfRangeException(
                nameof(encKey), encKey.Length, "AES-256 key must be exactly 32 bytes.");

        Label = label;
        EncKey = encKey;
    }

    public string Label { get; }

    public ReadOnlyMemory<byte> EncKey { get; }

    public override string ToString() => $"SqlCipherCarveKey {{ Label = {Label}, EncKey = [REDACTED] }}";
}
