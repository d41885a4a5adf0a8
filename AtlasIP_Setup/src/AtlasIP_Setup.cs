/*
 * Installs a Windows client into Program Files behind a small progress window, replacing any copy
 * that is already running. When the form is shown it queues Install on a thread-pool thread.
 * Install stops old processes, services and tunnels, copies embedded resources into installDir,
 * registers the watchdog service, creates a desktop shortcut and launches the client. The worker
 * reports only through Set, Done and Fail, which marshal onto the UI thread with BeginInvoke. Any
 * exception ends in Fail, and Fail, like Done, enables the Close button.
 */
using System;
using System.Drawing;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;

public sealed class SetupForm:Form{
 /// <summary>
 /// installDir is fixed in the constructor and read by every step, so extracted files, the sing-box
 /// path checks and the shortcut all point at one folder.
 /// </summary>
 Label title,status;ProgressBar progress;Button close;string installDir;
 public SetupForm(){
  installDir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"Atlas IP");Text="凌境游戏加速器安装程序";Width=520;Height=300;StartPosition=FormStartPosition.CenterScreen;FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;BackColor=Color.White;Font=new Font("Microsoft YaHei UI",9F);
  // Takes the window icon from the running executable; if that throws, the form keeps its default
  // icon.
  try{Icon=Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);}catch{}
  var logo=new PictureBox{Image=Icon!=null?Icon.ToBitmap():null,SizeMode=PictureBoxSizeMode.Zoom,Location=new Point(38,30),Size=new Size(58,58)};Controls.Add(logo);
  title=new Label{Text="正在安装凌境游戏加速器",Font=new Font(Font.FontFamily,17,FontStyle.Bold),ForeColor=Color.FromArgb(24,35,59),AutoSize=true,Location=new Point(112,38)};Controls.Add(title);
  Controls.Add(new Label{Text="专属游戏通道 · 一键加速",ForeColor=Color.FromArgb(103,120,151),AutoSize=true,Location=new Point(114,70)});
  status=new Label{Text="正在准备安装…",ForeColor=Color.FromArgb(76,92,121),AutoSize=true,Location=new Point(40,125)};Controls.Add(status);
  progress=new ProgressBar{Location=new Point(40,155),Size=new Size(425,18),Style=ProgressBarStyle.Marquee,MarqueeAnimationSpeed=25};Controls.Add(progress);
  close=new Button{Text="关闭",Location=new Point(350,205),Size=new Size(115,38),Enabled=false};close.Click+=delegate{Close();};Controls.Add(close);
  // Installation runs on a pool thread once the window is visible, so the UI keeps animating; UI
  // updates must go through Set, Done or Fail, and the window won't close until Done or Fail
  // enables Close.
  FormClosing+=delegate(object sender,FormClosingEventArgs e){if(!close.Enabled)e.Cancel=true;};
  Shown+=delegate{ThreadPool.QueueUserWorkItem(delegate{Install();});};
 }
 void Set(string text){BeginInvoke(new Action(delegate{status.Text=text;}));}
 void Done(){BeginInvoke(new Action(delegate{title.Text="安装完成";status.Text="凌境游戏加速器已安装并启动。";progress.Style=ProgressBarStyle.Blocks;progress.Value=100;close.Enabled=true;}));}
 /// <summary>
 /// The status and title are updated before the modal message box opens, so the window already
 /// shows the failure while the box is up.
 /// </summary>
 void Fail(Exception ex){BeginInvoke(new Action(delegate{title.Text="安装未完成";status.Text=ex.Message;progress.Style=ProgressBarStyle.Blocks;progress.Value=0;close.Enabled=true;MessageBox.Show(this,ex.Message,"凌境游戏加速器安装程序",MessageBoxButtons.OK,MessageBoxIcon.Error);}));}
 void Install(){
  try{
   // taskkill with /F /T force-ends the image and its child processes; the loop below then asks
   // any remaining AtlasIP process to close its main window first.
   Set("正在关闭旧版客户端…");KillImage("AtlasIP.exe");
   foreach(Process old in Process.GetProcessesByName("AtlasIP")){
    // A process gets 2.5 s to exit after the close request, then is killed and given up to 5 s
    // more; errors such as the process having already exited are ignored.
    try{old.CloseMainWindow();if(!old.WaitForExit(2500)){old.Kill();old.WaitForExit(5000);}
    }catch{}finally{old.Dispose();}
   }
   Directory.CreateDirectory(installDir);
   // Services, sing-box and tunnels are torn down before extraction, so none of them holds a lock
   // on a file being replaced.
   InstallAccelerator();
   Set("正在安装游戏加速组件…");
   string client=Path.Combine(installDir,"AtlasIP.exe");
   string icon=Path.Combine(installDir,"DralaNix-3.5.8.ico");
   Extract("AtlasIP.Client.exe",client);Extract("AtlasIP.Icon.ico",icon);Extract("DralaNix.Logo.png",Path.Combine(installDir,"dralanix-logo.png"));
   Extract("DralaNix.GameMenghuan.png",Path.Combine(installDir,"game-menghuan.png"));
   Extract("DralaNix.GameDelta.png",Path.Combine(installDir,"game-delta.png"));
   Extract("DralaNix.GameCs2.png",Path.Combine(installDir,"game-cs2.png"));
   Extract("DralaNix.GameArena.png",Path.Combine(installDir,"game-arena.png"));
   Extract("DralaNix.GameSteam.png",Path.Combine(installDir,"game-steam.png"));
   Extract("DralaNix.GamePubg.png",Path.Combine(installDir,"game-pubg.png"));
   Extract("DralaNix.GameValorant.png",Path.Combine(installDir,"game-valorant.png"));
   Extract("DralaNix.GameDahua.png",Path.Combine(installDir,"game-dahua.png"));
   Extract("DralaNix.GameXiyou.jpg",Path.Combine(installDir,"game-xiyou.jpg"));
   Extract("AtlasIP.SingBox.exe",Path.Combine(installDir,"sing-box.exe"));
   Extract("AtlasIP.SingBox.dll",Path.Combine(installDir,"libcronet.dll"));
   Extract("AtlasIP.SingBox.json",Path.Combine(installDir,"sing-box-bwh.json"));
   Extract("AtlasIP.SingBoxAli.json",Path.Combine(installDir,"sing-box-ali.json"));
   Extract("AtlasIP.SingBoxUs.json",Path.Combine(installDir,"sing-box-us.json"));
   Extract("AtlasIP.SingBoxUlta.json",Path.Combine(installDir,"sing-box-ultahost.json"));
   // The watchdog service is registered only after all other files are in place, and before the
   // client is launched.
   InstallWatchdog();
   Set("正在创建桌面快捷方式…");Shortcut(client,icon);
   Set("正在启动凌境游戏加速器…");Process.Start(new ProcessStartInfo{FileName=client,UseShellExecute=true});
   Done();
  }catch(Exception ex){Fail(ex);}
 }
 void KillImage(string image){
  try{RunTool(Path.Combine(Environment.SystemDirectory,"taskkill.exe"),"/F /T /IM \""+image+"\"",true);}catch{}
 }
 void Extract(string resource,string target){
  // Data is written to a side file first, so a missing resource or a failed copy never touches the
  // existing target; the finally block removes any leftover pending file.
  string pending=target+".atlas-new";
  try{
   using(var input=Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)){
    if(input==null)throw new Exception("安装资源缺失："+resource);
    using(var output=File.Create(pending))input.CopyTo(output);
   }
   Exception last=null;
   // File.Move fails when the destination exists, so the target is deleted first; 20 tries with
   // 250 ms sleeps give a lingering process about 5 s to release the file.
   for(int i=0;i<20;i++){
    try{
     if(File.Exists(target))File.Delete(target);
     File.Move(pending,target);
     return;
    }catch(Exception ex){last=ex;Thread.Sleep(250);}
   }
   // The last IO error is kept as the inner exception.
   throw new Exception("无法更新文件 "+Path.GetFileName(target)+"，请关闭旧版后重试。",last);
  }finally{try{if(File.Exists(pending))File.Delete(pending);}catch{}}
 }
 /// <summary>
 /// Every call passes ignore=true, so a service that is missing or already stopped does not stop
 /// the install. The watchdog is removed before the accelerator service is stopped, and the 1.2 s
 /// pause follows the stop request before processes are killed and tunnels removed.
 /// </summary>
 void InstallAccelerator(){
    RunSc("stop AtlasIPWatchdog",true);
    RunSc("delete AtlasIPWatchdog",true);
    RunSc("stop AtlasIPAccelerator",true);
    Thread.Sleep(1200);
    KillKnownAccelerator();
    KillOldAtlasProcesses();
    RemoveAtlasTunnels();
    RunSc("delete AtlasIPAccelerator",true);
    try{
     // The pid file is deleted only after KillKnownAccelerator has read it, so a stale pid is not
     // reused on a later run.
     string runDir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"AtlasIP");
     string pidFile=Path.Combine(runDir,"accelerator.pid");
     if(File.Exists(pidFile))File.Delete(pidFile);
     string log=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"AtlasIP","sing-box.log");
     if(File.Exists(log))File.Delete(log);
    }catch{}
 }
 void KillKnownAccelerator(){
  try{
   string pidFile=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"AtlasIP","accelerator.pid");
   int pid;
   if(File.Exists(pidFile) && int.TryParse(File.ReadAllText(pidFile).Trim(), out pid) && pid>0){
    // GetProcessById throws when no process has that pid; the outer catch then skips the kill.
    using(Process p=Process.GetProcessById(pid)){
     string expected=Path.GetFullPath(Path.Combine(installDir,"sing-box.exe"));
     string actual=Path.GetFullPath(p.MainModule.FileName);
     // The process is killed only if its executable is the sing-box.exe in installDir, so a reused
     // pid that now belongs to another program is left alone.
     if(!string.Equals(actual,expected,StringComparison.OrdinalIgnoreCase))return;
    }
    string taskkill=Path.Combine(Environment.SystemDirectory,"taskkill.exe");
    using(Process stop=Process.Start(new ProcessStartInfo{FileName=taskkill,Arguments="/F /T /PID "+pid,UseShellExecute=false,CreateNoWindow=true}))if(stop!=null)stop.WaitForExit(5000);
   }
  }catch{}
 }
 void InstallWatchdog(){
    string watchdog=Path.Combine(installDir,"AtlasIPWatchdog.exe");
    Extract("AtlasIP.Watchdog.exe",watchdog);
    RunSc("stop AtlasIPWatchdog",true);
    RunSc("delete AtlasIPWatchdog",true);
    // This create and the start below pass ignore=false, so a failure aborts the install through
    // Fail. sc.exe needs the space after each "option=".
    RunSc("create AtlasIPWatchdog binPath= \""+watchdog+"\" start= auto DisplayName= \"Atlas IP Network Recovery\"",false);
    RunSc("description AtlasIPWatchdog \"Cleans Atlas IP tunnels after an unexpected client shutdown\"",true);
    // sc resets the failure count after 60 s, and each failure triggers a restart after 3000 ms.
    RunSc("failure AtlasIPWatchdog reset= 60 actions= restart/3000",true);
    RunSc("start AtlasIPWatchdog",false);
 }
 void KillOldAtlasProcesses(){
  string expected=Path.GetFullPath(Path.Combine(installDir,"sing-box.exe"));
  foreach(Process p in Process.GetProcessesByName("sing-box")){
   // Reading MainModule can throw for processes this one cannot inspect; the catch skips them.
   try{string actual=Path.GetFullPath(p.MainModule.FileName);if(string.Equals(actual,expected,StringComparison.OrdinalIgnoreCase)){p.Kill();p.WaitForExit(5000);}
   }catch{}finally{p.Dispose();}
  }
 }
 void RemoveAtlasTunnels(){
  try{
   string wireguard=FindWireGuard();
   foreach(ServiceController sc in ServiceController.GetServices()){
    using(sc){
    if(!sc.ServiceName.StartsWith("WireGuardTunnel$AtlasIP-",StringComparison.OrdinalIgnoreCase))continue;
    // For example, the service "WireGuardTunnel$AtlasIP-us" yields the tunnel name "AtlasIP-us",
    // which is passed to /uninstalltunnelservice.
    string tunnel=sc.ServiceName.Substring("WireGuardTunnel$".Length);
    RunTool(wireguard,"/uninstalltunnelservice \""+tunnel+"\"",true);
    }
   }
  }catch{}
 }
 string FindWireGuard(){
    // ProgramW6432 points at the 64-bit Program Files folder even when this process runs as
    // 32-bit.
    foreach(string p in new[]{Environment.GetEnvironmentVariable("ProgramW6432"),Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)}){
     if(!string.IsNullOrEmpty(p)){
      var path=Path.Combine(p,"WireGuard","wireguard.exe");
      if(File.Exists(path))return path;
     }
    }
    // The fallback is returned even if no such file exists. Starting it then throws, and the catch
    // in RemoveAtlasTunnels swallows the error.
    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"WireGuard","wireguard.exe");
 }
 void RunSc(string args,bool ignore){
    RunTool(Path.Combine(Environment.SystemDirectory,"sc.exe"),args,ignore);
 }
 void RunTool(string file,string args,bool ignore){
    var p=Process.Start(new ProcessStartInfo{FileName=file,Arguments=args,UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden});
    try{
     // Each tool gets 15 s. On timeout the process is killed, and the timeout is an error only
     // when ignore is false.
     if(!p.WaitForExit(15000)){
      try{p.Kill();}catch{}
      if(!ignore)throw new Exception("网络组件操作超时");
      return;
     }
     // A nonzero exit code is likewise an error only when ignore is false.
     if(!ignore&&p.ExitCode!=0)throw new Exception("网络加速服务安装失败，错误码 "+p.ExitCode);
    }finally{if(p!=null)p.Dispose();}
 }
 bool WireGuardReady(){
    foreach(string p in new[]{Environment.GetEnvironmentVariable("ProgramW6432"),Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)}){
     if(!string.IsNullOrEmpty(p)){
      string dir=Path.Combine(p,"WireGuard");
      // The install counts as ready only when both wireguard.exe and wg.exe are in the same
      // folder.
      if(File.Exists(Path.Combine(dir,"wireguard.exe")) && File.Exists(Path.Combine(dir,"wg.exe")))return true;
     }
    }
    return false;
 }
 void EnsureWireGuard(){
    if(WireGuardReady())return;
    // The embedded package is 64-bit only, so other systems stop here with an error.
    if(!Environment.Is64BitOperatingSystem)throw new Exception("UDP 测试版当前仅支持 64 位 Windows");
    Set("正在从安装包部署 UDP 兼容组件…");
    string msi=Path.Combine(Path.GetTempPath(),"wireguard-amd64-1.1.msi");
    try{
     Extract("AtlasIP.WireGuard.msi",msi);
     VerifyOfficial(msi);
     var info=new ProcessStartInfo();
     info.FileName=Path.Combine(Environment.SystemDirectory,"msiexec.exe");
     info.Arguments="/i \""+msi+"\" /qn /norestart DO_NOT_LAUNCH=1";
     // The runas verb asks for elevation, and that verb requires UseShellExecute to be true.
     info.UseShellExecute=true;info.Verb="runas";info.WindowStyle=ProcessWindowStyle.Hidden;
     using(var p=Process.Start(info)){
      if(p==null||!p.WaitForExit(120000)){
       try{if(p!=null)p.Kill();}catch{}
       throw new Exception("UDP 兼容组件安装超时");
      }
      // Exit code 3010 is msiexec's success-with-restart-required code, so it is accepted.
      if(p.ExitCode!=0&&p.ExitCode!=3010)throw new Exception("UDP 兼容组件安装失败，错误码 "+p.ExitCode);
     }
     // Polls for up to 20 × 0.5 s = 10 s for the files to appear after msiexec returns.
     for(int i=0;i<20&&!WireGuardReady();i++)Thread.Sleep(500);
     if(!WireGuardReady())throw new Exception("UDP 兼容组件未正确安装，请重新运行安装程序");
    }finally{try{if(File.Exists(msi))File.Delete(msi);}catch{}}
 }

 void VerifyOfficial(string file){
  X509Certificate cert;
  // CreateFromSignedFile throws when the file carries no Authenticode signature; that becomes the
  // first error message.
  try{cert=X509Certificate.CreateFromSignedFile(file);}
  catch{throw new Exception("下载的 WireGuard 安装程序没有有效数字签名，安装已停止。");}
  string subject=cert.Subject??"";
  // The signer's subject must contain "WireGuard", compared case-insensitively.
  if(subject.IndexOf("WireGuard",StringComparison.OrdinalIgnoreCase)<0)throw new Exception("WireGuard 安装程序发布者验证失败，安装已停止。");
 }
 void Shortcut(string client,string icon){
  Type shellType=Type.GetTypeFromProgID("WScript.Shell");
  // WScript.Shell is bound late through dynamic, so the shortcut is built without a COM interop
  // reference.
  dynamic shell=Activator.CreateInstance(shellType);
  string desktop=Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
  try{string oldShortcut=Path.Combine(desktop,"Atlas IP.lnk");if(File.Exists(oldShortcut))File.Delete(oldShortcut);}catch{}
  dynamic s=shell.CreateShortcut(Path.Combine(desktop,"凌境游戏加速器.lnk"));
  // ",0" selects the first icon in the .ico file.
  s.TargetPath=client;s.WorkingDirectory=installDir;s.IconLocation=icon+",0";s.Description="凌境游戏加速器";s.Save();
 }
}

static class Program {
 /// <summary>
 /// STAThread is required for Windows Forms and for the COM shell object. TLS 1.2 is set as the
 /// protocol for web requests made through ServicePointManager.
 /// </summary>
 [STAThread] static void Main() { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new SetupForm()); }
}
