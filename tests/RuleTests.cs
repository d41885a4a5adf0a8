/*
 * Unit tests that reach private members of SetupForm and AtlasIPWatchdogService by reflection.
 * Call invokes a non-public instance method and rethrows the inner exception, so assertions see
 * the original type and message. SetField overwrites a private field to redirect a folder or swap
 * a control. The tests check resource extraction, closing the window, sc error handling, the
 * pid-file kill and the watchdog's choice of which process to end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class RuleTests
{
    private static object Call(object target, string method, params object[] arguments)
    {
        // Without unwrapping, every failure would surface as TargetInvocationException.
        try { return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, arguments); }
        catch (TargetInvocationException ex) { throw ex.InnerException; }
    }

    private static void SetField(object target, string field, object value)
    {
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
    }

    [Fact]
    public void ExtractOfAMissingResourceFailsAndLeavesTheTargetAlone()
    {
        using (Host host = new Host())
        using (SetupForm setup = new SetupForm())
        {
            string target = Path.Combine(host.Work, "AtlasIP.exe");
            File.WriteAllText(target, "old");
            // Assert.Throws<Exception> matches the exact type, so a subclass of Exception would
            // fail this test.
            Exception error = Assert.Throws<Exception>(() => Call(setup, "Extract", "AtlasIP.Missing.exe", target));
            Assert.Equal("安装资源缺失：AtlasIP.Missing.exe", error.Message);
            // The test requires that no file with the .atlas-new suffix is left beside the target
            // and that the old content survives.
            Assert.False(File.Exists(target + ".atlas-new"));
            Assert.Equal("old", File.ReadAllText(target));
        }
    }

    [Fact]
    public void SetupWindowStaysOpenUntilTheInstallEnds()
    {
        using (SetupForm setup = new SetupForm())
        {
            // Close acts as the title bar's close only once the handle exists; Close starts disabled,
            // as while the install runs.
            IntPtr handle = setup.Handle;
            setup.Close();
            Assert.False(setup.IsDisposed, "the window closed while the install runs");
            // An enabled close button stands for the install having ended, and then Close really
            // disposes the form.
            SetField(setup, "close", new Button { Enabled = true });
            setup.Close();
            Assert.True(setup.IsDisposed, "the window stayed open after the install ended");
        }
    }

    [Fact]
    public void RunScSwallowsAFailingToolOnlyWhenIgnored()
    {
        using (Host host = new Host())
        using (SetupForm setup = new SetupForm())
        {
            // RunSc starts sc from inside this test process, not through Host.Start, so SC_ROOT is
            // set on the process itself. The finally removes it so later tests do not inherit it.
            Environment.SetEnvironmentVariable("SC_ROOT", Path.Combine(host.Work, "sc"));
            try
            {
                // With ignore set to true, the same failing delete returns without throwing.
                Call(setup, "RunSc", "delete AtlasIPMissing", true);
                Exception error = Assert.Throws<Exception>(() => Call(setup, "RunSc", "delete AtlasIPMissing", false));
                // The sc tool exits with code 2 for a service it has never created, and RunSc puts
                // that code in its message.
                Assert.Equal("网络加速服务安装失败，错误码 2", error.Message);
            }
            finally { Environment.SetEnvironmentVariable("SC_ROOT", null); }
        }
    }

    [Fact]
    public void KillKnownAcceleratorLeavesAnotherProcessRunning()
    {
        // This is the test process's real per-user path, not one under Work, so the finally
        // deletes it.
        string pidFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AtlasIP", "accelerator.pid");
        using (Host host = new Host())
        using (SetupForm setup = new SetupForm())
        {
            Process other = host.Start("sleep", "60");
            Directory.CreateDirectory(Path.GetDirectoryName(pidFile));
            File.WriteAllText(pidFile, other.Id.ToString());
            // The install folder holds no sing-box.exe, so the process named in the pid file
            // cannot be the installed accelerator.
            SetField(setup, "installDir", host.InstallDir);
            try { Call(setup, "KillKnownAccelerator"); }
            finally { File.Delete(pidFile); }
            // WaitForExit returning false after one second means the sleep process is still
            // running.
            Assert.False(other.WaitForExit(1000), "a process that is not the installed sing-box.exe was ended");
        }
    }

    [Fact]
    public void WatchdogCleansOnlyTheInstalledAcceleratorAndOnlyWhenAsked()
    {
        using (Host host = new Host())
        {
            AtlasIPWatchdogService watchdog = new AtlasIPWatchdogService();
            string dataDir = Path.Combine(host.Work, "data");
            string request = Path.Combine(dataDir, "cleanup.request");
            Directory.CreateDirectory(dataDir);
            SetField(watchdog, "installDir", host.InstallDir);
            SetField(watchdog, "dataDir", dataDir);
            // A native process named AtlasIP stands for the running client.
            File.Copy("/bin/sleep", Path.Combine(host.Work, "AtlasIP"));
            host.Start(Path.Combine(host.Work, "AtlasIP"), "60");
            Process installed = host.StartSingBox(host.InstallDir);
            Process elsewhere = host.StartSingBox(Path.Combine(host.Work, "elsewhere"));
            // The pause gives the three processes time to start before Check looks for them.
            Thread.Sleep(500);

            // There is no request file yet and the client is running, so the installed accelerator
            // has to survive.
            Call(watchdog, "Check");
            Assert.False(installed.HasExited, "accelerator ended while the client runs");
            File.WriteAllText(request, "");
            // Once the request exists, Check ends the installed accelerator even though the client
            // still runs, and it deletes the request.
            Call(watchdog, "Check");
            Assert.True(installed.WaitForExit(2000), "requested cleanup left the accelerator running");
            Assert.False(File.Exists(request));
            // The second sing-box runs from a different folder, so the watchdog has to match on
            // the executable's location and not only on its name.
            Assert.False(elsewhere.HasExited, "a sing-box.exe from another folder was ended");
        }
    }
}
