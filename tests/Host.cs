/*
 * A per-test fixture that gives each test a fresh temp folder with an "Atlas IP" install folder
 * and starts processes whose SC_ROOT and XDG_DATA_HOME point inside that folder. Every process it
 * starts is tracked so that Dispose can kill whatever is left. Sc runs the sc tool from stubs/
 * synchronously and returns its exit code. Extract and StartSingBox copy the setup assembly's
 * embedded resources to disk, so tests can launch a real accelerator. Until polls a condition.
 * Dispose first stops the watchdog service, then kills the tracked processes and deletes the
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// The tests start and end processes and services, so none runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the built programs as this machine runs them: under Mono, with stubs/ on PATH (for the
/// test process too) and each test's own working folder and sc stand-in root.
/// </summary>
sealed class Host : IDisposable
{
    /// <summary>
    /// The path is resolved four levels up from the test binary's folder.
    /// </summary>
    public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));
    public readonly string Work = Path.Combine(Path.GetTempPath(), "atlasip-" + Guid.NewGuid().ToString("N"));
    public readonly string InstallDir;
    private readonly List<Process> started = new List<Process>();

    static Host()
    {
        // The entry is joined with ':' as on Unix. It is set once per run, before any Host exists,
        // so the test process and every child it starts find the stubs first.
        Environment.SetEnvironmentVariable("PATH", Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    public Host()
    {
        // The space in the folder name checks that every command line quotes its paths.
        InstallDir = Path.Combine(Work, "Atlas IP");
        Directory.CreateDirectory(InstallDir);
    }

    public Process Start(string file, string arguments)
    {
        ProcessStartInfo psi = new ProcessStartInfo(file, arguments) { WorkingDirectory = Work, UseShellExecute = false };
        psi.EnvironmentVariables["SC_ROOT"] = Path.Combine(Work, "sc");
        // Under Mono, LocalApplicationData follows XDG_DATA_HOME, so the setup's per-user pid file
        // lands in Work/data/AtlasIP, where JobTests looks for it.
        psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Work, "data");
        Process process = Process.Start(psi);
        started.Add(process);
        return process;
    }

    public int Sc(string arguments)
    {
        using (Process sc = Start(Path.Combine(Stubs, "sc.exe"), arguments))
        {
            sc.WaitForExit();
            // The using block disposes this process, so it is dropped from started and Dispose
            // never touches it again.
            started.Remove(sc);
            return sc.ExitCode;
        }
    }

    /// <summary>Writes the setup's embedded resource to path, runnable.</summary>
    public string Extract(string resource, string path)
    {
        using (Stream input = typeof(SetupForm).Assembly.GetManifestResourceStream(resource))
        using (Stream output = File.Create(path)) input.CopyTo(output);
        // chmod makes the extracted file runnable on Unix.
        Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
        return path;
    }

    public Process StartSingBox(string folder)
    {
        Directory.CreateDirectory(folder);
        string config = Extract("AtlasIP.SingBox.json", Path.Combine(folder, "sing-box-bwh.json"));
        return Start(Extract("AtlasIP.SingBox.exe", Path.Combine(folder, "sing-box.exe")), "run -c \"" + config + "\"");
    }

    public static bool Until(Func<bool> condition)
    {
        // This tries up to 300 times, 100 ms apart, which is about 30 seconds. The final call
        // supplies the result after a timeout.
        for (int i = 0; i < 300 && !condition(); i++) Thread.Sleep(100);
        return condition();
    }

    public void Dispose()
    {
        // The watchdog runs under the sc tool, not through Start, so it is not in started and has
        // to be stopped through sc while its lock file exists.
        if (File.Exists(Path.Combine(Work, "sc", "AtlasIPWatchdog", "lock"))) Sc("stop AtlasIPWatchdog");
        foreach (Process process in started)
        {
            // The process can exit between the check and Kill, and the resulting exception is
            // ignored.
            try { if (!process.HasExited) process.Kill(); } catch { }
            process.Dispose();
        }
        try { Directory.Delete(Work, true); } catch { }
    }
}
