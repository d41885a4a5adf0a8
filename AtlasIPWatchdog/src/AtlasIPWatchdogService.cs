/*
 * Runs as a Windows service that tears down leftovers of the client: after a 1-second delay and
 * then every 1.5 seconds it checks for a cleanup.request file in the shared data folder and for
 * running AtlasIP or AtlasIP-Admin processes. If a request exists or no client process is alive,
 * it kills sing-box processes started from the install folder, uninstalls WireGuard tunnel
 * services with the AtlasIP- prefix, deletes the request file and flushes the DNS cache. A busy
 * flag keeps passes from overlapping, and errors are appended to watchdog.log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;

public sealed class AtlasIPWatchdogService : ServiceBase
{
    private Timer timer;
    /// <summary>
    /// Set to 1 while a Check pass runs and 0 otherwise; it is swapped atomically, so a tick that
    /// fires before the previous pass ends returns at once.
    /// </summary>
    private int busy;
    private readonly string installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Atlas IP");
    private readonly string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AtlasIP");

    public AtlasIPWatchdogService()
    {
        ServiceName = "AtlasIPWatchdog";
        CanStop = true;
        AutoLog = false;
    }

    protected override void OnStart(string[] args)
    {
        // Creates the data folder that Log and the request check rely on.
        Directory.CreateDirectory(dataDir);
        // Callbacks run on thread-pool threads, so ticks can overlap; the busy flag guards against
        // this.
        timer = new Timer(delegate { Check(); }, null, 1000, 1500);
    }

    protected override void OnStop()
    {
        if (timer != null) timer.Dispose();
        timer = null;
    }

    private void Check()
    {
        // Exchange returns the old value: 0 means this call claimed the flag, 1 means another pass
        // holds it.
        if (Interlocked.Exchange(ref busy, 1) != 0) return;
        try
        {
            string request = Path.Combine(dataDir, "cleanup.request");
            bool requested = File.Exists(request);
            bool clientAlive = ClientAlive();
            // Having no request while the client runs is the only case that skips cleanup, so
            // cleanup repeats on every tick while the client is gone.
            if (!requested && clientAlive) return;
            KillInstalledAccelerators();
            RemoveLegacyWireGuardTunnels();
            // A failed delete is ignored, and the file left behind triggers cleanup again on the
            // next tick.
            try { if (File.Exists(request)) File.Delete(request); } catch { }
            FlushDns();
        }
        catch (Exception ex)
        {
            Log(ex.ToString());
        }
        finally
        {
            Interlocked.Exchange(ref busy, 0);
        }
    }

    private bool ClientAlive()
    {
        foreach (string name in new[] { "AtlasIP", "AtlasIP-Admin" })
        {
            Process[] processes = Process.GetProcessesByName(name);
            try
            {
                foreach (Process process in processes)
                {
                    // If HasExited throws, the rest of this name's list is skipped, while finally
                    // still disposes every handle.
                    if (!process.HasExited) return true;
                }
            }
            catch { }
            finally
            {
                foreach (Process process in processes) process.Dispose();
            }
        }
        return false;
    }

    private void KillInstalledAccelerators()
    {
        string expected = Path.GetFullPath(Path.Combine(installDir, "sing-box.exe"));
        foreach (Process process in Process.GetProcessesByName("sing-box"))
        {
            try
            {
                // If MainModule throws, the error is logged and the process is not killed; a
                // sing-box from another path is skipped.
                string actual = Path.GetFullPath(process.MainModule.FileName);
                if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase)) continue;
                process.Kill();
                process.WaitForExit(8000);
                Log("Cleaned orphan accelerator pid=" + process.Id);
            }
            catch (Exception ex)
            {
                Log("Unable to clean pid=" + process.Id + " " + ex.Message);
            }
            finally
            {
                process.Dispose();
            }
        }
    }

    private void RemoveLegacyWireGuardTunnels()
    {
        string wireguardExe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WireGuard", "wireguard.exe");
        if (!File.Exists(wireguardExe)) return;
        foreach (ServiceController controller in ServiceController.GetServices())
        {
            using (controller)
            {
                if (!controller.ServiceName.StartsWith("WireGuardTunnel$AtlasIP-", StringComparison.OrdinalIgnoreCase)) continue;
                // For example, WireGuardTunnel$AtlasIP-x becomes the quoted tunnel name AtlasIP-x.
                string tunnel = controller.ServiceName.Substring("WireGuardTunnel$".Length);
                Run(wireguardExe, "/uninstalltunnelservice \"" + tunnel + "\"");
            }
        }
    }

    private void FlushDns()
    {
        Run(Path.Combine(Environment.SystemDirectory, "ipconfig.exe"), "/flushdns");
    }

    private void Run(string file, string arguments)
    {
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = file;
            psi.Arguments = arguments;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            using (Process process = Process.Start(psi))
            {
                // A helper still running after 10 seconds is killed, so one hung tool cannot hold
                // up the pass much longer than that.
                if (process != null && !process.WaitForExit(10000)) process.Kill();
            }
        }
        catch (Exception ex)
        {
            Log(ex.Message);
        }
    }

    private void Log(string message)
    {
        // Write failures are swallowed, so logging never throws into Check's catch or finally
        // blocks.
        try { File.AppendAllText(Path.Combine(dataDir, "watchdog.log"), DateTime.Now.ToString("s") + " " + message + Environment.NewLine); } catch { }
    }

    public static void Main(string[] args)
    {
        // With --once in an interactive session, one pass runs on the calling thread with no
        // timer, and OnStart never creates the data folder.
        if (Environment.UserInteractive && args.Length > 0 && args[0] == "--once")
        {
            AtlasIPWatchdogService service = new AtlasIPWatchdogService();
            service.Check();
            return;
        }
        ServiceBase.Run(new AtlasIPWatchdogService());
    }
}
