/*
 * Starts the Orbi.pyw script found beside this executable with the first Python interpreter that
 * launches, then returns without waiting for it. If the script is missing or no candidate starts,
 * an error box is shown instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

internal static class Launcher
{
    [STAThread]
    static void Main()
    {
        // BaseDirectory is the executable's folder, so the script is found wherever the launcher
        // was started from.
        string dir    = AppDomain.CurrentDomain.BaseDirectory;
        string script = Path.Combine(dir, "Orbi.pyw");

        if (!File.Exists(script))
        {
            MessageBox.Show("Orbi.pyw not found next to the launcher:\n" + dir,
                "Orbi", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string winDir   = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

        // Prefer a per-user python.org 3.11 install.
        string[] candidates =
        {
            Path.Combine(localApp, @"Programs\Python\Python311\pythonw.exe"),
            Path.Combine(winDir,   @"pyw.exe"),      // py launcher
            "pythonw.exe"                            // whatever is on PATH
        };

        foreach (string py in candidates)
        {
            // Absent rooted paths are skipped, but the bare name is always tried so Process.Start
            // can resolve it through PATH.
            if (Path.IsPathRooted(py) && !File.Exists(py)) continue;
            // A start that throws is swallowed and the loop moves on to the next candidate.
            try
            {
                // Quoting keeps a script path with spaces as one argument.
                var psi = new ProcessStartInfo(py, "\"" + script + "\"")
                {
                    WorkingDirectory = dir,
                    UseShellExecute  = false
                };
                Process.Start(psi);
                return; // detached; this process exits
            }
            catch (Exception) { }
        }

        // Reached only when no candidate started.
        MessageBox.Show("Could not find pythonw.exe. Please run Install-Orbi.bat first.",
            "Orbi", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}
