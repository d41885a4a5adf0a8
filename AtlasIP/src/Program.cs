/*
 * Runs the WPF client as one instance per machine: a named mutex stops a second launch, and any
 * startup exception is written to a local file and shown before the mutex is released.
 */
using System;
using System.IO;
using System.Net;
using System.Windows;

public static class Program
{
    private static System.Threading.Mutex instanceMutex;
    [STAThread]
    public static void Main()
    {
        try
        {
            bool created;
            // created is false when another process already holds this name, and Global\\ makes
            // the name shared across user sessions.
            instanceMutex = new System.Threading.Mutex(true, "Global\\AtlasIP.Client.Singleton", out created);
            if (!created)
            {
                MessageBox.Show("Atlas IP 已经在本机运行，请从系统托盘打开。", "Atlas IP", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Application app = new Application();
            app.Run(new AtlasWindow());
        }
        catch (Exception ex)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AtlasIP");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "startup-error.txt"), ex.ToString(), System.Text.Encoding.UTF8);
            MessageBox.Show(ex.Message, "Atlas IP 启动失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            if (instanceMutex != null)
            {
                // ReleaseMutex throws when this thread never got ownership, as on a second launch,
                // so that error is ignored.
                try { instanceMutex.ReleaseMutex(); } catch {}
                instanceMutex.Dispose();
            }
        }
    }
}
