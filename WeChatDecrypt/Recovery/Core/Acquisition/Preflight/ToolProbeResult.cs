namespace WeChatDecrypt.Recovery.Core.Acquisition.Preflight;

/// <summary>
/// 工具探测结果。
/// Represents whether a required executable can be resolved.
/// </summary>
public sealed record ToolProbeResult(bool Found, string? ResolvedPath, string? MissingDetail = null);
