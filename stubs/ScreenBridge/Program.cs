// Stand-in for the ScreenBridge application that the installers deliver. Its file version's
// private part is the build (AppBuild); with --service it runs until it is stopped, else it exits.
using System.Threading;

public static class Program {
    public static void Main(string[] args) { if (args.Length > 0 && args[0] == "--service") Thread.Sleep(Timeout.Infinite); }
}
