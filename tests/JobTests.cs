/*
 * End-to-end tests that run the setup under Mono and the watchdog through the sc tool, and that
 * check results only through files. These are the installed file list, the service settings the sc
 * tool records, the pid file and the watchdog log. The first test also covers a reinstall over a
 * running accelerator. The second installs only the watchdog beside a running sing-box, with no
 * client, and expects it to end that process and log its pid.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

public class JobTests
{
    private static readonly string SetupExe = typeof(SetupForm).Assembly.Location;
    /// <summary>
    /// This path comes from the test process's own environment, not from Host's variables, so it
    /// lies outside Work and Host.Dispose does not delete it.
    /// </summary>
    private static readonly string WatchdogLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AtlasIP", "watchdog.log");

    [Fact]
    public void SetupInstallsStartsTheWatchdogAndEndsTheOldAccelerator()
    {
        using (Host host = new Host())
        {
            string service = Path.Combine(host.Work, "sc", "AtlasIPWatchdog");
            host.Start("mono", "\"" + SetupExe + "\"");
            // The sc tool marks a started service with a lock file in the service's folder.
            Assert.True(Host.Until(() => File.Exists(Path.Combine(service, "lock"))), "watchdog not started");
            // Ordinal sorting fixes the expected order by character code, so "AtlasIP.exe" comes
            // before "AtlasIPWatchdog.exe" ('.' is below 'W') and capitalised names come before
            // lowercase ones.
            string[] files = Directory.GetFiles(host.InstallDir).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal).ToArray();
            Assert.Equal(new[] { "AtlasIP.exe", "AtlasIPWatchdog.exe", "DralaNix-3.5.8.ico", "dralanix-logo.png", "game-arena.png", "game-cs2.png", "game-dahua.png", "game-delta.png", "game-menghuan.png", "game-pubg.png", "game-steam.png", "game-valorant.png", "game-xiyou.jpg", "libcronet.dll", "sing-box-ali.json", "sing-box-bwh.json", "sing-box-ultahost.json", "sing-box-us.json", "sing-box.exe" }, files);
            Assert.Equal("Atlas IP/AtlasIPWatchdog.exe", File.ReadAllText(Path.Combine(service, "binPath")).Trim());
            Assert.Equal("Cleans Atlas IP tunnels after an unexpected client shutdown", File.ReadAllText(Path.Combine(service, "description")).Trim());
            // In sc syntax, the failure count resets after 60 seconds and each failure restarts
            // the service after 3000 ms.
            Assert.Equal("reset= 60 actions= restart/3000", File.ReadAllText(Path.Combine(service, "failure")).Trim());

            // With the watchdog stopped, only the next install can end the running accelerator.
            Assert.Equal(0, host.Sc("stop AtlasIPWatchdog"));
            string pidFile = Path.Combine(host.Work, "data", "AtlasIP", "accelerator.pid");
            Process accelerator = host.StartSingBox(host.InstallDir);
            Directory.CreateDirectory(Path.GetDirectoryName(pidFile));
            // The test writes the pid file itself, under the XDG_DATA_HOME that Host gives the
            // setup, so the second setup run finds it.
            File.WriteAllText(pidFile, accelerator.Id.ToString());
            host.Start("mono", "\"" + SetupExe + "\"");
            // Both must hold: the process has exited and the pid file is gone.
            Assert.True(Host.Until(() => accelerator.HasExited && !File.Exists(pidFile)), "old accelerator left running");
            Assert.True(Host.Until(() => File.Exists(Path.Combine(service, "lock"))), "watchdog not restarted");
        }
    }

    [Fact]
    public void WatchdogServiceEndsTheInstalledAcceleratorWhenNoClientRuns()
    {
        using (Host host = new Host())
        {
            // The watchdog binary is copied under the name the binPath below points at.
            File.Copy(typeof(AtlasIPWatchdogService).Assembly.Location, Path.Combine(host.InstallDir, "AtlasIPWatchdog.exe"));
            Process accelerator = host.StartSingBox(host.InstallDir);
            Assert.Equal(0, host.Sc("create AtlasIPWatchdog binPath= \"Atlas IP/AtlasIPWatchdog.exe\" start= auto"));
            Assert.Equal(0, host.Sc("start AtlasIPWatchdog"));
            // No process named AtlasIP runs in this test, so the watchdog treats the accelerator
            // as an orphan. The test allows 10 seconds.
            Assert.True(accelerator.WaitForExit(10000), "accelerator left running");
            Assert.True(Host.Until(() => File.Exists(WatchdogLog) && File.ReadAllText(WatchdogLog).Contains("Cleaned orphan accelerator pid=" + accelerator.Id)), "cleanup not logged");
        }
    }
}
