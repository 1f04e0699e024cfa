/*
 * Starts the updater in two stages: a copy run from the studio root or its launcher folder copies
 * itself to a fresh temp folder, starts that copy with its own process identity attached, and
 * exits. A copy run from anywhere else shows the updater window instead. The temp copy first waits
 * for the launching process to exit, then runs UpdaterForm, whose exit code becomes the process
 * exit code. Failures while preparing are shown in a message box and end with exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

internal static class MegaAgentUpdater {
    [STAThread]
    static int Main(string[] args) {
        try {
            // A true result means a helper copy was started, so this process ends at once without
            // showing a window.
            if (PrepareBootstrap(args, Application.ExecutablePath)) return 0;
        } catch (Exception exception) {
            MessageBox.Show(exception.Message, "Mega Agent Studio", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        using (UpdaterForm form = new UpdaterForm(args)) {
            Application.Run(form);
            return form.ExitCode;
        }
    }

    private static bool PrepareBootstrap(string[] args, string executablePath) {
        Dictionary<string,string> options = UpdaterForm.ParseArguments(args);
        string executableDirectory = Path.GetDirectoryName(Path.GetFullPath(executablePath));
        string studioRootValue;
        if (!options.TryGetValue("studioroot", out studioRootValue)) {
            // Without a studio root option, a folder named launcher (in any case) is treated as
            // inside the root, so C:\Studio\launcher gives C:\Studio; any other folder is the root
            // itself.
            studioRootValue = string.Equals(Path.GetFileName(executableDirectory), "launcher", StringComparison.OrdinalIgnoreCase) ? Path.GetDirectoryName(executableDirectory) : executableDirectory;
        }
        // Trailing separators are trimmed so the equality checks below can match the executable
        // folder, which has none.
        string studioRoot = Path.GetFullPath(studioRootValue).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string parentValue;
        if (options.TryGetValue("bootstrapparent", out parentValue)) {
            string[] parent = parentValue.Split(':');
            int processId;
            long startTicks;
            // The identity has the form processId:startTicks, matching what this method appends
            // for the helper, with ticks in UTC.
            if (parent.Length != 2 || !int.TryParse(parent[0], out processId) || processId <= 0 || !long.TryParse(parent[1], out startTicks)) throw new ArgumentException("Invalid updater parent identity.");
            try {
                using (Process previous = Process.GetProcessById(processId)) {
                    // The parent is waited on only if its start time matches, so a reused process
                    // id belonging to an unrelated process is never waited on; after 60 seconds
                    // the repair is aborted with an IOException.
                    // A parent that exits between its lookup and the start-time read is not waited on.
                    if (previous.StartTime.ToUniversalTime().Ticks == startTicks && !previous.WaitForExit(60000)) throw new IOException("The previous updater did not exit before repair.");
                }
            } catch (ArgumentException) {} catch (InvalidOperationException) {}
        }
        // The temp helper copy fails this check, so it goes on to the window instead of copying
        // itself again.
        if (!string.Equals(executableDirectory, studioRoot, StringComparison.OrdinalIgnoreCase) && !string.Equals(executableDirectory, Path.Combine(studioRoot, "launcher"), StringComparison.OrdinalIgnoreCase)) return false;
        // A new GUID per run gives each helper its own empty folder for File.Copy.
        string helperDirectory = Path.Combine(Path.GetTempPath(), "MegaAgent-supervisor-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(helperDirectory);
        string helperPath = Path.Combine(helperDirectory, "MegaAgentSupervisor.exe");
        File.Copy(executablePath, helperPath);
        List<string> helperArguments = new List<string>(args);
        helperArguments.Add("-StudioRoot"); helperArguments.Add(studioRoot);
        // Launching the file named Repair Mega Agent Studio adds repair mode to the helper's
        // arguments.
        if (string.Equals(Path.GetFileNameWithoutExtension(executablePath), "Repair Mega Agent Studio", StringComparison.OrdinalIgnoreCase)) helperArguments.Add("-Repair");
        using (Process current = Process.GetCurrentProcess()) {
            helperArguments.Add("-BootstrapParent");
            helperArguments.Add(current.Id.ToString(CultureInfo.InvariantCulture) + ":" + current.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture));
        }
        string native = string.Join(" ", helperArguments.ConvertAll(UpdaterForm.QuoteNativeArgument).ToArray());
        // A null result from Process.Start becomes an error, which Main shows in a message box.
        using (Process started = Process.Start(new ProcessStartInfo(helperPath, native) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = helperDirectory })) if (started == null) throw new IOException("Windows did not create the updater bootstrap.");
        return true;
    }
}
