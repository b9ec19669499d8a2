/*
 * Runs a fixed set of read-only checks for one acquisition mode (Android over ADB, iPhone through
 * ideviceinfo, HarmonyOS over HDC) and folds the results into a single report. Every system query
 * goes through the injected IDevicePreflightProbe; the engine only turns probe results into
 * PreflightCheckItem values, each carrying a status, a detail text, a remediation title, repair
 * steps and a quick-fix kind. Each mode first checks its command-line tool and then lists devices.
 * Android and HarmonyOS list devices only when the tool path resolved, while iOS lists them
 * regardless. Each mode ends by checking the output folder against its own free-space thresholds.
 * The overall status is the worst item status, and the summary text is built from the Blocked and
 * Warning counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WeChatDecrypt.Recovery.Core.Acquisition.Preflight;

/// <summary>发现前只读取证依据与回退选择的确定性检查引擎。</summary>
public sealed class DevicePreflightEngine
{
    private const long OneGiB = 1073741824L;

    /// <summary>
    /// Shared repair-step lists. The same array instance is handed to every item that uses it, so
    /// several items in one report can reference one list.
    /// </summary>
    private static readonly string[] AdbMissingSteps =
    {
        "选择“发现前检测”自带的 platform-tools，或选择自己安装的 adb 后再刷新。",
        "确认 adb.exe 可以通过真实卷路径访问；不要依赖 TMP/TEMP 中的 8.3 短路径。",
        "完成后再次刷新；工具可用不等于设备已连接、已信任或已授权。",
    };

    private static readonly string[] IosMissingToolSteps =
    {
        "使用“发现前检测”重新解包随软件内置的 iOS/Apple 工具到用户目录。",
        "如果仍缺少工具，请重新安装或校验当前取证软件版本内置的工具完整性。",
        "完成后再次刷新；工具可用不等于设备已连接、已信任或已授权。",
    };

    private static readonly string[] AppleServiceSteps =
    {
        "如已安装 Apple 支持工具，请先通过可信方式修复其原厂服务，避免降级旧版 Windows 工具。",
        "设备连接后保持解锁；iOS 再次弹出“信任此电脑”或开发者信任提示时明确允许。",
        "Apple 官方说明见“获取与 iPhone、iPad 或 iPod touch 兼容的 Apple 支持工具”。",
    };

    private static readonly string[] IosUsbAuthorizationSteps =
    {
        "解锁 iPhone 后选择“信任此电脑”，并按需要输入 iPhone 密码或完成 Face ID/Touch ID 验证。",
        "保持 USB 连接与电脑唤醒；不要绕过或自动点击系统授权界面。",
        "完成后重新扫描，确认 Apple Mobile Device 服务、USB 数据线与盘符访问均可用。",
        "如系统提示短暂等待，请打开 iPhone 照片 App 并保持解锁后重试。",
    };

    private static readonly string[] AndroidNoDeviceSteps =
    {
        "使用原装或认证、支持数据传输的 USB 数据线直连 Windows；不要使用仅能充电的线缆。",
        "在 Android 上打开开发者选项中的 USB 调试；MIUI/HyperOS 设备还需按厂商提示开启 USB 调试（安全设置）。",
        "连接后把手机保持解锁，并在“允许 USB 调试吗？”提示中选择“允许”。",
        "避免让 Windows 或 ADB 自动杀掉空闲进程；设备重新枚举后再扫描。",
    };

    private static readonly string[] AndroidUnauthorizedSteps =
    {
        "解锁 Android 手机，并从通知栏或额外通知提示中允许 USB 调试。",
        "如果没有提示，请拔插数据线后重新扫描；必要时在开发者选项撤销 USB 调试授权后重试。",
        "必要时重启 ADB 服务并保留默认 5037 端口（允许 5038；adb.exe 监听本地增量写入端),避免多个 ADB 守护进程争抢端口。",
    };

    private static readonly string[] HdcMissingSteps =
    {
        "官方鸿蒙兼容命令行工具 hdc 非本软件自带组件；建议在检测页中点击“手动下载 hdc”，并使用华为开发者联盟 SDK Command-line Tools 的 Windows 包（Micro Civet 或 DevEco Studio 附带 SDK 内的 toolchains）。",
        "若已安装 DevEco Studio，也可使用其所附命令行工具（toolchains\\hdc.exe）；在检测页手动选择 hdc 并刷新。",
        "下载前请确认 SDK 许可协议；快速收集不会下载、安装或替换此类第三方工具。",
    };

    /// <summary>检测用探针。</summary>
    private readonly IDevicePreflightProbe m_probe;

    /// <summary>创建可注入工具存在、ADB/HDC/libimobiledevice 连接与磁盘空间结果的引擎。</summary>
    /// <param name="probe">真实系统探针或测试替身。</param>
    public DevicePreflightEngine(IDevicePreflightProbe probe)
    {
        // A null probe is rejected here, so every later method can call m_probe without checking
        // it.
        m_probe = probe ?? throw new ArgumentNullException(nameof(probe));
    }

    /// <summary>生成当前取证模式的只读检查报告，磁盘探针只报告容量，不把系统返回值当作证据来源。</summary>
    public Task<DevicePreflightReport> EvaluateAsync(
        DevicePreflightProfile profile,
        string outputRoot,
        bool includeOptionalScrcpy = true,
        CancellationToken cancellationToken = default)
    {
        // Passes no guard facts, so Android mode adds neither the ADB process conflict item nor
        // the ASCII staging item.
        return EvaluateAsync(profile, outputRoot, includeOptionalScrcpy, null, cancellationToken);
    }

    /// <summary>
    /// Main entry point. guardFacts holds facts gathered by the caller and is read only by the
    /// Android checks; the other modes ignore it.
    /// </summary>
    public async Task<DevicePreflightReport> EvaluateAsync(
        DevicePreflightProfile profile,
        string outputRoot,
        bool includeOptionalScrcpy,
        PreflightGuardFacts? guardFacts,
        CancellationToken cancellationToken = default)
    {
        var items = new List<PreflightCheckItem>();

        // Each branch appends its items in a fixed order. An unknown profile value throws before
        // any probe is called.
        switch (profile)
        {
            case DevicePreflightProfile.AndroidUsb:
                await AddAndroidChecksAsync(items, outputRoot, includeOptionalScrcpy, guardFacts, cancellationToken).ConfigureAwait(false);
                break;
            case DevicePreflightProfile.IosDirect:
                await AddIosChecksAsync(items, outputRoot, cancellationToken).ConfigureAwait(false);
                break;
            case DevicePreflightProfile.HarmonyHdc:
                await AddHarmonyChecksAsync(items, outputRoot, cancellationToken).ConfigureAwait(false);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(profile), profile, "不受支持的检测模式。");
        }

        // Worst status wins: any Blocked item makes the report Blocked, otherwise any Warning
        // makes it Warning, otherwise Ready. OptionalMissing counts as neither, so a missing
        // scrcpy alone still gives Ready. Example: items Ready, Warning and OptionalMissing give
        // Warning.
        var status = items.Any(item => item.Status == PreflightCheckStatus.Blocked)
            ? PreflightCheckStatus.Blocked
            : items.Any(item => item.Status == PreflightCheckStatus.Warning)
                ? PreflightCheckStatus.Warning
                : PreflightCheckStatus.Ready;

        var blockingCount = items.Count(item => item.Status == PreflightCheckStatus.Blocked);
        var warningCount = items.Count(item => item.Status == PreflightCheckStatus.Warning);
        // Picks one of four texts from the two counts. Example: 1 Blocked and 2 Warning items
        // select the first text, which reports both numbers. Blocked with 0 warnings omits the
        // warning count.
        var summary = status == PreflightCheckStatus.Blocked
            ? warningCount > 0
                ? $"发现 {blockingCount} 项必需检查未通过，另有 {warningCount} 项需要注意；按列出的动作处理后再刷新。"
                : $"发现 {blockingCount} 项必需检查未通过；按列出的动作处理后再刷新。"
            : warningCount > 0
                ? $"发现 {warningCount} 项需要注意；可按建议处理后重新检测。"
                : "检测通过；连接、输出空间与必需工具均已可用。";

        // The item list is wrapped read-only. The timestamp is taken in UTC after all probes have
        // finished.
        return new DevicePreflightReport(profile, status, summary, items.AsReadOnly(), DateTimeOffset.UtcNow);
    }

    private async Task AddAndroidChecksAsync(List<PreflightCheckItem> items, string outputRoot, bool includeOptionalScrcpy, PreflightGuardFacts? guardFacts, CancellationToken cancellationToken)
    {
        var adbProbe = m_probe.ProbeTool("adb");
        // A tool counts as ready only when it was found and its resolved path is not blank. A
        // Found result with an empty path is treated as missing, which is what makes the
        // null-forgiving path passed below hold.
        var adbReady = adbProbe.Found && !string.IsNullOrWhiteSpace(adbProbe.ResolvedPath);
        items.Add(adbReady
            ? Ready("ADB", "第三方工具", $"已发现真实 adb.exe：{adbProbe.ResolvedPath}")
            : Blocked(
                "ADB",
                "第三方工具",
                "未发现可用的 adb.exe。",
                "选择或安装 adb 后刷新",
                AdbMissingSteps,
                PreflightQuickFixKind.InstallAdbTool));

        // Devices are listed only through a resolved adb. Without it, a Blocked device row is
        // still added, so the report always has a device entry whose remedy points back to
        // installing adb.
        if (adbReady)
        {
            var devices = await m_probe.ProbeAdbDevicesAsync(adbProbe.ResolvedPath!, cancellationToken).ConfigureAwait(false);
            items.Add(AddAdbDevicesCheck(devices));
        }
        else
        {
            items.Add(Blocked("Android 设备", "USB", "由于 ADB 不可用，无法判断设备连接与授权状态。", "选择或安装 adb 后刷新", AdbMissingSteps, PreflightQuickFixKind.InstallAdbTool));
        }

        // Android thresholds: below 1 GiB is Blocked and below 4 GiB is a Warning. HarmonyOS uses
        // the same pair, while iOS asks for 2 GiB and 8 GiB.
        items.Add(AddOutputDirectoryCheck(m_probe.ProbeOutputDirectory(outputRoot), 4L * 1024 * 1024 * 1024, 1024L * 1024 * 1024, "采集产物输出目录"));

        // scrcpy is optional. When it is missing, the item gets OptionalMissing, which never
        // changes the overall status.
        if (includeOptionalScrcpy)
        {
            var scrcpyProbe = m_probe.ProbeTool("scrcpy");
            items.Add(scrcpyProbe.Found && !string.IsNullOrWhiteSpace(scrcpyProbe.ResolvedPath)
                ? Ready("scrcpy", "可选工具", $"已发现真实 scrcpy.exe：{scrcpyProbe.ResolvedPath}")
                : new PreflightCheckItem(
                    "scrcpy",
                    "可选工具",
                    PreflightCheckStatus.OptionalMissing,
                    "未发现可用的 scrcpy.exe；该工具为可选辅助工具。",
                    "安装或手动选择 scrcpy",
                    new[] { "这是辅助调试工具。", "当前若仅执行结构化采集，可在取得合法授权后继续。" },
                    PreflightQuickFixKind.InstallScrcpyTool));
        }

        // The conflict item appears only when the caller supplied a conflict report. The property
        // pattern binds it only when it is not null.
        if (guardFacts?.AdbConflicts is { } conflicts)
        {
            items.Add(AddAdbProcessConflictCheck(conflicts));
        }

        // A warning is added only when the ASCII fallback was actually used and its root is
        // usable. A fallback that is not usable adds no item here.
        if (guardFacts?.StagingRoot is { } stagingRoot && stagingRoot.UsedAsciiFallback && stagingRoot.IsUsable)
        {
            items.Add(AddAsciiStagingRootCheck(stagingRoot));
        }
    }

    private static PreflightCheckItem AddAdbProcessConflictCheck(AdbProcessConflictReport conflicts)
    {
        // An unfinished scan gives a Warning rather than Ready, because the absence of other adb
        // daemons was not confirmed.
        if (!conflicts.Completed)
        {
            return new PreflightCheckItem(
                "ADB 进程冲突",
                "旁路检查",
                PreflightCheckStatus.Warning,
                "ADB 进程冲突扫描未完成，无法确认是否存在其他 adb 守护进程。",
                "扫描未完成时需人工复核",
                AdbConflictSteps(),
                PreflightQuickFixKind.None);
        }

        if (!conflicts.HasConflict)
        {
            return Ready("ADB 进程冲突", "旁路检查", "未发现与本软件冲突的 ADB 进程。");
        }

        // For a detected conflict, the detail text is taken as-is from the report's Advice.
        return new PreflightCheckItem(
            "ADB 进程冲突",
            "旁路检查",
            PreflightCheckStatus.Warning,
            conflicts.Advice,
            "结束冲突进程后重新刷新",
            AdbConflictSteps(),
            PreflightQuickFixKind.None);
    }

    private static PreflightCheckItem AddAsciiStagingRootCheck(AsciiStagingRoot stagingRoot)
    {
        // The location suffix is appended only for a non-empty RootPath. A null or empty path
        // leaves the reason text alone.
        var location = stagingRoot.RootPath is { Length: > 0 }
            ? "（已启用的 ASCII 临时根目录：" + stagingRoot.RootPath + "）"
            : string.Empty;
        return new PreflightCheckItem(
            "非 ASCII 临时路径",
            "环境卫生",
            PreflightCheckStatus.Warning,
            stagingRoot.Reason + location,
            "建议将输出目录选择为 ASCII 路径后重跑，以获得稳定的可重复取证流程。",
            AsciiFallbackSteps(),
            PreflightQuickFixKind.ChooseOutputDirectory);
    }

    /// <summary>
    /// Returns a new array on every call, so each item gets its own copy of these steps.
    /// </summary>
    private static IReadOnlyList<string> AsciiFallbackSteps()
    {
        return new[]
        {
            "选择一个全 ASCII 的用户目录或外置证据盘目录作为采集输出。",
            "确认目标目录具备足够磁盘空间与表格读写权限。",
            "刷新检查后重新执行采集流程。",
        };
    }

    private static PreflightCheckItem AddAdbDevicesCheck(AdbDevicesProbeResult probe)
    {
        // The order of the cases decides the result. First, a listing that did not execute gives a
        // Warning. Next come unauthorized devices (Blocked), then offline devices (Blocked), then
        // online devices (Ready), and finally a Warning when nothing is listed. Example: one
        // online and one unauthorized device gives Blocked, because the unauthorized count is
        // tested before the online count.
        if (!probe.Executed)
        {
            return new PreflightCheckItem(
                "Android 设备",
                "USB",
                PreflightCheckStatus.Warning,
                Prefix("ADB 未能列出设备。", probe.ErrorSummary),
                "重启 ADB 服务并重新扫描",
                AndroidUnauthorizedSteps,
                PreflightQuickFixKind.RestartAdbServer);
        }

        if (probe.UnauthorizedCount > 0)
        {
            return new PreflightCheckItem(
                "Android 设备",
                "USB",
                PreflightCheckStatus.Blocked,
                $"{probe.UnauthorizedCount} 台设备尚未授权 USB 调试；授权前不能继续读取。",
                "按步骤授权 Android 设备后重新扫描",
                AndroidUnauthorizedSteps,
                PreflightQuickFixKind.ShowUsbDebugSteps);
        }

        if (probe.OfflineCount > 0)
        {
            return new PreflightCheckItem(
                "Android 设备",
                "USB",
                PreflightCheckStatus.Blocked,
                $"{probe.OfflineCount} 台设备处于离线状态，不能继续采集。",
                "重启 ADB 服务并重新扫描",
                AndroidUnauthorizedSteps,
                PreflightQuickFixKind.RestartAdbServer);
        }

        if (probe.OnlineCount > 0)
        {
            return Ready(
                "Android 设备",
                "USB",
                $"发现 {probe.OnlineCount} 台在线设备：{Summarize(probe.DeviceSummaries)}");
        }

        // Reached when the listing ran but reported no online, offline or unauthorized device.
        // This is only a Warning, and any error summary is appended.
        return new PreflightCheckItem(
            "Android 设备",
            "USB",
            PreflightCheckStatus.Warning,
            Prefix("未发现已连接的 Android 设备。", probe.ErrorSummary),
            "按步骤检查线缆、USB 调试与系统授权",
            AndroidNoDeviceSteps,
            PreflightQuickFixKind.RestartAdbServer);
    }

    private async Task AddHarmonyChecksAsync(List<PreflightCheckItem> items, string outputRoot, CancellationToken cancellationToken)
    {
        var hdcProbe = m_probe.ProbeTool("hdc");
        // Same readiness rule as adb: the tool must be found and have a non-blank resolved path.
        var hdcReady = hdcProbe.Found && !string.IsNullOrWhiteSpace(hdcProbe.ResolvedPath);
        items.Add(hdcReady
            ? Ready("HDC", "鸿蒙工具", $"已发现真实 hdc.exe：{hdcProbe.ResolvedPath}")
            : Blocked("HDC", "鸿蒙工具", "未发现可用的 hdc.exe。", "检测到 hdc 后再进行鸿蒙连接检测", HdcMissingSteps, PreflightQuickFixKind.OpenHdcDownloadPage));

        if (hdcReady)
        {
            var targets = await m_probe.ProbeHdcTargetsAsync(hdcProbe.ResolvedPath!, cancellationToken).ConfigureAwait(false);
            items.Add(AddHdcTargetsCheck(targets));
        }
        else
        {
            // Unlike the Android fallback, this Blocked row keeps the default quick fix None.
            items.Add(Blocked("HDC 目标", "USB", "由于 HDC 不可用，无法判断设备连接与授权状态。", "选择或安装 hdc 后刷新", HdcMissingSteps));
        }

        items.Add(AddOutputDirectoryCheck(m_probe.ProbeOutputDirectory(outputRoot), 4L * 1024 * 1024 * 1024, 1024L * 1024 * 1024, "采集产物输出目录"));
    }

    private static PreflightCheckItem AddHdcTargetsCheck(HdcTargetsProbeResult probe)
    {
        // HDC has only two outcomes: Ready when the listing ran and found at least one online
        // target, otherwise a Warning. The detail text depends on whether the listing executed at
        // all.
        if (probe.Executed && probe.OnlineCount > 0)
        {
            return Ready(
                "HDC 目标",
                "USB",
                $"发现 {probe.OnlineCount} 个在线鸿蒙目标：{Summarize(probe.TargetSummaries)}");
        }

        return new PreflightCheckItem(
            "HDC 目标",
            "USB",
            PreflightCheckStatus.Warning,
            probe.Executed
                ? "未发现已连接且已授权的鸿蒙目标；请按步骤检查线缆、开发者模式、USB 调试与 hdc 授权。"
                : Prefix("HDC 当前无法枚举目标。", probe.ErrorSummary),
            "按步骤检查开发者模式与 HDC 授权后重新扫描",
            HdcMissingSteps,
            PreflightQuickFixKind.None);
    }

    private async Task AddIosChecksAsync(List<PreflightCheckItem> items, string outputRoot, CancellationToken cancellationToken)
    {
        // The tool readiness rule matches adb and hdc. When the probe supplied a missing-detail
        // text, it is appended in parentheses.
        var toolProbe = m_probe.ProbeTool("ideviceinfo");
        var toolReady = toolProbe.Found && !string.IsNullOrWhiteSpace(toolProbe.ResolvedPath);
        items.Add(toolReady
            ? Ready("libimobiledevice", "第三方工具", $"已发现真实 ideviceinfo.exe：{toolProbe.ResolvedPath}")
            : Blocked(
                "libimobiledevice",
                "第三方工具",
                string.IsNullOrEmpty(toolProbe.MissingDetail)
                    ? "未发现可用的 iOS 诊断工具。"
                    : "未发现可用的 iOS 诊断工具（" + toolProbe.MissingDetail + "）。",
                "准备 iOS 诊断工具后刷新",
                IosMissingToolSteps,
                PreflightQuickFixKind.InstallIosTools));

        // The environment probe runs even when the tool is missing, with a possibly null or blank
        // path, so the Apple service and device rows are always present.
        var environment = await m_probe.ProbeIosEnvironmentAsync(toolProbe.ResolvedPath, cancellationToken).ConfigureAwait(false);
        items.Add(AddAppleServiceCheck(environment));
        items.Add(AddIosDeviceCheck(environment));

        items.Add(AddOutputDirectoryCheck(m_probe.ProbeOutputDirectory(outputRoot), 8L * 1024 * 1024 * 1024, 2L * 1024 * 1024 * 1024, "采集产物输出目录"));
    }

    private static PreflightCheckItem AddAppleServiceCheck(IosEnvironmentProbeResult environment)
    {
        // The service check has three outcomes. Known and running gives Ready, known but stopped
        // gives Blocked, and an unknown state gives only a Warning.
        if (environment.AppleServiceKnown && environment.AppleServiceRunning)
        {
            return Ready("Apple 服务", "Windows 支持", "Apple Mobile Device 服务正在运行，可连接 iPhone。");
        }

        if (environment.AppleServiceKnown)
        {
            return Blocked(
                "Apple 服务",
                "Windows 支持",
                "Apple Mobile Device 服务未运行；请按 Apple 支持步骤检查连接与驱动。",
                "检查 Apple Mobile Device 服务",
                AppleServiceSteps,
                PreflightQuickFixKind.CheckAppleService);
        }

        return new PreflightCheckItem(
            "Apple 服务",
            "Windows 支持",
            PreflightCheckStatus.Warning,
            "本次未读取服务状态；连接步骤仍会继续，如扫描失败请再检查 Apple Mobile Device。",
            "可重新扫描；必要时安装 Apple 支持工具",
            AppleServiceSteps,
            PreflightQuickFixKind.DownloadAppleDriver);
    }

    private static PreflightCheckItem AddIosDeviceCheck(IosEnvironmentProbeResult environment)
    {
        // Ready needs at least one connected device and a trusted count covering all of them.
        // Example: 2 connected with 2 trusted is Ready, while 2 connected with 1 trusted falls to
        // the Blocked case below.
        if (environment.ConnectedCount > 0 && environment.TrustedCount >= environment.ConnectedCount)
        {
            return Ready(
                "iOS 设备",
                "USB",
                $"发现 {environment.ConnectedCount} 台已连接 iPhone，连接与信任状态可继续：{Summarize(environment.DeviceSummaries)}");
        }

        if (environment.ConnectedCount > 0)
        {
            // A negative trusted count is clamped to 0. Example: 2 connected with trusted -1
            // reports 2 untrusted instead of 3.
            var untrusted = environment.ConnectedCount - Math.Max(0, environment.TrustedCount);
            return new PreflightCheckItem(
                "iOS 设备",
                "USB",
                PreflightCheckStatus.Blocked,
                $"发现 {environment.ConnectedCount} 台 iPhone，其中 {untrusted} 台尚未通过信任检查。",
                "解锁 iPhone、完成“信任此电脑”后重新扫描",
                IosUsbAuthorizationSteps,
                PreflightQuickFixKind.ShowIphoneTrustSteps);
        }

        // Zero connected devices, or a non-positive count, gives only a Warning with the error
        // summary appended when one is present.
        return new PreflightCheckItem(
            "iOS 设备",
            "USB",
            PreflightCheckStatus.Warning,
            Prefix("未发现已连接的 iPhone。", environment.ErrorSummary),
            "按步骤检查数据线、解锁状态、信任记录与电脑唤醒",
            IosUsbAuthorizationSteps,
            PreflightQuickFixKind.None);
    }

    private static PreflightCheckItem AddOutputDirectoryCheck(
        OutputDirectoryProbeResult probe,
        long recommendedFreeBytes,
        long minimumFreeBytes,
        string outputLabel)
    {
        // The checks run in a fixed order. A protected folder is Blocked, an unconfigured one is a
        // Warning, and a folder with unknown free space is a Warning. After that, space below the
        // minimum is Blocked, space below the recommended amount is a Warning, and anything else
        // is Ready. Protection is tested first, so a protected folder is rejected even if it also
        // counts as not configured.
        if (probe.IsProtected)
        {
            return new PreflightCheckItem(
                "输出目录",
                "磁盘空间",
                PreflightCheckStatus.Blocked,
                string.IsNullOrEmpty(probe.RejectReason)
                    ? "输出目录书写保护，不能写入。"
                    : $"输出目录书写保护，不能写入（{probe.RejectReason}）。",
                "选择另一目录",
                AsciiFallbackSteps(),
                PreflightQuickFixKind.ChooseOutputDirectory);
        }

        if (!probe.IsConfigured)
        {
            return new PreflightCheckItem(
                "输出目录",
                "磁盘空间",
                PreflightCheckStatus.Warning,
                "尚未选择输出目录；选择会保存取证产物的磁盘目录后重新检查。",
                "选择输出目录",
                AsciiFallbackSteps(),
                PreflightQuickFixKind.ChooseOutputDirectory);
        }

        long availableBytes;
        if (probe.AvailableFreeBytes.HasValue)
        {
            availableBytes = probe.AvailableFreeBytes.Value;
        }
        else
        {
            return new PreflightCheckItem(
                "输出目录",
                "磁盘空间",
                PreflightCheckStatus.Warning,
                "输出目录可访问，但系统空间查询未返回可用空间；请自行确认足够容量。",
                "选择另一目录",
                AsciiFallbackSteps(),
                PreflightQuickFixKind.ChooseOutputDirectory);
        }

        var availableText = FormatBytes(availableBytes);
        // Example with the Android thresholds: 3 GiB free passes the 1 GiB minimum but is below 4
        // GiB, so it is a Warning showing "3.0 GiB" against "4.0 GiB". 512 MiB free is Blocked.
        if (availableBytes < minimumFreeBytes)
        {
            return new PreflightCheckItem(
                "输出目录",
                "磁盘空间",
                PreflightCheckStatus.Blocked,
                "输出目录剩余空间 " + availableText + "，不足以启动采集。",
                "选择另一目录",
                AsciiFallbackSteps(),
                PreflightQuickFixKind.ChooseOutputDirectory);
        }

        if (availableBytes < recommendedFreeBytes)
        {
            return new PreflightCheckItem(
                "输出目录",
                "磁盘空间",
                PreflightCheckStatus.Warning,
                $"输出目录剩余空间 {availableText}，低于建议的 {FormatBytes(recommendedFreeBytes)}；可继续，但产物较多时可能失败。",
                "选择另一目录",
                AsciiFallbackSteps(),
                PreflightQuickFixKind.ChooseOutputDirectory);
        }

        // outputLabel appears only in the Ready text; the other outcomes use fixed wording.
        return Ready("输出目录", "磁盘空间", outputLabel + "可写（可用空间 " + availableText + "）");
    }

    private static IReadOnlyList<string> AdbConflictSteps()
    {
        return new[]
        {
            "结束其他软件（如手机助手、模拟器或另一份 platform-tools）启动的 adb 进程，只保留本软件使用的 adb。",
            "必要时重启 ADB 服务并保留默认 5037 端口，避免多个 ADB 守护进程争抢端口。",
            "完成后点击重新扫描，确认不再报告 ADB 进程冲突。",
        };
    }

    /// <summary>
    /// Ready items carry no remediation title, no steps and quick fix None.
    /// </summary>
    private static PreflightCheckItem Ready(string name, string stage, string detail)
    {
        return new PreflightCheckItem(name, stage, PreflightCheckStatus.Ready, detail, null, null, PreflightQuickFixKind.None);
    }

    private static PreflightCheckItem Blocked(
        string name,
        string stage,
        string detail,
        string remediationTitle = null,
        IReadOnlyList<string> steps = null,
        PreflightQuickFixKind quickFixKind = PreflightQuickFixKind.None)
    {
        return new PreflightCheckItem(name, stage, PreflightCheckStatus.Blocked, detail, remediationTitle, steps, quickFixKind);
    }

    /// <summary>
    /// The error text is appended inside full-width parentheses only when it is not blank. A null,
    /// empty or whitespace error returns the normal text unchanged.
    /// </summary>
    private static string Prefix(string normal, string error)
    {
        return string.IsNullOrWhiteSpace(error) ? normal : normal + "（" + error + "）";
    }

    private static string Summarize(IReadOnlyList<string> summaries)
    {
        if (summaries is null || summaries.Count == 0)
        {
            return "未返回可显示的设备摘要";
        }

        // Joins at most the first three summaries with full-width semicolons. The callers still
        // show the full count, so with five devices the count says five but only three summaries
        // appear.
        return string.Join("；", summaries.Take(3));
    }

    /// <summary>
    /// Uses the largest unit the value reaches, with one decimal place and the current culture's
    /// separator. Examples: 1610612736 gives "1.5 GiB", 1536 gives "1.5 KiB", and values below 1
    /// KiB stay in KiB, so 512 gives "0.5 KiB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        const double GiB = 1024d * 1024 * 1024;
        const double MiB = 1024d * 1024;
        if (bytes >= GiB)
        {
            return (bytes / GiB).ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) + " GiB";
        }

        if (bytes >= MiB)
        {
            return (bytes / MiB).ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) + " MiB";
        }

        return (bytes / 1024d).ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) + " KiB";
    }
}
