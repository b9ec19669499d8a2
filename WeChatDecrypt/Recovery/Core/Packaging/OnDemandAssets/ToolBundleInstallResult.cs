/*
 * Holds the outcome of a bundle install: a success flag plus an optional folder, executable path
 * and message.
 */
namespace WeChatDecrypt.Recovery.Core.Packaging.OnDemandAssets;

public sealed record ToolBundleInstallResult(
    bool Succeeded,
    string? InstalledDirectory = null,
    string? ExecutablePath = null,
    string? Message = null);
