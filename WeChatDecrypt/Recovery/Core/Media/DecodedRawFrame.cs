namespace WeChatDecrypt.Recovery.Core.Media;

/// <summary>解码并转换后的 BGRA32 画面。</summary>
public sealed record DecodedRawFrame(int Width, int Height, byte[] Bgra32);
