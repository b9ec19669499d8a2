/*
 * Reads a file's key material from its Manifest.db metadata: the NSKeyedArchiver property list of
 * the file record, whose EncryptionKey holds 4 bytes of protection class (little-endian) followed
 * by the wrapped file key. The record's ProtectionClass, when present, names the class.
 */
using App.NtfsStreams;

namespace WeChatDecrypt.Recovery.Core.IosBackup;

internal static class KeyBlobParser
{
    internal static KeyedBlob Parse(byte[] fileMetadataBlob)
    {
        ArgumentNullException.ThrowIfNull(fileMetadataBlob);
        PlistValue root = PlistReader.Parse(fileMetadataBlob);
        if (!root.TryGet("$objects", out PlistValue objectsValue) || objectsValue.Kind != PlistKind.Array
            || !root.TryGet("$top", out PlistValue top) || !top.TryGet("root", out PlistValue rootRef)
            || rootRef.Kind != PlistKind.Uid)
        {
            throw new FormatException("The file metadata is not a keyed archive.");
        }

        IReadOnlyList<PlistValue> objects = objectsValue.AsArray();
        PlistValue record = Resolve(objects, rootRef);
        if (!record.TryGet("EncryptionKey", out PlistValue keyRef) || keyRef.Kind == PlistKind.Null)
        {
            throw new FormatException("The file metadata has no EncryptionKey.");
        }

        PlistValue keyObject = Resolve(objects, keyRef);
        if (keyObject.Kind == PlistKind.Dictionary && keyObject.TryGet("NS.data", out PlistValue inner))
        {
            keyObject = Resolve(objects, inner);
        }

        if (keyObject.Kind != PlistKind.Data || keyObject.AsData().Length <= 4)
        {
            throw new FormatException("The file EncryptionKey is not a wrapped key.");
        }

        byte[] data = keyObject.AsData();
        int keyIndex = record.TryGet("ProtectionClass", out PlistValue protection) && protection.Kind == PlistKind.Integer
            ? (int)protection.AsInteger()
            : BitConverter.ToInt32(data, 0);
        return new KeyedBlob(keyIndex, data[4..]);
    }

    private static PlistValue Resolve(IReadOnlyList<PlistValue> objects, PlistValue value)
    {
        if (value.Kind != PlistKind.Uid)
        {
            return value;
        }

        ulong index = value.AsUid();
        if (index >= (ulong)objects.Count)
        {
            throw new FormatException("The keyed archive has a reference out of range.");
        }

        return objects[(int)index];
    }
}
