/*
 * A WPF window that lists the sing-box-*.json route configs in its own folder and starts or stops
 * one sing-box.exe child process with the chosen config. Starting the child records its pid in a
 * per-user file. Stopping it kills the child, deletes that pid file and leaves an empty
 * machine-wide cleanup request file. The accelerator field is the only running-state flag: null
 * means stopped, and the button handler, the Closed handler and StopAccelerator all branch on it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

public sealed class AtlasWindow : Window
{
    private readonly string installDir = AppDomain.CurrentDomain.BaseDirectory;
    // The setup reads this pid file to end the accelerator, and the watchdog acts on the request.
    private readonly string pidFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AtlasIP", "accelerator.pid");
    private readonly string requestFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AtlasIP", "cleanup.request");
    private readonly ComboBox routes = new ComboBox();
    private readonly Button toggle = new Button { Content = "一键加速", Margin = new Thickness(0, 12, 0, 12), Padding = new Thickness(8) };
    private readonly TextBlock status = new TextBlock { Text = "请选择线路" };
    private readonly System.Windows.Forms.NotifyIcon tray = new System.Windows.Forms.NotifyIcon();
    private Process accelerator;

    public AtlasWindow()
    {
        Title = "凌境游戏加速器";
        Width = 360;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.CanMinimize;
        // Only file names go into the list, and StartAccelerator rebuilds the full path from
        // installDir. When no config matches, the index is -1, SelectedItem is null and
        // StartAccelerator returns without doing anything.
        foreach (string route in Directory.GetFiles(installDir, "sing-box-*.json")) routes.Items.Add(Path.GetFileName(route));
        routes.SelectedIndex = routes.Items.Count > 0 ? 0 : -1;
        toggle.Click += delegate { if (accelerator == null) StartAccelerator(); else StopAccelerator(); };
        StackPanel panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(routes);
        panel.Children.Add(toggle);
        panel.Children.Add(status);
        Content = panel;
        // Minimizing hides the window into the tray; double-clicking the icon brings it back.
        tray.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
        tray.Text = "凌境游戏加速器";
        tray.Visible = true;
        tray.DoubleClick += delegate { Show(); WindowState = WindowState.Normal; Activate(); };
        StateChanged += delegate { if (WindowState == WindowState.Minimized) Hide(); };
        // Closing the window goes through the same stop path as the button, so the pid file is
        // deleted and the request file is written there too.
        Closed += delegate { StopAccelerator(); tray.Dispose(); };
    }

    private void StartAccelerator()
    {
        string route = routes.SelectedItem as string;
        if (route == null) return;
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = Path.Combine(installDir, "sing-box.exe");
            // The config path is quoted because the install folder may contain spaces, as in
            // "Atlas IP".
            psi.Arguments = "run -c \"" + Path.Combine(installDir, route) + "\"";
            psi.WorkingDirectory = installDir;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            accelerator = Process.Start(psi);
            Directory.CreateDirectory(Path.GetDirectoryName(pidFile));
            // If this write throws, the child is already running and accelerator stays set, so the
            // message shows and the button still acts as stop.
            File.WriteAllText(pidFile, accelerator.Id.ToString());
            toggle.Content = "停止加速";
            status.Text = "正在使用线路 " + route;
        }
        catch (Exception ex)
        {
            status.Text = ex.Message;
        }
    }

    private void StopAccelerator()
    {
        if (accelerator == null) return;
        Process process = accelerator;
        // The field is cleared before the try, so a failing Kill or file write still leaves the
        // window stopped. A second call, such as the one from Closed, then returns at once.
        accelerator = null;
        toggle.Content = "一键加速";
        try
        {
            if (!process.HasExited) process.Kill();
            process.Dispose();
            File.Delete(pidFile);
            Directory.CreateDirectory(Path.GetDirectoryName(requestFile));
            // Only the file's existence signals the request, so it is written empty.
            File.WriteAllText(requestFile, "");
            status.Text = "已停止加速";
        }
        catch (Exception ex)
        {
            status.Text = ex.Message;
        }
    }
}
