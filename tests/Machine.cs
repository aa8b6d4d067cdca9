/*
 * Gives each test a machine of its own in a fresh temporary folder and runs the built programs on
 * it as child processes. Environment variables point each child at that folder: ProgramFiles at
 * Folder/pf, Mono's registry at Folder/registry and the firewall rules at Rules. The tests then
 * read and edit registry values directly in the values.xml files Mono keeps there, and find
 * service processes by scanning /proc. Dispose kills any service processes still found and then
 * deletes the folder, so every test wraps its Machine in using.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

// The programs start X servers and services of their own: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A machine of one test's own: ProgramFiles, the registry and the firewall rules in a temporary folder, and the built programs started on it as the README starts them.</summary>
public sealed class Machine : IDisposable {
    /// <summary>
    /// Goes two folders up from the test assembly's base directory, so the test output must sit
    /// exactly two levels below the repository root for out/ and stubs/ to resolve.
    /// </summary>
    public static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", ".."));
    public static readonly string Package = Path.Combine(Repo, "out", "setup"), Manifest = Path.Combine(Package, "SETUP_SHA256SUMS.txt");
    /// <summary>
    /// Both keys are read through ValuesFile, which maps only into LocalMachine; Service is the key
    /// that sc create writes and ServiceController reads.
    /// </summary>
    public const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ScreenBridge", Service = @"SYSTEM\CurrentControlSet\Services\ScreenBridge";
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "screenbridge-test-" + Guid.NewGuid().ToString("N"));
    public string Root { get { return Path.Combine(Folder, "pf", "ScreenBridge"); } }
    public string Rules { get { return Path.Combine(Folder, "rules.json"); } }
    /// <summary>
    /// Root is not created here: Install copies into it right after prepare, so prepare is expected
    /// to make it.
    /// </summary>
    public Machine() { Directory.CreateDirectory(Path.Combine(Folder, "pf")); Directory.CreateDirectory(Path.Combine(Folder, "registry")); }

    public struct Result { public int Code; public string Out, Error; }
    public Result Run(string program, params string[] args) {
        // Each argument is wrapped in double quotes and the results are joined with spaces,
        // without escaping, so arguments must not contain a quote; for example ("a b", "c")
        // becomes "a b" "c" with each part quoted.
        ProcessStartInfo start = new ProcessStartInfo(program, String.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        start.EnvironmentVariables["ProgramFiles"] = Path.Combine(Folder, "pf"); start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Folder, "registry"); start.EnvironmentVariables["NETSECURITY_RULES_FILE"] = Rules;
        // The stubs/path folder goes first on PATH, joined with the Unix ':' separator, so
        // commands such as sc resolve there before any others.
        start.EnvironmentVariables["PATH"] = Path.Combine(Repo, "stubs", "path") + ":" + Environment.GetEnvironmentVariable("PATH");
        // Both pipes are drained asynchronously before WaitForExit, because a child that fills one
        // pipe while the other is being read synchronously would block both processes.
        using (Process process = Process.Start(start)) { var output = process.StandardOutput.ReadToEndAsync(); var error = process.StandardError.ReadToEndAsync(); process.WaitForExit(); return new Result { Code = process.ExitCode, Out = output.Result, Error = error.Result }; }
    }
    /// <summary>
    /// Setup runs the helper from Package, while Installed runs the copy inside Root; the firewall
    /// tests rely on the two behaving differently.
    /// </summary>
    public Result Setup(params string[] args) { return Run("mono", new[] { Path.Combine(Package, "ScreenBridgeSetupService.exe") }.Concat(args).ToArray()); }
    public Result Installed(string command) { return Run("mono", Path.Combine(Root, "ScreenBridgeSetupService.exe"), command); }
    /// <summary>
    /// xvfb-run -a picks a free display number, which is why tests must not run in parallel.
    /// </summary>
    public Result Update(string option) { return Run("xvfb-run", "-a", "mono", Path.Combine(Repo, "out", "update", "UpdateInstaller.exe"), option); }
    /// <summary>The README's install: prepare, copy the package into Root, commit.</summary>
    public void Install(params string[] commitOptions) {
        Assert.Equal(0, Setup("prepare", Manifest).Code);
        foreach (string file in Directory.GetFiles(Package)) File.Copy(file, Path.Combine(Root, Path.GetFileName(file)), true);
        Result commit = Setup(new[] { "commit", Manifest }.Concat(commitOptions).ToArray()); Assert.True(commit.Code == 0, commit.Error);
    }

    /// <summary>
    /// For example, SYSTEM\CurrentControlSet\Services\ScreenBridge maps to
    /// registry/LocalMachine/system/currentcontrolset/services/screenbridge/values.xml under
    /// Folder.
    /// </summary>
    string ValuesFile(string key) { return Path.Combine(Folder, "registry", "LocalMachine", key.ToLowerInvariant().Replace('\\', '/'), "values.xml"); }
    /// <summary>
    /// A key counts as present whenever its folder exists, even if it holds no values.xml.
    /// </summary>
    public bool HasKey(string key) { return Directory.Exists(Path.GetDirectoryName(ValuesFile(key))); }
    /// <summary>A key's values as Mono's registry keeps them, each as "type:data".</summary>
    public Dictionary<string, string> Values(string key) { return XDocument.Load(ValuesFile(key)).Root.Elements("value").ToDictionary(v => (string)v.Attribute("name"), v => (string)v.Attribute("type") + ":" + v.Value); }
    public void SetValue(string key, string name, string type, string data) {
        // Any existing value with the same name is removed first, so each name appears at most
        // once; type is the bare prefix that Values shows, such as string or expand.
        XDocument document = XDocument.Load(ValuesFile(key)); document.Root.Elements("value").Where(v => (string)v.Attribute("name") == name).Remove();
        document.Root.Add(new XElement("value", new XAttribute("name", name), new XAttribute("type", type), data)); File.WriteAllText(ValuesFile(key), document.Root.ToString());
    }

    /// <summary>The ids of the running processes of Root's ScreenBridge.exe --service.</summary>
    public int[] ServiceProcesses() {
        // A cmdline file holds the arguments with a NUL after each one, so this suffix matches any
        // process whose last two arguments are this exe and --service, whatever program launched
        // it.
        string image = Path.Combine(Root, "ScreenBridge.exe") + "\0--service\0";
        // Only all-digit entries are processes; a process that exits between the listing and the
        // read raises an IOException and is skipped.
        return Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(p => p.All(Char.IsDigit)).Where(p => { try { return File.ReadAllText("/proc/" + p + "/cmdline").EndsWith(image); } catch (IOException) { return false; } }).Select(Int32.Parse).ToArray();
    }
    /// <summary>
    /// A process that has already exited makes GetProcessById throw ArgumentException, and that id
    /// is skipped.
    /// </summary>
    public void Dispose() { foreach (int id in ServiceProcesses()) try { Process.GetProcessById(id).Kill(); } catch (ArgumentException) { } Directory.Delete(Folder, true); }
}
