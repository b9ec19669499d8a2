using System.Collections.Generic;

namespace WeChatDecrypt.Recovery.Core.Qq;

/// <summary>
/// Structured result of a <c>40800</c> message body: the recognised kind, the rendered
/// content, the element types seen in the body and the first media reference found.
/// </summary>
public sealed record QqParsedContent(
    QqMessageKind Kind,
    string Content,
    IReadOnlyList<int> SegmentTypes,
    QqMediaInfo? Media = null)
{
    /// <summary>
    /// The <c>localType</c> this body maps onto: image → 3, voice → 34, video → 43,
    /// sticker → 47, file/app-json/forward/red-packet → 49 (<see cref="QqMessageKind.File"/>,
    /// <see cref="QqMessageKind.AppJson"/>, <see cref="QqMessageKind.Forward"/> and
    /// <see cref="QqMessageKind.RedPacket"/> are all the <c>49</c> family),
    /// <see cref="QqMessageKind.GrayTip"/> → 10000 (<c>SYSTEM</c>).
    /// </summary>
    public int ToMessageType() => MessageTypeOf(Kind);

    /// <c>localType</c> for a body <see cref="QqMessageKind"/>; <c>1</c> (text) for the
    /// unrecognised/mixed tail.
    public static int MessageTypeOf(QqMessageKind kind) => kind switch
    {
        QqMessageKind.Image => 3,
        QqMessageKind.Voice => 34,
        QqMessageKind.Video => 43,
        QqMessageKind.Sticker => 47,
        QqMessageKind.File => 49,
        QqMessageKind.AppJson => 49,
        QqMessageKind.Forward => 49,
        QqMessageKind.RedPacket => 49,
        QqMessageKind.GrayTip => 10000,
        _ => 1,
    };
}
