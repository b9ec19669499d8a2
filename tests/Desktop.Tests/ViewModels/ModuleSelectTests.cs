using AdbBackup;
using WeChatDecrypt.Desktop.Services;
using WeChatDecrypt.Desktop.ViewModels;
using Xunit;

namespace Desktop.Tests.ViewModels;

/// <summary>
/// The module-select window, through the pieces App.OnStartup builds: a chosen
/// card goes through the coordinator (the QZone card exists, and opens its window, only when the
/// experimental switch is on; every other card goes to App.OpenModule); logging out goes through the
/// session gate, wired in App's order.
/// </summary>
public sealed class ModuleSelectTests
{
    private static (QzonePhotoCoordinator Shell, List<string> Opened) Start(bool experimental)
    {
        var opened = new List<string>();
        var shell = new QzonePhotoCoordinator(experimental, () => opened.Add("qzone"), module => opened.Add(module.ToString()),
            (_, _) => Task.CompletedTask, _ => Task.CompletedTask, TimeSpan.FromSeconds(30), TimeProvider.System);
        return (shell, opened);
    }

    [Fact]
    public void ChosenCard_OpensItsModuleAndTheQzoneCardOnlyWhenSwitchedOn()
    {
        var (shell, opened) = Start(experimental: false);
        Assert.DoesNotContain(shell.Modules, card => card.Module == ProductModule.QzonePhoto);
        shell.HandleModule(ProductModule.Douyin);
        shell.HandleModule(ProductModule.QzonePhoto);
        Assert.Equal(["Douyin"], opened);

        var (experimentalShell, experimentalOpened) = Start(experimental: true);
        Assert.Single(experimentalShell.Modules, card => card.Module == ProductModule.QzonePhoto && card.IsExperimental);
        experimentalShell.HandleModule(ProductModule.QzonePhoto);
        Assert.Equal(["qzone"], experimentalOpened);
    }

    [Fact]
    public async Task Logout_SignsOutClosesTheModulesAndEndsWhenTheLoginIsDeclined()
    {
        var calls = new List<string>();
        bool licensed = false;
        // App's order: closing, licence active, logged in, accounts changing, stop heartbeat, close
        // QZone, log out, close module windows, startup window, start shell, module select,
        // heartbeat result, terminate.
        var gate = new RefreshGate(() => false, () => licensed, () => false, () => false, () => calls.Add("heartbeat-stop"),
            _ => { calls.Add("qzone-close"); return Task.CompletedTask; }, () => calls.Add("logout"), () => calls.Add("modules-close"),
            hint => { calls.Add("startup:" + (hint ?? "none")); return false; }, () => calls.Add("shell"), () => calls.Add("module-select"),
            () => calls.Add("heartbeat"), () => calls.Add("terminate"));

        await gate.RefreshAsync(null!, QzonePhotoWindowCloseReason.Logout, true);
        Assert.Equal(["heartbeat-stop", "qzone-close", "logout", "modules-close", "startup:none", "terminate"], calls);

        // With an active licence the logout returns to the module select instead of the login.
        calls.Clear();
        licensed = true;
        await gate.RefreshAsync(null!, QzonePhotoWindowCloseReason.Logout, true);
        Assert.Equal(["heartbeat-stop", "qzone-close", "logout", "modules-close", "module-select"], calls);
    }
}
