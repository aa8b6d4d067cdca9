/*
 * Exercises the setup helper's commands as child processes on a fresh Machine, and calls static
 * helpers of SetupService and UpdateInstaller directly. The process tests follow the install
 * sequence of prepare, copy and commit, then stop, uninstall, repair or rollback. Each one checks
 * the exit code, the exact text on stdout or stderr, and what is left in files, registry values
 * and service processes. The static tests use temporary folders of their own and delete them in
 * finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

public class SetupServiceTests {
    [Fact] public void VerifyChecksThePackageAgainstItsManifest() {
        using (Machine machine = new Machine()) {
            Machine.Result verified = machine.Setup("verify", Machine.Package, Machine.Manifest);
            // The expected count equals the manifest's line count, so the manifest holds exactly
            // one line per payload file.
            Assert.Equal(0, verified.Code); Assert.Equal("Verified " + File.ReadAllLines(Machine.Manifest).Length + " payload files", verified.Out.Trim());
            string copy = Path.Combine(machine.Folder, "copy"); Directory.CreateDirectory(copy);
            foreach (string file in Directory.GetFiles(Machine.Package)) File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
            // Appending one space changes the file's SHA256, and the expected error names only
            // that file.
            File.AppendAllText(Path.Combine(copy, "ScreenBridge.exe.config"), " ");
            Machine.Result changed = machine.Setup("verify", copy, Machine.Manifest);
            Assert.Equal(1, changed.Code); Assert.Equal("SHA256 mismatch: ScreenBridge.exe.config", changed.Error.Trim());
        }
    }

    [Fact] public void UnknownIncompleteAndUnprivilegedCommandsExitOne() {
        using (Machine machine = new Machine()) {
            // Three ways to get exit 1 are checked: a verb the helper does not know, prepare
            // without its manifest argument, and a run without privileges.
            Machine.Result unknown = machine.Setup("install", "x"); Assert.Equal(1, unknown.Code); Assert.Equal("Unknown operation", unknown.Error.Trim());
            Machine.Result incomplete = machine.Setup("prepare"); Assert.Equal(1, incomplete.Code); Assert.NotEqual("", incomplete.Error.Trim());
            // setpriv drops the user, group and supplementary groups to id 65534 before mono
            // starts, so the helper must refuse uninstall-finish with the confirmation message.
            Machine.Result user = machine.Run("setpriv", "--reuid=65534", "--regid=65534", "--clear-groups", "mono", Path.Combine(Machine.Package, "ScreenBridgeSetupService.exe"), "uninstall-finish");
            Assert.Equal(1, user.Code); Assert.Equal("Administrator confirmation required", user.Error.Trim());
        }
    }

    [Fact] public void FreshInstallCreatesAndStartsTheServiceAndRecordsBuild138() {
        using (Machine machine = new Machine()) {
            // Points prepare at a manifest path that does not exist and expects exit 1 with a
            // missing-file error before anything is installed.
            Machine.Result missing = machine.Setup("prepare", Machine.Manifest + ".missing"); Assert.Equal(1, missing.Code); Assert.StartsWith("Could not find file", missing.Error);
            machine.Install();
            // The image path must be an expand value holding the quoted exe followed by --service,
            // which is the form ServiceController.Start splits at the second quote.
            Assert.Equal("expand:\"" + Path.Combine(machine.Root, "ScreenBridge.exe") + "\" --service", machine.Values(Machine.Service)["ImagePath"]);
            Assert.Single(machine.ServiceProcesses());
            Dictionary<string, string> entry = machine.Values(Machine.Uninstall);
            Assert.Equal("string:" + machine.Root, entry["InstallLocation"]); Assert.Equal("string:138", entry["ScreenBridgeBuild"]);
            // After a successful commit, the recovery state in Root/.setup72-recovery must record
            // Committed as true.
            Assert.Contains("\"Committed\":true", File.ReadAllText(Path.Combine(machine.Root, ".setup72-recovery", "state.json")));
        }
    }

    [Fact] public void ReinstallRestartsTheServiceAndRepairRecreatesADeletedOne() {
        using (Machine machine = new Machine()) {
            machine.Install(); int first = machine.ServiceProcesses().Single();
            // Running prepare on an installed machine is expected to stop the service, and the
            // commit that follows starts a new process with a different id.
            Assert.Equal(0, machine.Setup("prepare", Machine.Manifest).Code); Assert.Empty(machine.ServiceProcesses());
            Assert.Equal(0, machine.Setup("commit", Machine.Manifest).Code); Assert.NotEqual(first, machine.ServiceProcesses().Single());
            // Stopping the service and deleting its key leaves the files and the uninstall entry
            // behind, so this matches the theory row (false, true, true, true): only
            // --repair-service brings the service back.
            Assert.Equal(0, machine.Setup("uninstall-stop").Code); Assert.Equal(0, machine.Run("mono", Path.Combine(Machine.Repo, "stubs", "path", "sc.exe"), "delete", "ScreenBridge").Code);
            machine.Install("--repair-service");
            Assert.True(machine.HasKey(Machine.Service)); Assert.Single(machine.ServiceProcesses());
        }
    }

    [Fact] public void RollbackRestoresFilesEntryAndServiceAfterAFailedCopy() {
        using (Machine machine = new Machine()) {
            // ModifyPath is added as an expand value before the snapshot, so the rollback must
            // also restore value types, not just strings.
            machine.Install(); machine.SetValue(Machine.Uninstall, "ModifyPath", "expand", @"%ProgramFiles%\ScreenBridge\modify.exe");
            Dictionary<string, string> entry = machine.Values(Machine.Uninstall); string exe = Path.Combine(machine.Root, "ScreenBridge.exe"); byte[] original = File.ReadAllBytes(exe);
            Assert.Equal(0, machine.Setup("prepare", Machine.Manifest).Code); Assert.Empty(machine.ServiceProcesses());
            // Leaves Root as if a copy had failed halfway: the exe is corrupted and the recorded
            // build is changed to 140, so the restored entry can be told apart from the current
            // one.
            File.WriteAllText(exe, "partly copied"); machine.SetValue(Machine.Uninstall, "ScreenBridgeBuild", "string", "140");
            Machine.Result commit = machine.Setup("commit", Machine.Manifest); Assert.Equal(1, commit.Code); Assert.Equal("SHA256 mismatch: ScreenBridge.exe", commit.Error.Trim());
            // While a failed commit is pending, prepare must refuse until recovery runs.
            Machine.Result pending = machine.Setup("prepare", Machine.Manifest); Assert.Equal(1, pending.Code); Assert.StartsWith("Previous installation requires recovery", pending.Error);
            Assert.Equal(0, machine.Setup("rollback").Code);
            // Assert.Equal compares the dictionaries' contents, so ScreenBridgeBuild must be back
            // at string:138 and ModifyPath must still be there.
            Assert.Equal(original, File.ReadAllBytes(exe)); Assert.Equal(entry, machine.Values(Machine.Uninstall)); Assert.Single(machine.ServiceProcesses());
            // Rollback must rename the recovery folder with the rolled-back- prefix rather than
            // leave it in place.
            Assert.False(Directory.Exists(Path.Combine(machine.Root, ".setup72-recovery"))); Assert.Single(Directory.GetDirectories(machine.Root, ".setup72-recovery-rolled-back-*"));
        }
    }

    [Fact] public void PrepareRefusesANewerRecordedBuild() {
        using (Machine machine = new Machine()) {
            // A recorded 139 is newer than the package's 138, so prepare must refuse, and the
            // single remaining process shows that it did not stop the service first.
            machine.Install(); machine.SetValue(Machine.Uninstall, "ScreenBridgeBuild", "string", "139");
            Machine.Result prepare = machine.Setup("prepare", Machine.Manifest);
            Assert.Equal(1, prepare.Code); Assert.Equal("Missing version record or newer version already installed", prepare.Error.Trim()); Assert.Single(machine.ServiceProcesses());
        }
    }

    [Fact] public void UninstallStopsTheServiceThenRemovesItAndTheEntry() {
        using (Machine machine = new Machine()) {
            machine.Install();
            Assert.Equal(0, machine.Setup("uninstall-stop").Code); Assert.Empty(machine.ServiceProcesses());
            // Root is deleted before uninstall-finish, so finishing must not need any file from
            // the installation.
            Directory.Delete(machine.Root, true);
            Assert.Equal(0, machine.Setup("uninstall-finish").Code); Assert.False(machine.HasKey(Machine.Service)); Assert.False(machine.HasKey(Machine.Uninstall));
        }
    }

    [Fact] public void FirewallConfirmedPutsOneRuleInPlaceThatStatusReports() {
        using (Machine machine = new Machine()) {
            machine.Install();
            Machine.Result before = machine.Installed("firewall-status"); Assert.Equal(0, before.Code); Assert.StartsWith("Firewall rule missing", before.Out);
            Machine.Result allowed = machine.Installed("firewall-confirmed"); Assert.Equal(0, allowed.Code); Assert.StartsWith("Firewall rule present", allowed.Out);
            Machine.Result after = machine.Installed("firewall-status"); Assert.Equal(0, after.Code); Assert.StartsWith("Firewall rule present", after.Out);
            Assert.Equal(0, machine.Installed("firewall-confirmed").Code);
            // Splitting on "Name" gives one more piece than there are occurrences, so two pieces
            // means exactly one rule, even after firewall-confirmed has run twice.
            Assert.Equal(1, File.ReadAllText(machine.Rules).Split(new[] { "\"Name\"" }, StringSplitOptions.None).Length - 1);
        }
    }

    [Fact] public void FirewallRefusesAChangedInstallationAndAHelperOutsideRoot() {
        using (Machine machine = new Machine()) {
            machine.Install(); File.AppendAllText(Path.Combine(machine.Root, "ScreenBridge.exe.config"), " ");
            // A changed installation must be refused before any rule is written, so the rules file
            // must not exist at all.
            Machine.Result changed = machine.Installed("firewall-confirmed"); Assert.Equal(1, changed.Code); Assert.Equal("SHA256 mismatch: ScreenBridge.exe.config", changed.Error.Trim()); Assert.False(File.Exists(machine.Rules));
            // The helper in Package, which lies outside Root, must refuse even a read-only status
            // query.
            Machine.Result elsewhere = machine.Setup("firewall-status"); Assert.Equal(1, elsewhere.Code); Assert.Equal("Run the installed complete setup helper", elsewhere.Error.Trim());
        }
    }

    /// <summary>
    /// Each row gives hadService, hadRegistry, repair and the expected result. The rows expect a
    /// service only when none exists and the machine is either fresh (no registry entry) or being
    /// repaired. With a service already present, the answer is false even when repair is set.
    /// </summary>
    [Theory]
    [InlineData(false, false, false, true)] [InlineData(false, true, false, false)] [InlineData(false, true, true, true)] [InlineData(true, false, true, false)]
    public void ShouldCreateServiceOnlyWithoutOneOnAFreshInstallOrRepair(bool hadService, bool hadRegistry, bool repair, bool expected) { Assert.Equal(expected, SetupService.ShouldCreateService(hadService, hadRegistry, repair)); }

    [Fact] public void SafePathAndReadManifestRefuseUnsafeOrMalformedInput() {
        string root = Path.GetTempPath();
        // The paths cover parent segments, an absolute path, a backslash, a drive colon, an empty
        // segment and whitespace, and each must throw IOException.
        foreach (string path in new[] { "../x", "a/../b", "/etc/passwd", @"a\b", "c:x", "a//b", " " }) Assert.Throws<IOException>(() => UpdateInstaller.SafePath(root, path));
        // 64 hex characters is the length of a SHA256 digest written in hex.
        string hash = new string('a', 64);
        // The manifests are malformed in turn: empty, one space instead of two, uppercase hex, an
        // unsafe path, and two names differing only in case. Any exception type is accepted.
        foreach (string manifest in new[] { "", hash + " x", hash.ToUpperInvariant() + "  x", hash + "  ../x", hash + "  x\n" + hash + "  X" })
            Assert.ThrowsAny<Exception>(() => UpdateInstaller.ReadManifest(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(manifest))));
    }

    [Fact] public void RestoreDeletesAFileThatBackupFoundMissing() {
        string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), backup = Path.Combine(root, "backup");
        try {
            Directory.CreateDirectory(root); File.WriteAllText(Path.Combine(root, "kept.txt"), "old");
            // The hash values are left empty because this test looks only at what Backup records:
            // null marks a file that did not exist when the backup was taken.
            Dictionary<string, string> old = UpdateInstaller.Backup(new Dictionary<string, string> { { "kept.txt", "" }, { "new/added.txt", "" } }, root, backup);
            Assert.Null(old["new/added.txt"]);
            File.WriteAllText(Path.Combine(root, "kept.txt"), "new"); Directory.CreateDirectory(Path.Combine(root, "new")); File.WriteAllText(Path.Combine(root, "new", "added.txt"), "new");
            // Restore must put back the old kept.txt and delete added.txt, which had no original.
            UpdateInstaller.Restore(old, root, backup);
            Assert.Equal("old", File.ReadAllText(Path.Combine(root, "kept.txt"))); Assert.False(File.Exists(Path.Combine(root, "new", "added.txt")));
        } finally { Directory.Delete(root, true); }
    }

    [Fact] public void CheckChangedFilesWritableSkipsUnchangedFilesAndNamesALockedOne() {
        string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), file = Path.Combine(root, "app.dll");
        try {
            Directory.CreateDirectory(root); File.WriteAllText(file, "content");
            // The file stays open with only read sharing while both checks run.
            using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                // Passes because app.dll's hash matches its current content, so the file is
                // skipped as unchanged, and missing.dll is skipped as well.
                SetupService.CheckChangedFilesWritable(root, new Dictionary<string, string> { { "app.dll", UpdateInstaller.FileHash(file) }, { "missing.dll", "" } });
                // An empty hash differs from the file's, so app.dll counts as changed, and the
                // expected message names it.
                IOException locked = Assert.Throws<IOException>(() => SetupService.CheckChangedFilesWritable(root, new Dictionary<string, string> { { "app.dll", "" } }));
                Assert.StartsWith("无法更新文件 app.dll，文件被占用或没有写入权限。", locked.Message);
            }
        } finally { Directory.Delete(root, true); }
    }
}
