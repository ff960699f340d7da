/*
 * Copies the launcher Orbi.exe into a new temp folder beside an Orbi.pyw that writes a "started"
 * file next to itself, then runs the launcher under mono. The test passes when that file appears,
 * which proves the launcher ran the script in its own folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

public class LauncherTests
{
    [Fact]
    public void StartsOrbiPywBesideIt()
    {
        string dir = Path.Combine(Path.GetTempPath(), "OrbiLauncherTest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Orbi.exe"), Path.Combine(dir, "Orbi.exe"));
        File.WriteAllText(Path.Combine(dir, "Orbi.pyw"), "import os\nopen(os.path.join(os.path.dirname(os.path.abspath(__file__)), 'started'), 'w').close()\n");

        using (Process p = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "Orbi.exe") + "\"") { UseShellExecute = false }))
            Assert.True(p.WaitForExit(30000));
        string started = Path.Combine(dir, "started");
        // The check polls up to 300 times at 100 ms each, about 30 s, because the launcher exiting
        // does not mean the marker file exists yet.
        for (int i = 0; i < 300 && !File.Exists(started); i++) Thread.Sleep(100);
        Assert.True(File.Exists(started), "Orbi.pyw did not run");
        Directory.Delete(dir, true);
    }
}
