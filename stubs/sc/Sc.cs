// Stand-in for Windows' sc.exe with the two commands the setup helper runs, on the service keys
// SYSTEM\CurrentControlSet\Services\<name> that the System.ServiceProcess stand-in reads:
//   sc create <name> binPath= <command line> start= auto DisplayName= <text>
//   sc delete <name>
// It exits 0 when done, else 1 with the reason.
using System;
using System.Collections.Generic;
using Microsoft.Win32;

public static class Sc {
    const string Services = @"SYSTEM\CurrentControlSet\Services\";
    public static int Main(string[] args) {
        try {
            using (RegistryKey existing = Registry.LocalMachine.OpenSubKey(Services + args[1])) {
                if (args[0] == "create") {
                    if (existing != null) throw new InvalidOperationException("[SC] CreateService FAILED 1073: The specified service already exists.");
                    Dictionary<string, string> options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 2; i + 1 < args.Length; i += 2) options[args[i]] = args[i + 1];
                    int start = Array.IndexOf(new[] { "boot", "system", "auto", "demand", "disabled" }, options["start="]); if (start < 0) throw new ArgumentException("Unsupported start= " + options["start="]);
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Services + args[1])) { key.SetValue("ImagePath", options["binPath="], RegistryValueKind.ExpandString); key.SetValue("Start", start, RegistryValueKind.DWord); key.SetValue("DisplayName", options["DisplayName="]); }
                }
                else if (args[0] == "delete") { if (existing == null) throw new InvalidOperationException("[SC] OpenService FAILED 1060: The specified service does not exist as an installed service."); Registry.LocalMachine.DeleteSubKeyTree(Services + args[1]); }
                else throw new ArgumentException("Unsupported command " + args[0]);
            }
            Console.WriteLine("[SC] " + args[0] + " SUCCESS"); return 0;
        } catch (Exception exception) { Console.Error.WriteLine(exception.Message); return 1; }
    }
}
