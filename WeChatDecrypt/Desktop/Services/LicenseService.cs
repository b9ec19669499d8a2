/*
 * Loads, verifies and activates a signed license, and exposes its status, expiry, serial and
 * granted modules for status text and module gating. Both Load and Activate go through Validate,
 * which checks the ECDSA signature against the configured public key, then the product id, then
 * the machine hash, then the expiry date, and writes the outcome into the shared properties. Load
 * only reads the persisted file. Activate writes a code to that file only when it validates as
 * Active. The machine hash and today's date come from delegates that default to the machine
 * fingerprint and the local clock.
 */
using System.IO;
using System.Security.Cryptography;
using Records;
using WeChatDecrypt.Recovery.Core.Licensing;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>授权激活结果: 是否成功、激活后的授权状态与展示文案。</summary>
public sealed record LicenseActivationResult(bool Succeeded, LicenseStatus Status, string Message);

/// <summary>
/// M5 · 签名授权状态机。
/// 闸门验签 (<see cref="LicenseCodec.TryValidate"/>) + 机器绑定
/// (<see cref="MachineFingerprintProvider.GetShortMachineHash"/>) 在此汇合。
/// 边界: 过期 / 机器指纹不符 ⇒ 不可用 (模块未授权 = false)。
/// </summary>
public sealed class LicenseService
{
    /// <summary>
    /// Activate writes the trimmed code to this path and Load reads it back.
    /// </summary>
    private readonly string _licenseFilePath;
    /// <summary>
    /// Imported into a new ECDsa instance on every Validate call.
    /// </summary>
    private readonly string _publicKeyPem;
    private readonly Func<string> _shortMachineHashProvider;
    /// <summary>
    /// Callers can pass fixed values here in place of the real fingerprint and clock.
    /// </summary>
    private readonly Func<DateOnly> _todayProvider;

    public LicenseService(
        string licenseFilePath,
        string publicKeyPem,
        Func<string>? shortMachineHashProvider = null,
        Func<DateOnly>? todayProvider = null)
    {
        _licenseFilePath = licenseFilePath;
        _publicKeyPem = publicKeyPem;
        _shortMachineHashProvider = shortMachineHashProvider
            ?? MachineFingerprintProvider.GetShortMachineHash;
        // Uses local time, so a license whose expiry date equals today stays Active for the whole
        // of that day, because Validate only rejects ExpiresOn < today.
        _todayProvider = todayProvider ?? (() => DateOnly.FromDateTime(DateTime.Now));
    }

    /// <summary>
    /// Uses the license file name inside the data directory and the release public key, with the
    /// real fingerprint and clock.
    /// </summary>
    public static LicenseService CreateDefault()
    {
        return new LicenseService(
            Path.Combine(DataPaths.GetDataDirectory(), LicenseCodec.LicenseFileName),
            ReleasePublicKey.Pem);
    }

    /// <summary>
    /// Set only by Load and Validate; before the first Load it holds the enum's default value.
    /// </summary>
    public LicenseStatus Status { get; private set; }
    public DateOnly? ExpiresOn { get; private set; }
    public string? Serial { get; private set; }

    /// <summary>M5: 授权授予的产品模块 id 集合 (只读); 不可用 ⇒ null。</summary>
    public IReadOnlyList<string>? LicensedModules { get; private set; }

    public bool IsActive => Status == LicenseStatus.Active;

    /// <summary>
    /// M5: 某产品模块是否被当前授权计划授予。
    /// 闸门: 与 <see cref="IsActive"/> 同一「不可用 ⇒ 全模块不可用」语义
    /// (过期 / 机器指纹不符 ModuleLicensed = false); 再按计划 ⊆ 检查模块清单。
    /// </summary>
    public bool IsModuleLicensed(string moduleId) =>
        IsActive && ProductShell.IsModuleIncludedInPlan(LicensedModules, moduleId);

    /// <summary>M5: 许可状态展示文案。</summary>
    public string StatusText => Status switch
    {
        LicenseStatus.Active => $"授权版 · 有效期至 {ExpiresOn:yyyy-MM-dd}",
        LicenseStatus.Expired => $"授权已过期 ({ExpiresOn:yyyy-MM-dd}) · 演示模式",
        LicenseStatus.MachineMismatch => "授权与本机不匹配 · 演示模式",
        _ => "演示模式 · 未激活",
    };

    /// <summary>M5: 演示品水印 (非活跃时)。</summary>
    public string DemoWatermark => IsActive ? string.Empty : "DEMO · 未激活";

    /// <summary>
    /// M5: 将演示品水印追加到一段状态行文案 (非活跃时追加 " · " + 水印; 活跃原样)。
    /// 闸门: 仅标识, 不否决任何能力。
    /// </summary>
    public string AppendStatusWatermark(string statusLine)
        => IsActive ? statusLine : $"{statusLine} · {DemoWatermark}";

    /// <summary>读取并验证持久化授权。</summary>
    public void Load()
    {
        // Resets everything first so a missing or unreadable file leaves NotActivated with no
        // expiry, serial or modules left over from an earlier load.
        Status = LicenseStatus.NotActivated;
        ExpiresOn = null;
        Serial = null;
        LicensedModules = null;

        string? code;
        try
        {
            if (!File.Exists(_licenseFilePath))
            {
                return;
            }

            code = File.ReadAllText(_licenseFilePath);
        }
        catch (Exception)
        {
            // Any read failure is swallowed and the reset state stands.
            return;
        }

        // Validate stores its result in the properties, so the returned status is not needed here.
        _ = Validate(code);
    }

    public LicenseActivationResult Activate(string code)
    {
        // Validation replaces the in-memory state even for a rejected code; the saved file is left
        // unchanged.
        var status = Validate(code);
        switch (status)
        {
            case LicenseStatus.Active:
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_licenseFilePath)!);
                    // The file is written only for codes that validate as Active.
                    File.WriteAllText(_licenseFilePath, code.Trim());
                }
                catch (Exception ex)
                {
                    // The returned result reports failure, but Status stays Active in memory for
                    // this session.
                    return new LicenseActivationResult(false, Status,
                        $"授权校验通过, 但保存失败: {ex.Message}");
                }

                return new LicenseActivationResult(true, Status, $"授权激活成功 · 有效期至 {ExpiresOn:yyyy-MM-dd}");
            case LicenseStatus.Expired:
                return new LicenseActivationResult(false, Status, $"授权已过期 ({ExpiresOn:yyyy-MM-dd})");
            case LicenseStatus.MachineMismatch:
                return new LicenseActivationResult(false, Status, "授权与本机不匹配");
            default:
                return new LicenseActivationResult(false, Status, "授权无效 · 已保持演示模式");
        }
    }

    private LicenseStatus Validate(string code)
    {
        LicenseCodec.LicensePayload? payload;
        LicenseCodec.ValidationResult result;
        try
        {
            // The key is disposed after each call; a PEM import or validation exception yields
            // NotActivated.
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(_publicKeyPem);
            result = LicenseCodec.TryValidate(code, ecdsa, out payload);
        }
        catch (Exception)
        {
            Status = LicenseStatus.NotActivated;
            return Status;
        }

        // A bad signature result, a missing payload or a different product id all clear the state.
        if (result != LicenseCodec.ValidationResult.Ok || payload is null
            || payload.ProductId != LicenseCodec.ProductId)
        {
            Status = LicenseStatus.NotActivated;
            ExpiresOn = null;
            Serial = null;
            LicensedModules = null;
            return Status;
        }

        // Stored before the machine and expiry checks, so Expired and MachineMismatch messages can
        // still show the expiry date.
        ExpiresOn = payload.ExpiresOn;
        Serial = payload.Serial;
        // The normalized module string is split on commas, so "a,b" gives two module ids; a null
        // result leaves LicensedModules null.
        LicensedModules = LicenseCodec.NormalizeModules(payload.Modules)?.Split(',');

        // The local hash is normalized and compared case-insensitively with the hash as stored in
        // the payload.
        var machineOk = string.Equals(
            payload.MachineHash,
            LicenseCodec.NormalizeMachineHash(_shortMachineHashProvider()),
            StringComparison.OrdinalIgnoreCase);

        // The machine check comes first, so an expired license used on another machine reports
        // MachineMismatch.
        if (!machineOk)
        {
            Status = LicenseStatus.MachineMismatch;
        }
        else if (payload.ExpiresOn < _todayProvider())
        {
            Status = LicenseStatus.Expired;
        }
        else
        {
            Status = LicenseStatus.Active;
        }

        return Status;
    }
}
