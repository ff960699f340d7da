/*
 * A Windows Forms setup wizard whose single `page` index picks one of five screens: welcome (0),
 * folder choice (1), install progress (2), done (3) and failure (4). Next moves forward by page.
 * On page 1 it checks the folder with CheckFolder and then calls StartInstall, which unpacks the
 * embedded payload into a temp folder and runs a PowerShell script with no window. The script's
 * output drives the progress bar, and its exit code picks page 3 or 4. The methods share
 * `installDir` (set by CheckFolder), `tmp` (deleted by Cleanup when the form closes) and `log`,
 * which collects all script output for the details box.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

/// <summary>
/// Orbi's installer wizard.
///
/// The payload is embedded in the exe as a zip. It unpacks into a temp folder, and then the install is done
/// by install.ps1 with -NoPause -NoStart -SkipSignIn and the picked folder. Its output shows on a progress page,
/// which parses install.ps1's "[n/m] ..." lines.
/// </summary>
internal static class OrbiSetup
{
    /// <summary>
    /// Windows Forms and the FolderBrowserDialog need a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        // This has to run before any window is created, so it comes before the Wizard is built.
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Wizard());
    }
}

internal class Wizard : Form
{
    /// <summary>
    /// Each visible string goes through T, which picks Finnish when the UI language is "fi" and
    /// English otherwise; StartInstall also checks this flag when it parses the script's output.
    /// </summary>
    private static readonly bool FI = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "fi";
    private static string T(string en, string fi) { return FI ? fi : en; }

    private static readonly Color Lime = Color.FromArgb(163, 230, 53);
    private static readonly Color Dark = Color.FromArgb(19, 23, 32);

    private readonly Panel side, body;
    private readonly Label title, text;
    private readonly Button back, next, cancel;
    private readonly TextBox folder;
    private readonly Button browse;
    private readonly ProgressBar bar;
    private readonly Label status;
    private readonly TextBox details;
    private readonly LinkLabel showDetails;
    private readonly CheckBox startOrbi;
    private readonly CheckBox signIn;

    /// <summary>
    /// Holds values 0 to 4 and is set only by Show; FormClosing and Next read it to decide what
    /// happens.
    /// </summary>
    private int page;
    /// <summary>
    /// Stays null until StartInstall runs, and Cleanup relies on that to do nothing.
    /// </summary>
    private string tmp;
    /// <summary>
    /// Set only after CheckFolder succeeds; StartInstall passes it to the script and Finish builds
    /// the Orbi.exe path from it.
    /// </summary>
    private string installDir;
    /// <summary>
    /// Collects exception text plus every stdout and stderr line, so the details box can be
    /// refilled at any time.
    /// </summary>
    private readonly StringBuilder log = new StringBuilder();

    public Wizard()
    {
        Text = T("Orbi Setup", "Orbin asennus");
        Font = new Font("Segoe UI", 9f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(600, 400);
        // Any failure just leaves the default form icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        // Left panel with the logo.
        side = new Panel { Bounds = new Rectangle(0, 0, 170, 340), BackColor = Dark };
        // Both circles are centred on (85,110): the 120 px disc spans 25 to 145 and the 80 px ring
        // spans 45 to 125, inside the 170 px wide panel.
        side.Paint += delegate(object s, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // A stylised orb, drawn in code.
            using (SolidBrush b = new SolidBrush(Color.FromArgb(40, Lime))) g.FillEllipse(b, 25, 50, 120, 120);
            using (Pen p = new Pen(Lime, 10f)) g.DrawEllipse(p, 45, 70, 80, 80);
            using (Font f = new Font("Segoe UI", 20f, FontStyle.Bold))
            using (SolidBrush w = new SolidBrush(Color.White))
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center })
                g.DrawString("ORBI", f, w, new RectangleF(0, 185, 170, 40), sf);
        };
        Controls.Add(side);

        // Divider line above the button row.
        Label line = new Label { BorderStyle = BorderStyle.Fixed3D, Bounds = new Rectangle(0, 340, 600, 2) };
        Controls.Add(line);

        body = new Panel { Bounds = new Rectangle(190, 20, 390, 310) };
        Controls.Add(body);
        title = new Label { Bounds = new Rectangle(0, 0, 390, 30), Font = new Font("Segoe UI", 13f, FontStyle.Bold) };
        text = new Label { Bounds = new Rectangle(0, 40, 390, 90) };
        body.Controls.Add(title); body.Controls.Add(text);

        folder = new TextBox { Bounds = new Rectangle(0, 140, 300, 25) };
        browse = new Button { Bounds = new Rectangle(310, 139, 80, 26), Text = T("Browse...", "Selaa...") };
        browse.Click += Browse;

        // Six is only a starting maximum; the first "[n/m]" line from the script replaces it with
        // m.
        bar = new ProgressBar { Bounds = new Rectangle(0, 140, 390, 22), Maximum = 6 };
        status = new Label { Bounds = new Rectangle(0, 170, 390, 40) };
        showDetails = new LinkLabel { Bounds = new Rectangle(0, 215, 200, 20), Text = T("Show details", "Näytä tiedot") };
        // Each click refills the box from log, because the box only gets live lines while it is
        // visible. It also moves the box to y 238, below the link, since the failure page puts it
        // at 140.
        showDetails.LinkClicked += delegate
        {
            details.SetBounds(0, 238, 390, 70);
            details.Text = log.ToString();
            details.Visible = !details.Visible;
            details.SelectionStart = details.TextLength;
            details.ScrollToCaret();
        };
        // The click handler above reads the field when it runs, and by then this assignment has
        // happened.
        details = new TextBox { Bounds = new Rectangle(0, 140, 390, 165), Multiline = true, ReadOnly = true,
            ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 8.5f) };

        startOrbi = new CheckBox { Bounds = new Rectangle(0, 140, 390, 24),
            Text = T("Start Orbi now", "Käynnistä Orbi nyt"), Checked = true };
        signIn = new CheckBox { Bounds = new Rectangle(0, 168, 390, 40),
            Text = T("Sign in to Google now (needed for the free AI; your browser opens)", "Kirjaudu Googleen nyt (tarvitaan ilmaiseen tekoälyyn; selain aukeaa)"), Checked = true };

        // These eight controls all sit in the body panel with overlapping bounds around y 140;
        // Show hides them all and then reveals the ones for the current page.
        foreach (Control c in new Control[] { folder, browse, bar, status, showDetails, details, startOrbi, signIn })
            body.Controls.Add(c);

        back = new Button { Bounds = new Rectangle(325, 358, 80, 28), Text = T("< Back", "< Takaisin") };
        next = new Button { Bounds = new Rectangle(410, 358, 80, 28) };
        cancel = new Button { Bounds = new Rectangle(505, 358, 80, 28), Text = T("Cancel", "Peruuta") };
        // Back is visible only on page 1, so this always returns to page 0.
        back.Click += delegate { Show(page - 1); };
        next.Click += Next;
        cancel.Click += delegate { Close(); };
        Controls.AddRange(new Control[] { back, next, cancel });
        // Pressing Enter triggers Next.
        AcceptButton = next;

        string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // The default already ends in "Orbi", so CheckFolder keeps it as it is.
        folder.Text = Path.Combine(localApp, "Orbi");

        // While page 2 is showing, every close is refused, including the title-bar X. Any other
        // close deletes the temp folder.
        FormClosing += delegate(object s, FormClosingEventArgs e)
        {
            if (page == 2) { e.Cancel = true; return; } // no closing in the middle of an install
            Cleanup();
        };
        Show(0);
    }

    /// <summary>
    /// Resets the shared controls first, so each page only turns on what it needs; any value above
    /// 3 shows the failure page.
    /// </summary>
    private void Show(int p)
    {
        page = p;
        foreach (Control c in new Control[] { folder, browse, bar, status, showDetails, details, startOrbi, signIn })
            c.Visible = false;
        back.Visible = p == 1;
        cancel.Enabled = p != 2;
        next.Enabled = true;

        if (p == 0)
        {
            title.Text = T("Welcome to Orbi", "Tervetuloa Orbiin");
            text.Text = T("This will install Orbi, the voice assistant for your Windows PC.\n\n" +
                          "Setup also installs what Orbi needs (Python and its parts, and Google's free AI) if your PC doesn't have them yet. You need an internet connection.\n\nClick Next to continue.",
                          "Tämä asentaa Orbin, Windows-koneesi ääniavustajan.\n\nAsennus asentaa myös sen, mitä Orbi tarvitsee (Python osineen ja Googlen ilmainen tekoäly), jos koneelta ei vielä löydy niitä. Tarvitset nettiyhteyden.\n\nJatka painamalla Seuraava.");
            next.Text = T("Next >", "Seuraava >");
        }
        else if (p == 1)
        {
            title.Text = T("Choose install folder", "Valitse asennuskansio");
            text.Text = T("Orbi will be installed in this folder. To use another folder, click Browse.\nOrbi needs about 600 MB (with Python and its parts).",
                          "Orbi asennetaan tähän kansioon. Jos haluat toisen kansion, paina Selaa.\nOrbi tarvitsee noin 600 Mt (Python osineen mukaan lukien).");
            folder.Visible = browse.Visible = true;
            next.Text = T("Install", "Asenna");
        }
        else if (p == 2)
        {
            title.Text = T("Installing Orbi", "Asennetaan Orbia");
            text.Text = T("Please wait. The first install can take a few minutes.\nIf Windows asks 'Allow changes?', click Yes.",
                          "Odota hetki. Ensimmäinen asennus voi kestää muutaman minuutin.\nJos Windows kysyy 'Sallitaanko muutokset?', paina Kyllä.");
            bar.Visible = status.Visible = showDetails.Visible = true;
            next.Enabled = false;
            back.Visible = false;
        }
        else if (p == 3)
        {
            title.Text = T("Orbi is installed", "Orbi on asennettu");
            text.Text = T("Orbi is ready. You'll find it on your desktop and in the Start menu.\n\nTo remove it later: Windows Settings > Apps > Orbi.",
                          "Orbi on valmis. Löydät sen työpöydältä ja Käynnistä-valikosta.\n\nPoistaminen myöhemmin: Windowsin Asetukset > Sovellukset > Orbi.");
            startOrbi.Visible = signIn.Visible = true;
            next.Text = T("Finish", "Valmis");
            cancel.Enabled = false;
        }
        else
        {
            title.Text = T("Setup didn't finish", "Asennus ei onnistunut");
            text.Text = T("Something went wrong. Check your internet connection and run setup again.\nThe details are below.",
                          "Jokin meni vikaan. Tarkista nettiyhteys ja aja asennus uudelleen.\nTiedot alla.");
            // The failure page shows the log in full height where the progress controls were.
            details.SetBounds(0, 140, 390, 165);
            details.Text = log.ToString();
            details.Visible = true;
            details.SelectionStart = details.TextLength;
            details.ScrollToCaret();
            next.Text = T("Close", "Sulje");
            cancel.Enabled = false;
        }
    }

    private void Browse(object sender, EventArgs e)
    {
        using (FolderBrowserDialog f = new FolderBrowserDialog())
        {
            f.Description = T("Choose where to install Orbi", "Valitse, mihin Orbi asennetaan");
            f.SelectedPath = Directory.Exists(Path.GetDirectoryName(folder.Text) ?? "") ? Path.GetDirectoryName(folder.Text) : "";
            if (f.ShowDialog(this) == DialogResult.OK)
                folder.Text = Path.Combine(f.SelectedPath, "Orbi");
        }
    }

    /// <summary>
    /// Next is disabled on page 2, so only page 4 reaches the Close at the end.
    /// </summary>
    private void Next(object sender, EventArgs e)
    {
        if (page == 0) { Show(1); return; }
        if (page == 1) { if (CheckFolder()) StartInstall(); return; }
        if (page == 3) { Finish(); return; }
        Close();
    }

    /// <summary>Refuse folders we can't write to or that already have someone else's files in them.</summary>
    private bool CheckFolder()
    {
        // GetFullPath throws on an invalid name, which shows the message. "D:\Apps" becomes
        // "D:\Apps\Orbi", while "D:\Apps\orbi\" keeps its name (case-insensitive) and just loses
        // the trailing backslash.
        string dir;
        try { dir = Path.GetFullPath(folder.Text.Trim()); }
        catch { MessageBox.Show(this, T("That folder name is not valid.", "Kansion nimi ei kelpaa."), Text); return false; }
        // Accept the path either way: a browsed folder gives the parent, a typed one usually already ends in Orbi.
        if (!string.Equals(Path.GetFileName(dir.TrimEnd('\\')), "Orbi", StringComparison.OrdinalIgnoreCase))
            dir = Path.Combine(dir, "Orbi");
        else
            dir = dir.TrimEnd('\\');
        // A non-empty folder is accepted only if it already holds orbi\Orbi.pyw, so installing
        // again over an existing Orbi folder is allowed.
        if (Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length > 0 && !File.Exists(Path.Combine(dir, "orbi", "Orbi.pyw")))
        {
            MessageBox.Show(this, T("That folder already has other files. Choose an empty folder.", "Kansiossa on jo muita tiedostoja. Valitse tyhjä kansio."), Text);
            return false;
        }
        // Creates the folder, then writes and deletes a probe file; any exception on the way
        // counts as not writable.
        try { Directory.CreateDirectory(dir); File.WriteAllText(Path.Combine(dir, ".write_test"), "x"); File.Delete(Path.Combine(dir, ".write_test")); }
        catch { MessageBox.Show(this, T("Orbi can't write to that folder. Choose a folder in your own user folder.", "Orbi ei voi kirjoittaa siihen kansioon. Valitse kansio omasta käyttäjäkansiostasi."), Text); return false; }
        // Both the field and the text box get the normalized path that was checked.
        installDir = dir;
        folder.Text = dir;
        return true;
    }

    private void StartInstall()
    {
        // Switching to page 2 first blocks closing and disables Next while the payload unpacks on
        // the UI thread.
        Show(2);
        status.Text = T("Unpacking files...", "Puretaan tiedostoja...");
        try
        {
            // Eight hex characters from a new GUID make the temp folder name unique enough for
            // each run.
            tmp = Path.Combine(Path.GetTempPath(), "OrbiSetup-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(tmp);
            string zip = Path.Combine(tmp, "payload.zip");
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
            using (FileStream f = File.Create(zip))
                s.CopyTo(f);
            // The script path below expects files\installer\install.ps1 inside this extracted Orbi
            // folder.
            ZipFile.ExtractToDirectory(zip, Path.Combine(tmp, "Orbi"));
            File.Delete(zip);
        }
        catch (Exception ex) { log.AppendLine(ex.ToString()); Show(4); return; }

        Process p = Hidden(Path.Combine(tmp, @"Orbi\files\installer\install.ps1"),
            "-NoPause -NoStart -SkipSignIn -InstallDir \"" + installDir + "\"");
        // This flag is captured by the output handler and carries state from one line to the next.
        bool nextIsLabel = false;
        Regex step = new Regex(@"\[(\d+)/(\d+)\]"); // install.ps1's "[n/m] Label" progress lines
        p.OutputDataReceived += delegate(object s, DataReceivedEventArgs e)
        {
            // Null Data marks the end of the stream.
            if (e.Data == null) return;
            // Output events arrive off the UI thread, so each line is posted to the UI thread
            // before it touches controls or log.
            BeginInvoke(new Action(delegate
            {
                log.AppendLine(e.Data);
                if (details.Visible) details.AppendText(e.Data + Environment.NewLine);
                string line = e.Data.Trim();
                Match m = step.Match(line);
                if (m.Success)
                {
                    bar.Maximum = int.Parse(m.Groups[2].Value);
                    // Step n has only started, so the bar shows n-1. For "[3/6] Installing
                    // Python", Maximum becomes 6, Value 2 and the status "Installing Python".
                    // Math.Min caps n above m.
                    bar.Value = Math.Min(bar.Maximum, int.Parse(m.Groups[1].Value) - 1);
                    status.Text = line.Substring(m.Index + m.Length).Trim();
                    nextIsLabel = !FI; // in English the label is the next line of install.ps1's output
                }
                else if (nextIsLabel && line.Length > 0)
                {
                    status.Text = line;
                    nextIsLabel = false;
                }
            }));
        };
        p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e)
        {
            if (e.Data != null) BeginInvoke(new Action(delegate { log.AppendLine(e.Data); }));
        };
        // Exited is raised on a non-UI thread.
        p.Exited += delegate
        {
            p.WaitForExit(); // lets the output's last lines in before the page changes
            BeginInvoke(new Action(delegate
            {
                // Exit code 0 fills the bar and shows page 3; any other code shows the failure
                // page with the log.
                if (p.ExitCode == 0) { bar.Value = bar.Maximum; Show(3); }
                else Show(4);
            }));
        };
        // The asynchronous reads can only begin after Start.
        p.Start();
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
    }

    /// <summary>powershell.exe with no visible console window of its own.</summary>
    private Process Hidden(string ps1, string args)
    {
        // -ExecutionPolicy Bypass applies to this PowerShell process only. The script path is
        // quoted, and the caller's args follow after a space.
        ProcessStartInfo si = new ProcessStartInfo("powershell.exe", @"-NoProfile -ExecutionPolicy Bypass -File """ + ps1 + "\" " + args);
        // Redirecting output needs UseShellExecute false.
        si.UseShellExecute = false;
        si.CreateNoWindow = true;
        si.RedirectStandardOutput = si.RedirectStandardError = true;
        si.StandardOutputEncoding = si.StandardErrorEncoding = Encoding.UTF8;
        // The script runs with its own folder as the working directory.
        si.WorkingDirectory = Path.GetDirectoryName(ps1);
        // Without EnableRaisingEvents, the Exited handlers would never fire.
        return new Process { StartInfo = si, EnableRaisingEvents = true };
    }

    /// <summary>
    /// If sign-in is unchecked, Finish launches Orbi if asked and closes. Otherwise it locks the
    /// page, runs signin.ps1 and does the same once that exits.
    /// </summary>
    private void Finish()
    {
        string exe = Path.Combine(installDir, "orbi", "Orbi.exe");
        if (!signIn.Checked) { if (startOrbi.Checked) Launch(exe); Close(); return; }
        next.Enabled = false;
        startOrbi.Enabled = signIn.Enabled = false;
        title.Text = T("Sign in to Google", "Kirjaudu Googleen");
        text.Text = T("Your browser opens. Pick your Google account and click Allow.\nIf a black window asks something, press Enter in it.\nThis window continues by itself.",
                      "Selain aukeaa. Valitse Google-tilisi ja paina Salli.\nJos musta ikkuna kysyy jotain, paina siinä Enter.\nTämä ikkuna jatkaa itse.");
        // signin.ps1 is taken from the installed folder, not from the temp folder.
        Process p = Hidden(Path.Combine(installDir, @"installer\signin.ps1"), "-FromInstaller");
        p.Exited += delegate
        {
            // Close here goes through FormClosing, so the temp folder is deleted.
            BeginInvoke(new Action(delegate { if (startOrbi.Checked) Launch(exe); Close(); }));
        };
        p.Start();
        // The output is not used, but reading both streams keeps the pipes drained.
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
    }

    private static void Launch(string exe)
    {
        // Orbi starts in its own folder, and any error starting it is ignored.
        try { Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe) }); } catch { }
    }

    private void Cleanup()
    {
        if (tmp == null) return;
        // Deletes recursively; if that fails, the folder is left in place without any message.
        try { Directory.Delete(tmp, true); } catch { }
    }
}
