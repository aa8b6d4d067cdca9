/*
 * Updates an existing installation in place, using a checksum manifest and a zip payload embedded
 * as resources in the running assembly. Main reads the manifest and checks admin rights, the
 * install folder, the uninstall record and the service image path. It then extracts and hashes the
 * payload into a fresh work folder, backs up the files it will replace, stops the service and
 * matching processes, copies the staged files over, and records the new build. On failure it
 * restores the backups and the previous build value. SafePath confines every relative path used by
 * the other methods to its root.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Windows.Forms;
using Microsoft.Win32;
public static class UpdateInstaller {
 public const int Build=69;

 /// <summary>
 /// Lowercase hex without dashes, so results compare directly with manifest hashes, which
 /// ReadManifest limits to 0-9 and a-f.
 /// </summary>
 static string Hash(Stream stream){using(SHA256 sha=SHA256.Create()){return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();}}
 public static string FileHash(string path){using(FileStream s=File.OpenRead(path))return Hash(s);}
 /// <summary>
 /// Accepts only forward-slash relative paths with no backslash, colon, or empty, "." or ".."
 /// segment; for example, "bin/a.dll" under root C:\X gives C:\X\bin\a.dll.
 /// </summary>
 public static string SafePath(string root,string relative){
  if(string.IsNullOrWhiteSpace(relative)||relative.Contains("\\")||relative.Contains(":")||Path.IsPathRooted(relative))throw new IOException("Unsafe package path");
  foreach(string part in relative.Split('/')) if(part==".."||part=="."||part.Length==0)throw new IOException("Unsafe package component");
  string rootFull=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
  string target=Path.GetFullPath(Path.Combine(rootFull,relative.Replace('/',Path.DirectorySeparatorChar)));
  // The added separator stops a sibling such as C:\X2 from passing as inside C:\X.
  if(!target.StartsWith(rootFull+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new IOException("Package path escapes root");
  // Walks from the target up through every ancestor to the drive root and rejects any existing
  // entry that is a reparse point, so a junction or link cannot redirect writes.
  for(string p=target;!string.IsNullOrEmpty(p);p=Path.GetDirectoryName(p)){if((File.Exists(p)||Directory.Exists(p))&&(File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0)throw new IOException("Reparse point rejected: "+p);}
  return target;
 }
 /// <summary>
 /// Each line must be 64 hash characters, two spaces, then a path, so the shortest valid line is 67
 /// characters. The path is checked against the temp folder only for its form, and a repeated path,
 /// compared case-insensitively, makes Add throw.
 /// </summary>
 public static Dictionary<string,string> ReadManifest(Stream input){
  var result=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
  using(StreamReader r=new StreamReader(input)){string line;while((line=r.ReadLine())!=null){
   if(line.Length<67||line.Substring(64,2)!="  ")throw new IOException("Invalid checksum manifest");
   string h=line.Substring(0,64),p=line.Substring(66);foreach(char c in h)if(!((c>='0'&&c<='9')||(c>='a'&&c<='f')))throw new IOException("Invalid SHA256");
   SafePath(Path.GetTempPath(),p);result.Add(p,h);}}
  if(result.Count==0)throw new IOException("Empty package");
  return result;
 }
 public static void ExtractVerified(Stream archive,Dictionary<string,string> files,string stage){
  using(ZipArchive z=new ZipArchive(archive,ZipArchiveMode.Read)){
   // The equal count plus the membership and seen-once checks below mean each manifest file
   // appears exactly once in the archive.
   if(z.Entries.Count!=files.Count)throw new IOException("Package member count mismatch");
   HashSet<string> seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
   foreach(ZipArchiveEntry e in z.Entries){string expected;if(!files.TryGetValue(e.FullName,out expected)||!seen.Add(e.FullName))throw new IOException("Unexpected package member");
    // CreateNew throws if the staged file already exists.
    string dst=SafePath(stage,e.FullName);Directory.CreateDirectory(Path.GetDirectoryName(dst));using(Stream content=e.Open())using(FileStream f=new FileStream(dst,FileMode.CreateNew,FileAccess.Write))content.CopyTo(f);
    // Hashes the written file on disk rather than the stream, so the check covers what was
    // actually stored.
    if(FileHash(dst)!=expected)throw new IOException("Package checksum mismatch: "+e.FullName);}
  }
 }
 /// <summary>
 /// Maps each relative path to its original hash, or to null where no file existed, so Restore can
 /// delete files the update added.
 /// </summary>
 public static Dictionary<string,string> Backup(Dictionary<string,string> files,string root,string backup){
  var old=new Dictionary<string,string>();foreach(string rel in files.Keys){string src=SafePath(root,rel),dst=SafePath(backup,rel);
   if(!File.Exists(src)){old.Add(rel,null);continue;}string h=FileHash(src);Directory.CreateDirectory(Path.GetDirectoryName(dst));File.Copy(src,dst,false);if(FileHash(dst)!=h)throw new IOException("Recovery checksum mismatch");old.Add(rel,h);}
  return old;
 }
 /// <summary>
 /// Makes up to 31 attempts 300 ms apart and rethrows the last IOException; other exception types
 /// are not retried.
 /// </summary>
 static void CopyRetry(string source,string dest){for(int attempt=0;;attempt++){try{File.Copy(source,dest,true);return;}catch(IOException){if(attempt>=30)throw;System.Threading.Thread.Sleep(300);}}}
 public static void Restore(Dictionary<string,string> old,string root,string backup){
  foreach(KeyValuePair<string,string> kv in old){string dst=SafePath(root,kv.Key);
   if(kv.Value==null){if(File.Exists(dst))File.Delete(dst);continue;}
   // Files that already match their backup hash are skipped, so Restore works after an Apply that
   // stopped partway.
   if(File.Exists(dst)&&FileHash(dst)==kv.Value)continue;CopyRetry(SafePath(backup,kv.Key),dst);if(FileHash(dst)!=kv.Value)throw new IOException("Recovery readback mismatch");
  }
 }
 /// <summary>
 /// Throws after the failAfter-th installed file; Main passes -1, which n never reaches because it
 /// is at least 1 after the increment.
 /// </summary>
 public static void Apply(Dictionary<string,string> files,string stage,string root,int failAfter){
  int n=0;foreach(KeyValuePair<string,string> kv in files){string src=SafePath(stage,kv.Key),dst=SafePath(root,kv.Key);
   // Re-hashing the staged copy catches any change made to it since extraction.
   if(FileHash(src)!=kv.Value)throw new IOException("Staged payload changed");
   if(!File.Exists(dst)||FileHash(dst)!=kv.Value){Directory.CreateDirectory(Path.GetDirectoryName(dst));CopyRetry(src,dst);}
   if(FileHash(dst)!=kv.Value)throw new IOException("Installed checksum mismatch");if(++n==failAfter)throw new IOException("Injected transaction failure");}
 }
 static Stream Resource(string name){return Assembly.GetExecutingAssembly().GetManifestResourceStream(name);}
 /// <summary>
 /// Kills processes with the fixed name whose main module is exe, and returns only after two scans
 /// in a row find none. It tries up to 30 rounds 300 ms apart, then throws.
 /// </summary>
 static void StopInstalledProcesses(string exe){
  int cleanScans=0;
  for(int attempt=0;attempt<30;attempt++){
   bool observedRunner=false;
   // An InvalidOperationException is ignored only if the process has exited in the meantime.
   foreach(Process p in Process.GetProcessesByName("ScreenBridge")){using(p){try{if(p.HasExited)continue;if(string.Equals(p.MainModule.FileName,exe,StringComparison.OrdinalIgnoreCase)){observedRunner=true;p.Kill();if(!p.WaitForExit(10000))throw new IOException("旧程序尚未退出");}}catch(InvalidOperationException){if(!p.HasExited)throw;}}}
   cleanScans=observedRunner?0:cleanScans+1;
   if(cleanScans>=2)return;
   System.Threading.Thread.Sleep(300);
  }
  throw new IOException("ScreenBridge 后台进程尚未停止，已停止更新。");
 }
 [STAThread] public static int Main(string[] args){
  bool quiet=Array.IndexOf(args,"/quiet")>=0,verifyOnly=Array.IndexOf(args,"/verify")>=0;
  Application.EnableVisualStyles();
  string workFolder=null;
  try{
   Dictionary<string,string> files=ReadManifest(Resource("checksums"));
   // Compares the embedded streams without writing anything and returns 0 before the administrator
   // check.
   if(verifyOnly){using(ZipArchive z=new ZipArchive(Resource("payload"),ZipArchiveMode.Read)){if(z.Entries.Count!=files.Count)throw new IOException("Payload count mismatch");foreach(ZipArchiveEntry e in z.Entries)using(Stream s=e.Open())if(!files.ContainsKey(e.FullName)||Hash(s)!=files[e.FullName])throw new IOException("Payload mismatch");}return 0;}
   if(!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))throw new IOException("请通过 Windows 管理员确认运行更新安装器。");
   string installRoot=Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles"),"ScreenBridge");
   string currentExe=SafePath(installRoot,"ScreenBridge.exe");
   if(!File.Exists(currentExe))throw new IOException("此安装器用于更新已安装的 ScreenBridge；未找到现有版本。");
   using(RegistryKey uninstall=Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ScreenBridge",true)){
    // The key is opened writable because the build value is updated later; InstallLocation must
    // equal the folder under ProgramFiles, ignoring trailing backslashes.
    if(uninstall==null||!string.Equals(Path.GetFullPath(Convert.ToString(uninstall.GetValue("InstallLocation"))).TrimEnd('\\'),installRoot,StringComparison.OrdinalIgnoreCase))throw new IOException("安装目录记录不一致，已停止更新。");
    // A recorded build equal to Build is allowed, so the same build can be reinstalled.
    object recordedBuild=uninstall.GetValue("ScreenBridgeBuild");int oldBuild;if(!int.TryParse(Convert.ToString(recordedBuild),out oldBuild)||oldBuild>Build)throw new IOException("版本记录无效或比安装包更新，已停止更新。");
    using(RegistryKey service=Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\ScreenBridge"))if(service==null||!string.Equals(Convert.ToString(service.GetValue("ImagePath")),"\""+currentExe+"\" --service",StringComparison.OrdinalIgnoreCase))throw new IOException("后台服务路径不符合现有安装，已停止更新。");
    // Exit codes: 0 success, 1 failure, 2 cancelled.
    if(!quiet&&MessageBox.Show("更新 ScreenBridge 到 Build69？\n现有连接将暂时断开。账号、设备授权及网络设置保持。\n更新完成后请从原桌面快捷方式打开。","ScreenBridge 更新",MessageBoxButtons.OKCancel,MessageBoxIcon.Information)!=DialogResult.OK)return 2;
    // A unique folder inside the install root; it is kept after the run so the report files stay
    // there.
    workFolder=Path.Combine(installRoot,".update69-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(workFolder);
    string stage=Path.Combine(workFolder,"payload"),backup=Path.Combine(workFolder,"recovery");
    using(Stream package=Resource("payload"))ExtractVerified(package,files,stage);
    // The staged executable's private version part must equal Build.
    if(FileVersionInfo.GetVersionInfo(Path.Combine(stage,"ScreenBridge.exe")).FilePrivatePart!=Build)throw new IOException("安装包内部版本错误。");
    var old=Backup(files,installRoot,backup);
    using(ServiceController sc=new ServiceController("ScreenBridge")){
     // Any status other than Stopped counts as running, and only then is the service restarted
     // afterwards.
     bool running=sc.Status!=ServiceControllerStatus.Stopped;
     try{
      if(running){sc.Stop();sc.WaitForStatus(ServiceControllerStatus.Stopped,TimeSpan.FromSeconds(30));}
      StopInstalledProcesses(currentExe);
      Apply(files,stage,installRoot,-1);
      if(running){sc.Start();sc.WaitForStatus(ServiceControllerStatus.Running,TimeSpan.FromSeconds(30));}
      // The build record is written last, after the files are installed and the service is back.
      uninstall.SetValue("ScreenBridgeBuild",Build.ToString());
     }catch(Exception ex){
      // Rollback stops the service if needed, restores the files, puts the original build value
      // back and restarts the service. If rollback fails, both errors are wrapped together;
      // otherwise the original exception is rethrown.
      File.WriteAllText(Path.Combine(workFolder,"INSTALL_ERROR.txt"),ex.ToString());
      try{
       sc.Refresh();if(sc.Status!=ServiceControllerStatus.Stopped){sc.Stop();sc.WaitForStatus(ServiceControllerStatus.Stopped,TimeSpan.FromSeconds(30));}
       Restore(old,installRoot,backup);uninstall.SetValue("ScreenBridgeBuild",recordedBuild);
       if(running){sc.Start();sc.WaitForStatus(ServiceControllerStatus.Running,TimeSpan.FromSeconds(30));}
       File.WriteAllText(Path.Combine(workFolder,"ROLLED_BACK.txt"),"Original application files and build record restored.");
      }catch(Exception rollback){throw new AggregateException("Update and recovery failed",ex,rollback);}
      throw;
     }
     File.WriteAllText(Path.Combine(workFolder,"RESULT.txt"),"Build69 installed and SHA256 readback passed. Files="+files.Count+"; previous="+oldBuild+"; service="+sc.Status+"; configuration/network unchanged.\r\n"+DateTime.UtcNow.ToString("o"));
    }
   }
   if(!quiet)MessageBox.Show("Build69 更新完成。请从原来的 ScreenBridge 桌面快捷方式打开。","ScreenBridge",MessageBoxButtons.OK,MessageBoxIcon.Information);
   return 0;
  }catch(Exception ex){
   // FAILED.txt is written only once the work folder exists; earlier errors are only shown.
   if(workFolder!=null)File.WriteAllText(Path.Combine(workFolder,"FAILED.txt"),ex.ToString());
   if(!quiet)MessageBox.Show(ex.Message,"ScreenBridge 更新未完成",MessageBoxButtons.OK,MessageBoxIcon.Error);
   return 1;
  }
 }
}
