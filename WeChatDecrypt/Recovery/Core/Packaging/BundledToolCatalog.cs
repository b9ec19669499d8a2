namespace WeChatDecrypt.Recovery.Core.Packaging;

/// <summary>The catalog of redistributable recovery tools.</summary>
public static class BundledToolCatalog
{
    /// <summary>The fixed public catalog. Do not derive tool definitions from archive contents.</summary>
    public static IReadOnlyList<BundledToolDescriptor> All { get; } =
    [
        new(
            id: "sqlcipher",
            purpose: "Full SQLite database reading and protected write-back",
            executableName: "sqlcipher.exe",
            requiredInBasePackage: true,
            environmentVariable: "WECHAT_RECOVERY_SQLCIPHER_PATH",
            licenses: ["LICENSE.txt", "LICENSE-3RD-PARTY.txt"]),
        new(
            id: "zstd",
            purpose: "WeChat 4.x V1CP zstd fixed-dictionary decompression",
            executableName: "zstd.exe",
            requiredInBasePackage: false,
            environmentVariable: "WECHAT_RECOVERY_ZSTD_PATH",
            licenses: ["LICENSE.txt"],
            recommendedCompanionFiles: ["zlibwapi.dll"]),
        new(
            id: "git",
            purpose: "Opaque SQLCipher projection commit and rebase history",
            executableName: "git.exe",
            requiredInBasePackage: false,
            environmentVariable: "WECHAT_RECOVERY_GIT_PATH",
            licenses: ["LICENSE.txt"]),
        new(
            id: "winrar",
            purpose: "Supported RAR5 archive writing",
            executableName: "Rar.exe",
            requiredInBasePackage: false,
            environmentVariable: "WECHAT_RECOVERY_RAR_PATH",
            licenses: ["license.txt"],
            companionExecutables: ["UnRAR.exe"]),
        new(
            id: "7zip",
            purpose: "7z and additional format archive writing",
            executableName: "7z.exe",
            requiredInBasePackage: false,
            environmentVariable: "WECHAT_RECOVERY_7Z_PATH",
            licenses: ["License.txt"],
            recommendedCompanionFiles: ["7z.dll", "7z.so", "7zr.exe"]),
        new(
            id: "bandizip",
            purpose: "Optional Bandizip command-line archive writing",
            executableName: "Bandizip.exe",
            requiredInBasePackage: false,
            environmentVariable: "WECHAT_RECOVERY_BANDIZIP_PATH",
            licenses: ["Bandizip License Agreement.txt"]),
        new(
            id: "extmem",
            purpose: "Sparse 2 GiB memory-map materialization",
            executableName: "extmem.exe",
            requiredInBasePackage: false,
            environmentVariable: "WECHAT_RECOVERY_EXTMEM_PATH",
            licenses: ["BILIO-MIT-LICENSE.txt"]),
    ];
}
