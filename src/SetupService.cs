/*
 * Installs, commits, rolls back and uninstalls the application as a helper that needs elevation
 * for most operations, keeping a recovery folder under the install root that records what to undo.
 * Prepare checks the existing service and uninstall registration, backs up the files named in the
 * manifest plus the helper and its checksum list, and saves a State to state.json before stopping
 * the service, the application and other helper copies. Commit checks the new files and build,
 * creates or starts the service, rewrites the uninstall key and marks the state committed.
 * Rollback restores files, registry and service from that saved state while it is uncommitted, so
 * prepare must run before commit or rollback. Main maps command-line verbs to these steps and
 * turns any exception into exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Web.Script.Serialization;

public static class SetupService {
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ScreenBridge";
    const string ServiceKey = @"SYSTEM\CurrentControlSet\Services\ScreenBridge";
    /// <summary>
    /// Must equal the private part of the file version of the installed executable; an existing
    /// registration whose recorded build is higher than this is refused as a downgrade.
    /// </summary>
    const int Build = 138;
    static string Root { get { return Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles"), "ScreenBridge"); } }
    /// <summary>
    /// An uncommitted state file in this folder blocks a new prepare; committed or rolled-back
    /// folders are renamed aside with a GUID suffix rather than deleted.
    /// </summary>
    static string Tx { get { return Path.Combine(Root, ".setup72-recovery"); } }
    static string Exe { get { return Path.Combine(Root, "ScreenBridge.exe"); } }
    static JavaScriptSerializer Json = new JavaScriptSerializer();
    /// <summary>
    /// Values keeps each uninstall-key value as a string and Kinds keeps its RegistryValueKind as
    /// an int, so Rollback can turn DWord entries back into integers; Files is what Backup returns
    /// and what Restore later receives.
    /// </summary>
    public class State { public bool HadService; public bool WasRunning; public bool HadRegistry; public bool CreatedService; public bool Committed; public Dictionary<string, string> Files; public Dictionary<string, string> Values; public Dictionary<string,int> Kinds; }
    /// <summary>
    /// Rewrites the whole state each time; Commit saves CreatedService before running the service
    /// creation, so a failed create is still cleaned up by rollback.
    /// </summary>
    static void Save(State s) { File.WriteAllText(Path.Combine(Tx, "state.json"), Json.Serialize(s)); }
    /// <summary>
    /// Runs the embedded PowerShell policy script, but only from the installed helper path, and for
    /// "allow" only after every manifest hash and the build check pass.
    /// </summary>
    static int Firewall(string operation) {
        if (!String.Equals(Assembly.GetExecutingAssembly().Location, Path.Combine(Root, "ScreenBridgeSetupService.exe"), StringComparison.OrdinalIgnoreCase)) throw new IOException("Run the installed complete setup helper");
        if (operation == "allow") Verify(Root, Manifest(Path.Combine(Root, "SETUP_SHA256SUMS.txt")));
        string script;
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ScreenBridge.FirewallPolicy"))
        using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) script = reader.ReadToEnd();
        // EncodedCommand takes base64 of UTF-16LE text, hence Encoding.Unicode.
        ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell\\v1.0\\powershell.exe"), "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)));
        startInfo.UseShellExecute = false; startInfo.CreateNoWindow = true; startInfo.RedirectStandardOutput = true; startInfo.RedirectStandardError = true; startInfo.StandardOutputEncoding = Encoding.UTF8; startInfo.StandardErrorEncoding = Encoding.UTF8;
        // Root and action go in through environment variables, so the encoded script text stays
        // the same for every call.
        startInfo.EnvironmentVariables["SCREENBRIDGE_FIREWALL_ROOT"] = Root;
        startInfo.EnvironmentVariables["SCREENBRIDGE_FIREWALL_ACTION"] = operation;
        using (Process process = Process.Start(startInfo)) {
            string output, error;
            int code = CompleteProcess(process, out output, out error);
            Console.OutputEncoding = new UTF8Encoding(false);
            if (code != 0) { Console.Error.WriteLine(error); return code; }
            Console.Write(output); return 0;
        }
    }
    /// <summary>
    /// Both pipes are read asynchronously before waiting, so a child that writes a lot cannot block
    /// on a full pipe; after 60 seconds the child is killed and 1 is returned with a note appended
    /// to the error text.
    /// </summary>
    public static int CompleteProcess(Process process, out string output, out string error) {
        Task<string> outputTask = process.StandardOutput.ReadToEndAsync(), errorTask = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(60000)) {
            process.Kill(); process.WaitForExit(); output = outputTask.GetAwaiter().GetResult(); error = errorTask.GetAwaiter().GetResult() + "\nFirewall check timed out; check actual rule status again."; return 1;
        }
        output = outputTask.GetAwaiter().GetResult(); error = errorTask.GetAwaiter().GetResult(); return process.ExitCode;
    }
    /// <summary>
    /// Kills other running helper copies whose module is the installed helper, skipping this
    /// process, and fails if one survives 10 seconds.
    /// </summary>
    static void StopInstalledHelpers() {
        string helper = Path.Combine(Root, "ScreenBridgeSetupService.exe");
        foreach (Process candidate in Process.GetProcessesByName("ScreenBridgeSetupService")) {
            using (candidate) {
                if (candidate.Id == Process.GetCurrentProcess().Id) continue;
                try {
                    // InvalidOperationException arises when the process exits between checks; it
                    // is ignored only if the process has in fact exited.
                    if (!candidate.HasExited && String.Equals(candidate.MainModule.FileName, helper, StringComparison.OrdinalIgnoreCase)) { candidate.Kill(); if (!candidate.WaitForExit(10000)) throw new IOException("Installed setup helper did not exit"); }
                } catch (InvalidOperationException) { if (!candidate.HasExited) throw; }
            }
        }
    }
    static State Load() { return Json.Deserialize<State>(File.ReadAllText(Path.Combine(Tx, "state.json"))); }
    static Dictionary<string, string> Manifest(string path) { using (FileStream stream = File.OpenRead(path)) return UpdateInstaller.ReadManifest(stream); }
    public static void Verify(string root, Dictionary<string, string> files) {
        // Every manifest entry must hash to its listed value before the build number is compared.
        foreach (KeyValuePair<string, string> item in files) if (UpdateInstaller.FileHash(UpdateInstaller.SafePath(root, item.Key)) != item.Value) throw new IOException("SHA256 mismatch: " + item.Key);
        if (FileVersionInfo.GetVersionInfo(Path.Combine(root, "ScreenBridge.exe")).FilePrivatePart != Build) throw new IOException("Full installer helper and application builds do not match");
    }
    /// <summary>
    /// Fails on a nonzero exit or no exit within 30 seconds; the message names only the first word
    /// of the arguments, such as create or delete.
    /// </summary>
    static void Sc(string arguments) { using (Process process = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe"), arguments) { UseShellExecute = false, CreateNoWindow = true })) if (!process.WaitForExit(30000) || process.ExitCode != 0) throw new IOException("Service operation failed: " + arguments.Split(' ')[0]); }
    /// <summary>
    /// Repeats up to 30 rounds 300 ms apart and returns only after two rounds in a row find no
    /// matching process, so something that restarts the application is caught. Example: found,
    /// found, none, none returns on the fourth round.
    /// </summary>
    static void StopProcesses() {
        int stable = 0;
        for (int attempt = 0; attempt < 30; attempt++) {
            bool found = false;
            foreach (Process candidate in Process.GetProcessesByName("ScreenBridge"))
             using (candidate) try {
              if (!candidate.HasExited && String.Equals(candidate.MainModule.FileName, Exe, StringComparison.OrdinalIgnoreCase)) { found = true; candidate.Kill(); if (!candidate.WaitForExit(10000)) throw new IOException("Application did not exit"); }
             } catch (InvalidOperationException) { if (!candidate.HasExited) throw; }
            stable = found ? 0 : stable + 1;
            if (stable == 2) return; Thread.Sleep(300);
        }
        throw new IOException("Application keeps restarting; installation stopped");
    }
    static bool HasService() { using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServiceKey)) return key != null; }
    static void CheckService() {
        // Passes only when no service key exists or its ImagePath is exactly the quoted executable
        // plus --service, the same form Commit creates.
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServiceKey)) if (key != null && !String.Equals(Convert.ToString(key.GetValue("ImagePath")), "\"" + Exe + "\" --service", StringComparison.OrdinalIgnoreCase)) throw new IOException("Existing service belongs to a different installation");
    }
    static void StopService() { if (HasService()) using (ServiceController controller = new ServiceController("ScreenBridge")) if (controller.Status != ServiceControllerStatus.Stopped) { controller.Stop(); controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30)); } }
    /// <summary>
    /// Refresh makes the status current before it is compared.
    /// </summary>
    static void StartService() { using (ServiceController controller = new ServiceController("ScreenBridge")) { controller.Refresh(); if (controller.Status != ServiceControllerStatus.Running) { controller.Start(); controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30)); } } }

    /// <summary>
    /// Only files that exist and whose hash differs from the manifest are opened exclusively for
    /// read and write; files already matching or absent are skipped.
    /// </summary>
    public static void CheckChangedFilesWritable(string root, Dictionary<string, string> files) {
        foreach (KeyValuePair<string, string> item in files) {
            string path = UpdateInstaller.SafePath(root, item.Key);
            if (!File.Exists(path) || UpdateInstaller.FileHash(path) == item.Value) continue;
            // Errors other than IO or access errors are rethrown as they are; those two are
            // wrapped with the low 16 bits of HResult as the Windows error code.
            try { using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } }
            catch (Exception exception) { if (!(exception is IOException) && !(exception is UnauthorizedAccessException)) throw; throw new IOException("无法更新文件 " + item.Key + "，文件被占用或没有写入权限。请关闭占用程序后重试。Windows 错误码 " + (exception.HResult & 0xffff) + "。", exception); }
        }
    }

    static void Prepare(string manifest) {
        // The path returned by SafePath is discarded.
        UpdateInstaller.SafePath(Root, "ScreenBridge.exe"); CheckService();
        // A previous uncommitted state stops here for recovery; a committed one is moved out of
        // the way.
        if (Directory.Exists(Tx)) { State old = Load(); if (!old.Committed) throw new IOException("Previous installation requires recovery: " + Tx); Directory.Move(Tx, Tx + "-" + Guid.NewGuid().ToString("N")); }
        State state = new State { HadService = HasService(), Values = new Dictionary<string,string>(), Kinds = new Dictionary<string,int>() };
        // Without an uninstall key, an existing executable or service counts as an unregistered
        // install and is refused.
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(UninstallKey)) {
            state.HadRegistry = key != null;
            if (key != null) {
                // Trailing backslashes are trimmed before the case-insensitive comparison with
                // Root.
                if (!String.Equals(Convert.ToString(key.GetValue("InstallLocation")).TrimEnd('\\'), Root, StringComparison.OrdinalIgnoreCase)) throw new IOException("Unsupported existing installation directory");
                int previousBuild;
                // A record equal to Build passes, so the same build can be reinstalled.
                if (!Int32.TryParse(Convert.ToString(key.GetValue("ScreenBridgeBuild")), out previousBuild) || previousBuild > Build) throw new IOException("Missing version record or newer version already installed");
                foreach (string name in key.GetValueNames()) {
                    RegistryValueKind kind = key.GetValueKind(name);
                    // Only kinds that Rollback can rebuild from strings are accepted;
                    // DoNotExpandEnvironmentNames keeps environment references unexpanded.
                    if (kind != RegistryValueKind.String && kind != RegistryValueKind.DWord && kind != RegistryValueKind.ExpandString) throw new IOException("Unsupported existing registry value");
                    state.Values[name] = Convert.ToString(key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames)); state.Kinds[name] = (int)kind;
                }
            }
            else if (File.Exists(Exe) || state.HadService) throw new IOException("Unregistered existing installation; refusing to overwrite");
        }
        // Any status other than Stopped, such as StartPending, counts as running and is restarted
        // after commit or rollback.
        if (state.HadService) using (ServiceController controller = new ServiceController("ScreenBridge")) state.WasRunning = controller.Status != ServiceControllerStatus.Stopped;
        Directory.CreateDirectory(Tx); Dictionary<string, string> changed;
        // Nothing is stopped or changed before the state is saved, so a failure up to then deletes
        // the new recovery folder: left without its state file, it would block every later prepare
        // and rollback.
        try {
            changed = Manifest(manifest); changed["ScreenBridgeSetupService.exe"] = String.Empty; changed["SETUP_SHA256SUMS.txt"] = String.Empty;
            state.Files = UpdateInstaller.Backup(changed, Root, Path.Combine(Tx, "files")); Save(state);
        } catch { Directory.Delete(Tx, true); throw; }
        // From here the state file exists, so any failure while stopping or checking writability
        // runs a full rollback.
        try { StopService(); StopProcesses(); StopInstalledHelpers(); CheckChangedFilesWritable(Root, changed); } catch { Rollback(); throw; }
    }

    /// <summary>
    /// Example: no service and a registration present creates nothing unless repairService is set;
    /// a fresh install with neither creates the service.
    /// </summary>
    public static bool ShouldCreateService(bool hadService, bool hadRegistry, bool repairService) { return !hadService && (!hadRegistry || repairService); }
    /// <summary>
    /// The executable's build is checked again here, then the service is started if it was running
    /// before or was just created.
    /// </summary>
    static void Commit(string manifest, bool repairService) { State state = Load(); Verify(Root, Manifest(manifest)); if (FileVersionInfo.GetVersionInfo(Exe).FilePrivatePart != Build) throw new IOException("Wrong application build"); if (ShouldCreateService(state.HadService, state.HadRegistry, repairService)) { state.CreatedService = true; Save(state); Sc("create ScreenBridge binPath= \"\\\"" + Exe + "\\\" --service\" start= auto DisplayName= \"ScreenBridge Service\""); } if (state.WasRunning || state.CreatedService) StartService();
        // Registration is written only after the service step succeeds, recording Build as a
        // string so Prepare can parse it.
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(UninstallKey)) { key.SetValue("InstallLocation", Root); key.SetValue("DisplayName", "ScreenBridge"); key.SetValue("DisplayVersion", "0.1.0-test.138"); key.SetValue("ScreenBridgeBuild", Build.ToString()); key.SetValue("DisplayIcon", Exe); key.SetValue("Publisher", "ScreenBridge"); key.SetValue("UninstallString", "\"" + Path.Combine(Root, "unins000.exe") + "\""); key.SetValue("SystemComponent", 1, RegistryValueKind.DWord); }
        // Once committed, Rollback does nothing with this state and the next Prepare moves the
        // folder aside.
        state.Committed = true; Save(state);
    }
    /// <summary>
    /// Does nothing when there is no state file or the state is committed.
    /// </summary>
    static void Rollback() {
        if (!File.Exists(Path.Combine(Tx, "state.json"))) return; State state = Load(); if (state.Committed) return;
        // Everything is stopped before files are restored so none of them is held open.
        CheckService(); StopService(); StopProcesses(); StopInstalledHelpers(); UpdateInstaller.Restore(state.Files, Root, Path.Combine(Tx, "files"));
        if (state.CreatedService && HasService()) Sc("delete ScreenBridge");
        // Removes all current values before writing the saved ones, so values added by the new
        // version go away; with no earlier registration the whole key is deleted.
        if (state.HadRegistry) using (RegistryKey key = Registry.LocalMachine.CreateSubKey(UninstallKey)) { foreach (string name in key.GetValueNames()) key.DeleteValue(name); foreach (KeyValuePair<string, string> item in state.Values) { RegistryValueKind kind = (RegistryValueKind)state.Kinds[item.Key]; key.SetValue(item.Key, kind == RegistryValueKind.DWord ? (object)Int32.Parse(item.Value) : item.Value, kind); } } else Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false);
        if (state.WasRunning) StartService();
        // The folder is renamed so a later Prepare does not treat it as pending recovery.
        File.WriteAllText(Path.Combine(Tx, "ROLLED_BACK.txt"), "Original files, registration and service state restored."); Directory.Move(Tx, Tx + "-rolled-back-" + Guid.NewGuid().ToString("N"));
    }
    public static int Main(string[] args) {
        try {
            // Verify and firewall-status run before the administrator check; the other verbs need
            // elevation.
            if (args.Length >= 3 && args[0] == "verify") { Dictionary<string,string> files=Manifest(args[2]); Verify(args[1],files); Console.WriteLine("Verified " + files.Count + " payload files"); return 0; }
            if (args.Length == 1 && args[0] == "firewall-status") return Firewall("status");
            if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) throw new IOException("Administrator confirmation required");
            if (args.Length == 1 && args[0] == "firewall-confirmed") return Firewall("allow");
            // A missing second argument throws an index exception, which the catch below reports
            // with exit code 1.
            if (args[0] == "prepare") Prepare(args[1]);
            else if (args[0] == "commit") Commit(args[1], Array.IndexOf(args, "--repair-service") >= 0);
            else if (args[0] == "rollback") Rollback();
            else if (args[0] == "uninstall-stop") { CheckService(); StopService(); StopProcesses(); }
            else if (args[0] == "uninstall-finish") { CheckService(); if (HasService()) Sc("delete ScreenBridge"); Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false); }
            else throw new IOException("Unknown operation");
            return 0;
        } catch (Exception exception) { Console.Error.WriteLine(exception.Message); return 1; }
    }
}
