/*
 * Tests for the updater. Two tests start a copy of the assembly that holds UpdaterForm under
 * different file names inside a temporary studio, then check which staged files get installed.
 * Another runs an UpdaterForm in repair mode with nothing staged, one calls a private
 * MegaAgentUpdater method through reflection, and one checks how arguments are parsed and quoted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class UpdaterTests {
    // Starts the built exe from the launcher folder of a new studio that stages new.txt and
    // old.txt, where old.txt is already installed and newer; returns the studio root.
    private static string Launch(string exeName) {
        // The folder name contains a space, so any command line that carries this path must quote
        // it.
        string root = Path.Combine(Path.GetTempPath(), "Mega studio " + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "launcher"));
        Directory.CreateDirectory(Path.Combine(root, "update", "sub"));
        File.WriteAllText(Path.Combine(root, "update", "sub", "new.txt"), "new");
        File.WriteAllText(Path.Combine(root, "update", "old.txt"), "staged");
        File.WriteAllText(Path.Combine(root, "old.txt"), "installed");
        // Setting the installed old.txt an hour ahead makes it newer than the staged copy, so an
        // update keeps it and only a repair replaces it.
        File.SetLastWriteTimeUtc(Path.Combine(root, "old.txt"), DateTime.UtcNow.AddHours(1));
        string exe = Path.Combine(root, "launcher", exeName);
        File.Copy(typeof(UpdaterForm).Assembly.Location, exe);
        using (Process launcher = Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false })) {
            // The launcher has to exit with code 0 within 30 seconds; the installed files are
            // checked afterwards by polling.
            Assert.True(launcher.WaitForExit(30000));
            Assert.Equal(0, launcher.ExitCode);
        }
        return root;
    }

    private static void WaitFor(string path, string text) {
        // Polls every 100 ms up to 300 times, about 30 seconds, and then asserts; if the file
        // never appears, ReadAllText throws FileNotFoundException.
        for (int i = 0; i < 300 && !(File.Exists(path) && File.ReadAllText(path) == text); i++) Thread.Sleep(100);
        Assert.Equal(text, File.ReadAllText(path));
    }

    [Fact]
    public void LauncherInstallsMissingAndOlderFilesOnly() {
        string root = Launch("Launcher.exe");
        WaitFor(Path.Combine(root, "sub", "new.txt"), "new");
        // The extra second gives any overwrite of old.txt time to happen before the test asserts
        // that it kept its installed text.
        Thread.Sleep(1000);
        Assert.Equal("installed", File.ReadAllText(Path.Combine(root, "old.txt")));
    }

    [Fact]
    public void RepairLauncherRestoresEveryFile() {
        WaitFor(Path.Combine(Launch("Repair Mega Agent Studio.exe"), "old.txt"), "staged");
    }

    [Fact]
    public void RepairWithoutPackageFails() {
        string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        using (UpdaterForm form = new UpdaterForm(new[] { "-StudioRoot", root, "-Repair" })) {
            form.Show();
            // Pumping messages lets the Shown event run the copy; with no update folder GetFiles
            // throws, and the form records exit code 1.
            for (int i = 0; i < 20; i++) Application.DoEvents();
            Assert.Equal(1, form.ExitCode);
        }
    }

    [Fact]
    public void MalformedParentIsRefused() {
        MethodInfo prepare = typeof(MegaAgentUpdater).GetMethod("PrepareBootstrap", BindingFlags.NonPublic | BindingFlags.Static);
        // Invoke wraps whatever the method throws in a TargetInvocationException, so the actual
        // type is checked on InnerException.
        Exception thrown = Assert.Throws<TargetInvocationException>(() => prepare.Invoke(null, new object[] { new[] { "-BootstrapParent", "12" }, "x.exe" }));
        Assert.IsType<ArgumentException>(thrown.InnerException);
    }

    [Fact]
    public void ArgumentsParseAndQuote() {
        Dictionary<string,string> options = UpdaterForm.ParseArguments(new[] { "-Repair", "-StudioRoot", "a", "-studioroot", "b", "-Last" });
        Assert.Equal("", options["repair"]);
        Assert.Equal("b", options["studioroot"]);
        Assert.Equal("", options["last"]);
        Assert.Equal("plain", UpdaterForm.QuoteNativeArgument("plain"));
        Assert.Equal("\"\"", UpdaterForm.QuoteNativeArgument(""));
        // The single backslash before the quote becomes three, the one before c stays as it is,
        // and the trailing one is doubled before the closing quote.
        Assert.Equal("\"a\\\\\\\"b\\c d\\\\\"", UpdaterForm.QuoteNativeArgument("a\\\"b\\c d\\"));
    }
}
