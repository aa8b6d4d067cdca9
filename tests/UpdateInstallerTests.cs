/*
 * Tests the build-69 update installer in two ways: end-to-end runs of the packaged
 * UpdateInstaller.exe on a Machine, and direct calls to ExtractVerified, Backup, Apply and Restore
 * on in-memory zips. The quiet tests first lower the recorded build to 60 so that the installed
 * build 138 reads as older. When build 138 is left as it is, the update must refuse and change
 * nothing. Zip and Hash build the packages and digests that the static tests check against each
 * other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

public class UpdateInstallerTests {
    /// <summary>
    /// These are the files the quiet update is expected to place in Root, byte for byte.
    /// </summary>
    static readonly string Payload = Path.Combine(Machine.Repo, "out", "app69");

    /// <summary>
    /// /verify checks only the payload embedded in the installer, so no Install is needed first.
    /// </summary>
    [Fact] public void VerifyChecksTheEmbeddedPayload() { using (Machine machine = new Machine()) Assert.Equal(0, machine.Update("/verify").Code); }

    [Fact] public void QuietUpdateInstallsBuild69AndRestartsTheService() {
        using (Machine machine = new Machine()) {
            machine.Install(); machine.SetValue(Machine.Uninstall, "ScreenBridgeBuild", "string", "60"); int before = machine.ServiceProcesses().Single();
            Assert.Equal(0, machine.Update("/quiet").Code);
            foreach (string file in Directory.GetFiles(Payload)) Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(machine.Root, Path.GetFileName(file))));
            Assert.Equal("string:69", machine.Values(Machine.Uninstall)["ScreenBridgeBuild"]); Assert.NotEqual(before, machine.ServiceProcesses().Single());
            // RESULT.txt may sit in any folder below Root; its text must report two files,
            // previous build 60 and the service running.
            Assert.StartsWith("Build69 installed and SHA256 readback passed. Files=2; previous=60; service=Running;", File.ReadAllText(Directory.GetFiles(machine.Root, "RESULT.txt", SearchOption.AllDirectories).Single()));
        }
    }

    [Fact] public void QuietUpdateRefusesTheNewerBuild138Installation() {
        using (Machine machine = new Machine()) {
            machine.Install(); byte[] exe = File.ReadAllBytes(Path.Combine(machine.Root, "ScreenBridge.exe"));
            Assert.Equal(1, machine.Update("/quiet").Code);
            // A refused update must not even create a .update69- work folder.
            Assert.Equal(exe, File.ReadAllBytes(Path.Combine(machine.Root, "ScreenBridge.exe"))); Assert.Equal("string:138", machine.Values(Machine.Uninstall)["ScreenBridgeBuild"]); Assert.Empty(Directory.GetDirectories(machine.Root, ".update69-*"));
        }
    }

    [Fact] public void QuietUpdateRollsBackWhenAFileCannotBeApplied() {
        using (Machine machine = new Machine()) {
            machine.Install(); machine.SetValue(Machine.Uninstall, "ScreenBridgeBuild", "string", "60");
            // Replacing the config file with a directory of the same name makes applying that file
            // fail, which forces the update to roll back.
            string config = Path.Combine(machine.Root, "ScreenBridge.exe.config"); File.Delete(config); Directory.CreateDirectory(config); byte[] exe = File.ReadAllBytes(Path.Combine(machine.Root, "ScreenBridge.exe"));
            Assert.Equal(1, machine.Update("/quiet").Code);
            Assert.Equal(exe, File.ReadAllBytes(Path.Combine(machine.Root, "ScreenBridge.exe"))); Assert.Equal("string:60", machine.Values(Machine.Uninstall)["ScreenBridgeBuild"]); Assert.Single(machine.ServiceProcesses());
            // The failed update keeps its work folder, which must hold both ROLLED_BACK.txt and
            // FAILED.txt.
            string work = Directory.GetDirectories(machine.Root, ".update69-*").Single(); Assert.True(File.Exists(Path.Combine(work, "ROLLED_BACK.txt"))); Assert.True(File.Exists(Path.Combine(work, "FAILED.txt")));
        }
    }

    static MemoryStream Zip(params string[] namesAndContents) {
        MemoryStream stream = new MemoryStream();
        // Arguments alternate between entry name and content. leaveOpen is true so the stream
        // survives disposing the archive, which writes the zip's central directory. StreamWriter
        // writes UTF-8 without a BOM, matching the bytes that Hash digests.
        using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create, true)) for (int i = 0; i < namesAndContents.Length; i += 2) using (StreamWriter writer = new StreamWriter(zip.CreateEntry(namesAndContents[i]).Open())) writer.Write(namesAndContents[i + 1]);
        stream.Position = 0; return stream;
    }
    /// <summary>
    /// BitConverter gives uppercase pairs separated by dashes, such as "AB-CD"; removing the dashes
    /// and lowering the case yields the 64 lowercase hex characters a manifest uses.
    /// </summary>
    static string Hash(string content) { return BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(content))).Replace("-", "").ToLowerInvariant(); }

    [Fact] public void ExtractVerifiedRefusesAWrongCountAnUnexpectedMemberAndAChangedOne() {
        string stage = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        try {
            Dictionary<string, string> files = new Dictionary<string, string> { { "a.txt", Hash("a") }, { "b/c.txt", Hash("c") } };
            // Each case extracts to its own folder (stage plus 1, 2 or 3); the finally block
            // deletes every folder that starts with stage's name.
            Assert.Equal("Package member count mismatch", Assert.Throws<IOException>(() => UpdateInstaller.ExtractVerified(Zip("a.txt", "a"), files, stage + "1")).Message);
            Assert.Equal("Unexpected package member", Assert.Throws<IOException>(() => UpdateInstaller.ExtractVerified(Zip("a.txt", "a", "d.txt", "c"), files, stage + "2")).Message);
            // The member count and names match here, so only the content of b/c.txt differs from
            // its expected hash.
            Assert.Equal("Package checksum mismatch: b/c.txt", Assert.Throws<IOException>(() => UpdateInstaller.ExtractVerified(Zip("a.txt", "a", "b/c.txt", "changed"), files, stage + "3")).Message);
        } finally { foreach (string folder in Directory.GetDirectories(Path.GetTempPath(), Path.GetFileName(stage) + "*")) Directory.Delete(folder, true); }
    }

    [Fact] public void ApplyFailingAfterOneFileIsUndoneByRestore() {
        string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), stage = Path.Combine(root, "stage"), install = Path.Combine(root, "install"), backup = Path.Combine(root, "backup");
        try {
            Dictionary<string, string> files = new Dictionary<string, string> { { "a.txt", Hash("new a") }, { "b.txt", Hash("new b") } };
            UpdateInstaller.ExtractVerified(Zip("a.txt", "new a", "b.txt", "new b"), files, stage);
            Directory.CreateDirectory(install); File.WriteAllText(Path.Combine(install, "a.txt"), "old a");
            Dictionary<string, string> old = UpdateInstaller.Backup(files, install, backup);
            // The final argument 1 makes Apply fail after one file, leaving a.txt new and b.txt
            // not yet written.
            Assert.Equal("Injected transaction failure", Assert.Throws<IOException>(() => UpdateInstaller.Apply(files, stage, install, 1)).Message);
            Assert.Equal("new a", File.ReadAllText(Path.Combine(install, "a.txt"))); Assert.False(File.Exists(Path.Combine(install, "b.txt")));
            // The backup of a.txt taken before Apply lets Restore bring back "old a".
            UpdateInstaller.Restore(old, install, backup);
            Assert.Equal("old a", File.ReadAllText(Path.Combine(install, "a.txt")));
        } finally { Directory.Delete(root, true); }
    }
}
