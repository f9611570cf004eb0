/*
 * Runs GuardianManager against the guardian executable in the output folder, which logs a
 * heartbeat each second and exits once stop.flag exists. The tests cover start, flag-driven stop,
 * an undeletable leftover flag, restarting after the guardian exited, a missing executable, and
 * the main window's status label.
 */
using System.Diagnostics;

namespace RenreRio.Tests;

public class GuardianTests
{
    [Fact]
    public async Task GuardianStartsLogsAndStopsOnFlag()
    {
        var statuses = new List<string>();
        using var guardian = new GuardianManager();
        guardian.StatusChanged += statuses.Add;

        // Start reports running before it returns, so the status is already recorded here.
        Assert.True(guardian.Start());
        Assert.Equal("running", statuses.Last());
        await Ui.Until(() => guardian.GetLastLog().Contains("心跳"));

        guardian.Stop();
        Assert.True(File.Exists(Path.Combine(Ui.Dir, "stop.flag")));
        // The guardian writes this line itself after seeing the flag, so Stop must have waited for
        // that exit.
        Assert.Contains("收到停止标记", guardian.GetLastLog()); // exited by itself, not killed
        Assert.Equal("stopped", statuses.Last());
        Assert.False(guardian.IsRunning);
    }

    [Fact]
    public void StaleStopFlagThatCannotBeDeletedGivesErrorAndLaterStartStillWorks()
    {
        var statuses = new List<string>();
        using var guardian = new GuardianManager();
        guardian.StatusChanged += statuses.Add;
        var flag = Path.Combine(Ui.Dir, "stop.flag");
        File.WriteAllText(flag, "");
        void Chattr(string mode) => Process.Start("chattr", $"{mode} \"{flag}\"")!.WaitForExit();
        // Start must clear a leftover flag before launching. With the flag undeletable, it fails
        // and reports error exactly once.
        Chattr("+i"); // immutable: even root may not delete it
        try
        {
            Assert.False(guardian.Start());
            Assert.Equal(new[] { "error" }, statuses);
        }
        finally { Chattr("-i"); }
        Assert.True(guardian.Start());
        guardian.Stop();
    }

    [Fact]
    public async Task StartAgainAfterGuardianExitedLeavesOneExitWatch()
    {
        var statuses = new List<string>();
        using var guardian = new GuardianManager();
        // Locked because the exit watch raises StatusChanged from a timer thread.
        guardian.StatusChanged += s => { lock (statuses) statuses.Add(s); };
        var flag = Path.Combine(Ui.Dir, "stop.flag");
        for (var run = 0; run < 2; run++)
        {
            Assert.True(guardian.Start());
            File.WriteAllText(flag, "");
            await Ui.Until(() => !guardian.IsRunning);
        }
        lock (statuses) statuses.Clear();
        // Exactly one stopped within one watch period shows the second Start replaced the first
        // run's watch; two watches would report twice.
        await Task.Delay(10500); // the exit watch looks every 10 s
        Assert.Equal(new[] { "stopped" }, statuses);
        guardian.Stop();
    }

    [Fact]
    public void MissingGuardianGivesErrorAndMissingLogIsSaid()
    {
        var exe = Path.Combine(Ui.Dir, "PelbeRaGuardian.exe");
        File.Delete(Path.Combine(Ui.Dir, "logs", "guardian.log"));
        // Renaming the executable away makes Start fail, and finally puts it back for the other
        // tests.
        File.Move(exe, exe + ".bak");
        try
        {
            var statuses = new List<string>();
            using var guardian = new GuardianManager();
            guardian.StatusChanged += statuses.Add;
            Assert.False(guardian.Start());
            Assert.Equal(new[] { "error" }, statuses);
            Assert.Equal("暂无日志", guardian.GetLastLog());
        }
        finally { File.Move(exe + ".bak", exe); }
    }

    [Fact]
    public void MainWindowShowsGuardianRunningThenStopped()
    {
        var license = new LicenseClient.LicenseResult { Valid = true, MerchantName = "测试商户", Plan = "专业版", DaysLeft = 30 };
        Ui.Run(() => new MainForm(license), async form =>
        {
            Assert.True(Ui.Shows(form, "测试商户"));
            // The window starts the guardian when shown, and the label updates through
            // BeginInvoke, so the test polls instead of checking once.
            await Ui.Until(() => Ui.Shows(form, "运行中"));
            Ui.Find<Button>(form, "停止").PerformClick();
            await Ui.Until(() => Ui.Shows(form, "已停止"));
        });
    }
}
