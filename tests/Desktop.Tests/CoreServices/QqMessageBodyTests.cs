using System.Text;
using WeChatDecrypt.Recovery.Core.Qq;
using Xunit;

namespace Desktop.Tests.CoreServices;

/// <summary>
/// QQ NT message bodies (protobuf segments under field 40800) are read into text, media
/// references and their kind. The labels shown for media are hidden text, so only kinds, text and
/// media fields are compared.
/// </summary>
public sealed class QqMessageBodyTests
{
    private static byte[] Bytes(int field, byte[] value)
    {
        var output = new List<byte>();
        QqProtobuf.WriteTag(output, field, 2);
        QqProtobuf.WriteVarint(output, (ulong)value.Length);
        return [.. output, .. value];
    }

    /// <summary>One 40800 segment of the given element type with its length-delimited fields.</summary>
    private static byte[] Segment(int type, params (int Field, byte[] Value)[] fields)
    {
        var inner = new List<byte>();
        QqProtobuf.WriteTag(inner, 45002, 0);
        QqProtobuf.WriteVarint(inner, (ulong)type);
        foreach (var (field, value) in fields) inner.AddRange(Bytes(field, value));
        return Bytes(40800, [.. inner]);
    }

    private static byte[] Text(string text) => Encoding.UTF8.GetBytes(text);

    [Fact]
    public void BodiesAreReadIntoTextImageAndMixedKinds()
    {
        var md5 = Enumerable.Range(1, 16).Select(value => (byte)value).ToArray();
        var image = Segment(2, (45402, Text("photo.jpg")), (45406, md5));

        var text = QqMsgBodyParser.Parse([.. Segment(1, (45101, Text("hello "))), .. Segment(1, (45101, Text("world")))]);
        var picture = QqMsgBodyParser.Parse(image);
        var mixed = QqMsgBodyParser.Parse([.. image, .. Segment(1, (45101, Text("caption")))]);

        Assert.Equal((QqMessageKind.Text, "hello world"), (text.Kind, text.Content));
        Assert.Equal([1, 1], text.SegmentTypes);
        Assert.Equal(QqMessageKind.Image, picture.Kind);
        Assert.Equal(("0102030405060708090a0b0c0d0e0f10", "photo.jpg"), (picture.Media!.Md5, picture.Media.FileName));
        Assert.Equal(3, picture.ToMessageType());
        Assert.Equal(QqMessageKind.Mixed, mixed.Kind);
        Assert.Contains("caption", mixed.Content);
        Assert.Equal(QqMessageKind.Unknown, QqMsgBodyParser.Parse([]).Kind);
    }
}
