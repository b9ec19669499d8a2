/*
 * Holds a first frame's declared size together with its Annex B HEVC stream.
 */
namespace WeChatDecrypt.Recovery.Core.Media;

public sealed record WxgfPreviewFrame(int Width, int Height, byte[] HevcAnnexB);
