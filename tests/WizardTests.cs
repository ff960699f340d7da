/*
 * Drives the setup wizard in-process with no user. Reflection builds the Wizard type through its
 * non-public constructor, and the test shows the form and clicks its buttons by their visible
 * text. Every wait pumps Application.DoEvents so that the form's events run on the test thread.
 * Controls flattens the whole control tree, and the lookups Find, Click and Folder all search that
 * flat list. Until waits up to a fixed limit and then asserts. ClickToMessageBox reads and closes
 * modal message boxes with a WinForms timer. The Finnish case runs in a separate AppDomain.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>The setup wizard as OrbiSetup.exe builds it, driven through its own controls (stubs/ first on PATH).</summary>
public class WizardTests
{
    [Fact]
    public void InstallsSignsInAndStartsOrbi()
    {
        string[] before = SetupTemps();
        string dir = Path.Combine(NewTemp(), "Orbi");
        Form w = OpenAt(dir);
        Click(w, "Install");
        Until(() => Find(w, "Orbi is installed") != null);
        Until(() => Find(w, "Copying Orbi's files") != null); // the English label from the line after "[2/2] ..."
        foreach (string f in new[] { "orbi/Orbi.exe", "orbi/Orbi.pyw", "installer/signin.ps1" })
            Assert.True(File.Exists(Path.Combine(dir, f)), f);

        foreach (CheckBox box in Controls(w).OfType<CheckBox>()) box.Checked = true; // sign in, then start Orbi
        Click(w, "Finish");
        Until(() => w.IsDisposed);
        Until(() => File.Exists(Path.Combine(dir, "orbi", "orbi.log")));
        Assert.Empty(SetupTemps().Except(before));
    }

    [Fact]
    public void CheckFolderRefusesOrAcceptsByItsRules()
    {
        string others = Path.Combine(NewTemp(), "Orbi");
        Directory.CreateDirectory(others);
        File.WriteAllText(Path.Combine(others, "notes.txt"), "x");
        Form w = OpenAt(others);
        // Each pair holds a typed folder and the exact message expected for it; after every
        // refusal the wizard must still show the folder page.
        foreach (var refused in new[] {
            new[] { others, "That folder already has other files. Choose an empty folder." },
            new[] { "/proc/Orbi", "Orbi can't write to that folder. Choose a folder in your own user folder." },
            new[] { " ", "That folder name is not valid." } })
        {
            Folder(w).Text = refused[0];
            Assert.Equal(refused[1], ClickToMessageBox(w, "Install"));
            Assert.NotNull(Find(w, "Choose install folder"));
        }

        string parent = NewTemp(); // holds an earlier install in Orbi/
        Directory.CreateDirectory(Path.Combine(parent, "Orbi", "orbi"));
        File.WriteAllText(Path.Combine(parent, "Orbi", "orbi", "Orbi.pyw"), "");
        Folder(w).Text = parent;
        // A null result means no message box appeared, so the folder was accepted. Because the
        // parent holds Orbi/orbi/Orbi.pyw, the field is rewritten to the parent plus Orbi, e.g. X
        // becomes X/Orbi.
        Assert.Null(ClickToMessageBox(w, "Install"));
        Assert.Equal(Path.Combine(parent, "Orbi"), Folder(w).Text);
        Until(() => Find(w, "Orbi is installed") != null);
        w.Close();
    }

    [Fact]
    public void FailedInstallShowsItsOutput()
    {
        string bin = NewTemp(); // a powershell.exe of the test's own, first on PATH
        // The shell script writes to stderr and exits with 1, so the install fails with known
        // output; chmod makes the script executable.
        File.WriteAllText(Path.Combine(bin, "powershell.exe"), "#!/bin/sh\necho 'no network here' >&2\nexit 1\n");
        Process.Start("chmod", "+x " + Path.Combine(bin, "powershell.exe")).WaitForExit();
        string path = Environment.GetEnvironmentVariable("PATH");
        // Putting the directory first on PATH lets this script win over any other powershell.exe,
        // and the finally block restores PATH for the other tests.
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
        try
        {
            Form w = OpenAt(Path.Combine(NewTemp(), "Orbi"));
            Click(w, "Install");
            Until(() => Find(w, "Setup didn't finish") != null);
            Until(() => Controls(w).OfType<TextBox>().Any(t => t.Multiline && t.Visible && t.Text.Contains("no network here")));
            Click(w, "Close");
            Until(() => w.IsDisposed);
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public void SpeaksFinnishWhenTheUiIsFinnish()
    {
        // Reusing the current SetupInformation lets the new domain load the same assemblies, and
        // unloading the domain in finally discards it; DoCallBack needs the static method below.
        AppDomain fi = AppDomain.CreateDomain("fi", null, AppDomain.CurrentDomain.SetupInformation); // a Wizard type of its own
        try { fi.DoCallBack(InstallInFinnish); } finally { AppDomain.Unload(fi); }
    }

    private static void InstallInFinnish()
    {
        CultureInfo ui = Thread.CurrentThread.CurrentUICulture;
        Thread.CurrentThread.CurrentUICulture = new CultureInfo("fi-FI"); // what LANG=fi_FI.UTF-8 gives under Mono
        try
        {
            // The Next button is found by its Finnish text, so OpenAt fails unless the first page
            // is already translated.
            Form w = OpenAt(Path.Combine(NewTemp(), "Orbi"), "Seuraava >");
            Click(w, "Asenna");
            Until(() => Find(w, "Orbi on asennettu") != null);
            Until(() => Find(w, "Kopioidaan Orbin tiedostot") != null); // the Finnish label on install.ps1's "[2/2] ..." line
            w.Close();
        }
        finally { Thread.CurrentThread.CurrentUICulture = ui; }
    }

    private static string NewTemp()
    {
        string dir = Path.Combine(Path.GetTempPath(), "OrbiTest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static string[] SetupTemps() { return Directory.GetDirectories(Path.GetTempPath(), "OrbiSetup-*"); }

    /// <summary>A new wizard, shown, moved by Next to the folder page with the given folder typed in.</summary>
    private static Form OpenAt(string folder, string next = "Next >")
    {
        // Passing true to GetType throws if the type cannot be loaded; passing true to
        // CreateInstance allows the non-public constructor.
        Form w = (Form)Activator.CreateInstance(Type.GetType("Wizard, OrbiSetup", true), true);
        w.Show();
        Click(w, next);
        Folder(w).Text = folder;
        return w;
    }

    /// <summary>
    /// Single throws unless the whole tree holds exactly one single-line TextBox.
    /// </summary>
    private static TextBox Folder(Form w) { return Controls(w).OfType<TextBox>().Single(t => !t.Multiline); }

    private static Control[] Controls(Control c)
    {
        // Depth-first order, with each control listed before its children.
        return c.Controls.Cast<Control>().SelectMany(k => new[] { k }.Concat(Controls(k))).ToArray();
    }

    private static Control Find(Form w, string text)
    {
        // Returns null once the form is disposed, so that Until predicates keep working after the
        // wizard closes; text must match exactly.
        return w.IsDisposed ? null : Controls(w).FirstOrDefault(c => c.Text == text);
    }

    private static void Click(Form w, string text)
    {
        // Events are pumped first so that a page change from an earlier step takes effect; the
        // lookup throws if the text is missing or names something that is not a Button.
        Application.DoEvents();
        ((Button)Find(w, text)).PerformClick();
    }

    /// <summary>Clicks, and closes the modal MessageBox that the click opens, if any; returns its text.</summary>
    private static string ClickToMessageBox(Form w, string text)
    {
        string shown = null;
        using (var timer = new System.Windows.Forms.Timer { Interval = 200 })
        {
            // A modal box blocks PerformClick in its own message loop, and this tick runs inside
            // that loop, which is how the box gets closed.
            timer.Tick += delegate
            {
                // Any open form other than the wizard is taken to be the message box.
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != w);
                if (box == null) return;
                // Mono's MessageBoxForm keeps the message in this field.
                shown = (string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);
                box.Close();
            };
            timer.Start();
            Click(w, text);
            // About 250 ms of pumping gives the 200 ms timer at least one tick when the click does
            // not block.
            for (int i = 0; i < 5; i++) { Application.DoEvents(); Thread.Sleep(50); }
        }
        return shown;
    }

    private static void Until(Func<bool> done)
    {
        // Waits at most 1200 × 50 ms, about 60 s; done is checked once more so that a timeout
        // fails the assertion.
        for (int i = 0; i < 1200 && !done(); i++) { Application.DoEvents(); Thread.Sleep(50); }
        Assert.True(done());
    }
}
