/*
 * Copies files staged in the update folder under the studio root into the root, showing progress
 * and any error in one label. The constructor parses the options and fixes the mode; the copy runs
 * on the UI thread once the form is shown. ExitCode stays 0 unless the copy throws, and in that
 * case the form stays open showing the message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;

internal sealed class UpdaterForm : Form {
    private readonly string studioRoot;
    private readonly bool repair;
    private readonly Label status = new Label { Dock = DockStyle.Fill };

    public int ExitCode { get; private set; }

    public UpdaterForm(string[] args) {
        Dictionary<string,string> options = ParseArguments(args);
        // A -StudioRoot option is required; without one the dictionary indexer throws
        // KeyNotFoundException.
        studioRoot = options["studioroot"];
        repair = options.ContainsKey("repair");
        Text = "Mega Agent Studio";
        status.Text = (repair ? "Repairing" : "Updating") + " Mega Agent Studio in " + studioRoot + "...";
        Controls.Add(status);
    }

    public static Dictionary<string,string> ParseArguments(string[] args) {
        Dictionary<string,string> options = new Dictionary<string,string>();
        for (int i = 0; i < args.Length; i++) {
            if (!args[i].StartsWith("-")) continue;
            // A name with no value after it, or followed by another name, is a switch.
            bool isSwitch = i + 1 == args.Length || args[i + 1].StartsWith("-");
            // Names are lowercased, so -StudioRoot and -studioroot share one key and the later
            // value wins; tokens that don't start with a dash are skipped.
            options[args[i].Substring(1).ToLowerInvariant()] = isSwitch ? "" : args[++i];
        }
        return options;
    }

    public static string QuoteNativeArgument(string argument) {
        // Non-empty text with no space, tab, newline or quote is returned unchanged; an empty
        // argument becomes a pair of quotes.
        if (argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '\t', '\n', '"' }) < 0) return argument;
        StringBuilder quoted = new StringBuilder("\"");
        int backslashes = 0;
        foreach (char c in argument) {
            if (c == '\\') { backslashes++; continue; }
            // Backslashes are literal except before a quote, where each is doubled and the quote escaped.
            quoted.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes).Append(c);
            backslashes = 0;
        }
        // Trailing backslashes are doubled so they can't escape the closing quote.
        return quoted.Append('\\', backslashes * 2).Append('"').ToString();
    }

    protected override void OnShown(EventArgs e) {
        base.OnShown(e);
        // Repaints the label now, because the copy below blocks the UI thread until it ends.
        status.Refresh();
        try {
            string updateDirectory = Path.Combine(studioRoot, "update");
            // An update with nothing staged is done; a repair has nothing to restore from and fails.
            if (repair || Directory.Exists(updateDirectory)) {
                foreach (string staged in Directory.GetFiles(updateDirectory, "*", SearchOption.AllDirectories)) {
                    string installed = Path.Combine(studioRoot, staged.Substring(updateDirectory.Length + 1));
                    // In update mode an installed file at least as new as the staged copy is kept;
                    // repair overwrites every file.
                    if (!repair && File.Exists(installed) && File.GetLastWriteTimeUtc(installed) >= File.GetLastWriteTimeUtc(staged)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(installed));
                    File.Copy(staged, installed, true);
                }
            }
            Close();
        } catch (Exception exception) {
            ExitCode = 1;
            status.Text = exception.Message;
        }
    }
}
