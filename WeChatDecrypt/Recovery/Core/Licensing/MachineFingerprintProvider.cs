/*
 * Derives a per-machine identifier by joining four registry values from HKEY_LOCAL_MACHINE with
 * '|' and hashing the result with SHA-256 into 64 lowercase hex characters. GetShortMachineHash
 * passes that through LicenseCodec.NormalizeMachineHash to get the 32-character form that license
 * payloads carry. A registry value that cannot be read contributes an empty string, so a hash is
 * still produced.
 */
using System.Security.Cryptography;
using Microsoft.Win32;

namespace WeChatDecrypt.Recovery.Core.Licensing;

public static class MachineFingerprintProvider
{
    public static string GetMachineFingerprintHash()
    {
        string raw = string.Join("|",
            ReadRegistry(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductId"),
            ReadRegistry(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid"),
            ReadRegistry(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString"),
            ReadRegistry(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "Identifier"));
        // Any change to the joined values, their order or the separator changes the hash and so
        // stops existing codes from matching this machine.
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(raw))).ToLowerInvariant();
    }

    /// <summary>返回 <see cref="GetMachineFingerprintHash"/> 前 32 个小写 hex（与
    /// <see cref="LicenseCodec.NormalizeMachineHash"/> 的归一化保持一致）供授权/激活
    /// 链路统一使用，避免调用方各自切长度、口径漂移。</summary>
    public static string GetShortMachineHash()
        => LicenseCodec.NormalizeMachineHash(GetMachineFingerprintHash());

    private static string ReadRegistry(string subKey, string valueName)
    {
        // On non-Windows systems every value is empty, so all such machines hash the same joined
        // string.
        if (!OperatingSystem.IsWindows())
        {
            return string.Empty;
        }
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(subKey);
            // A missing key or value becomes an empty string through the null-conditional chain,
            // and surrounding whitespace is trimmed.
            return key?.GetValue(valueName)?.ToString()?.Trim() ?? string.Empty;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }
}
