/*
 * A Windows Forms setup wizard that unpacks embedded resources into a chosen folder and registers
 * the result. Clicking the button runs Install, which validates the path, relaunches itself
 * elevated when the target needs administrator rights, and otherwise hands ExtractChecked to
 * InstallCore.Install on a worker thread. ExtractChecked first hashes every embedded resource with
 * SHA-256, then unpacks the payload archive, expands the client archive under app/versions/238,
 * and writes the loose launcher files. The working, installed and finished flags are the form's
 * only state and decide what the button and the close box do. Main also offers command-line modes
 * for a screenshot, a headless extraction and the elevated second run.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;

internal class Installer : Form
{
    Label status;
    ProgressBar progress;
    Button install;
    TextBox destination;
    CheckBox shortcut;
    /// <summary>
    /// True while an installation runs; the FormClosing handler reads it to refuse closing the
    /// window.
    /// </summary>
    bool working;
    /// <summary>
    /// When set, the button launches the installed executable and closes the form instead of
    /// installing.
    /// </summary>
    bool installed;
    /// <summary>
    /// Set after a successful install so the button, then labelled CLOSE, only closes the form.
    /// </summary>
    bool finished;

    /// <summary>
    /// Each call opens a new stream over the embedded resource of that exact name, so a stream read
    /// to its end for hashing is never reused elsewhere.
    /// </summary>
    static Stream Resource(string name)
    {
        return Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
    }

    /// <summary>
    /// Builds the fixed-size window by hand: a logo above a panel holding the title, path box,
    /// shortcut checkbox, progress bar, status text and action button. The icon and images come
    /// from the same embedded resources that VerifyResources hashes.
    /// </summary>
    Installer()
    {
        Text = "BelroNia & Sorcery Setup";
        ClientSize = new Size(640, 570);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(16, 15, 21);
        ForeColor = Color.FromArgb(226, 220, 210);
        Font = new Font("Arial", 10);
        using (var icon = Resource("icon"))
        {
            Icon = new Icon(icon);
        }
        BackgroundImage = Image.FromStream(Resource("background"));
        BackgroundImageLayout = ImageLayout.Stretch;

        var logo = new PictureBox();
        logo.Image = Image.FromStream(Resource("logo"));
        logo.SizeMode = PictureBoxSizeMode.Zoom;
        logo.Bounds = new Rectangle(190, 5, 260, 245);
        logo.BackColor = Color.FromArgb(24, 24, 24);
        Controls.Add(logo);

        var panel = new Panel();
        panel.Bounds = new Rectangle(35, 260, 570, 280);
        panel.BackColor = Color.FromArgb(25, 23, 32);
        Controls.Add(panel);

        var title = new Label();
        title.Text = "BelroNia & Sorcery";
        // Without this, the ampersand in the title would be read as a keyboard mnemonic marker and
        // not shown.
        title.UseMnemonic = false;
        title.Font = new Font("Georgia", 23, FontStyle.Bold);
        title.ForeColor = Color.FromArgb(226, 220, 210);
        title.TextAlign = ContentAlignment.MiddleCenter;
        title.Bounds = new Rectangle(0, 12, 570, 42);
        panel.Controls.Add(title);

        var subtitle = new Label();
        subtitle.Text = "Install the client and automatic updater";
        subtitle.Bounds = new Rectangle(25, 66, 520, 25);
        subtitle.TextAlign = ContentAlignment.MiddleCenter;
        panel.Controls.Add(subtitle);

        destination = new TextBox();
        destination.BackColor = Color.FromArgb(16, 15, 21);
        destination.ForeColor = Color.FromArgb(226, 220, 210);
        // The default target is a per-user folder under Local AppData\Programs; the user may edit
        // it, and Install canonicalizes whatever text is left.
        destination.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "BelroNia & Sorcery");
        destination.Bounds = new Rectangle(25, 109, 520, 26);
        panel.Controls.Add(destination);

        shortcut = new CheckBox();
        shortcut.Text = "Create a desktop shortcut";
        shortcut.Checked = true;
        shortcut.Bounds = new Rectangle(25, 146, 350, 25);
        panel.Controls.Add(shortcut);

        progress = new ProgressBar();
        progress.Bounds = new Rectangle(25, 181, 520, 17);
        panel.Controls.Add(progress);

        status = new Label();
        status.Text = "Your characters stay on the game server.";
        status.Bounds = new Rectangle(25, 206, 520, 28);
        panel.Controls.Add(status);

        install = new Button();
        install.Text = "INSTALL";
        install.Bounds = new Rectangle(395, 238, 150, 28);
        install.BackColor = Color.FromArgb(69, 47, 96);
        // One button serves three states, checked in this order: finished closes, installed
        // launches the client executable and closes, and otherwise an install runs.
        install.Click += async delegate
        {
            if (finished)
            {
                Close();
            }
            else if (installed)
            {
                // The executable name is InstallCore.Product plus .exe, the same name
                // ExtractChecked gives the native launcher it copies into the target root.
                Process.Start(Path.Combine(destination.Text, InstallCore.Product + ".exe"));
                Close();
            }
            else
            {
                await Install();
            }
        };
        panel.Controls.Add(install);

        var footer = new Label();
        footer.Text = "© 2026 Example Games Ltd · BelroNia & Sorcery™";
        footer.UseMnemonic = false;
        footer.Bounds = new Rectangle(35, 544, 570, 20);
        footer.TextAlign = ContentAlignment.MiddleCenter;
        footer.BackColor = Color.FromArgb(16, 15, 21);
        Controls.Add(footer);

        // Cancels closing while working is true, so the window cannot go away while the worker
        // thread is still writing files.
        FormClosing += delegate(object s, FormClosingEventArgs e)
        {
            if (working)
            {
                e.Cancel = true;
            }
        };
    }

    /// <summary>
    /// Sets a property by name through late binding, which lets Link drive the COM shortcut object
    /// without a compiled interop type.
    /// </summary>
    static void Set(object o, string key, object value)
    {
        o.GetType().InvokeMember(key, BindingFlags.SetProperty, null, o, new object[] { value });
    }

    /// <summary>
    /// Creates a .lnk at path through the WScript.Shell COM object: the shortcut starts executable
    /// from its own folder and uses its first icon, which the ",0" index selects. Save must come
    /// last, since the property changes only reach disk when it is called.
    /// </summary>
    static void Link(string path, string executable)
    {
        var type = Type.GetTypeFromProgID("WScript.Shell");
        var shell = Activator.CreateInstance(type);
        var link = type.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
        Set(link, "TargetPath", executable);
        Set(link, "WorkingDirectory", Path.GetDirectoryName(executable));
        Set(link, "IconLocation", executable + ",0");
        link.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
    }

    /// <summary>
    /// Runs on the UI thread; only the extraction step moves to a worker, so every control update
    /// here happens on the thread that owns the controls.
    /// </summary>
    async System.Threading.Tasks.Task Install()
    {
        string target;
        try
        {
            // Canonicalizing and the safety check both report problems by throwing; the message
            // goes to the status label before anything has been written.
            target = InstallCore.Canon(destination.Text);
            InstallCore.Safe(target);
        }
        catch (Exception ex)
        {
            status.Text = ex.Message;
            return;
        }

        // When the target needs administrator rights this process lacks, a second copy is started
        // elevated and this window closes, leaving the work to that copy.
        bool machine = InstallCore.Machine(target);
        if (machine && !InstallCore.Admin())
        {
            try
            {
                // The path travels as Base64 of its UTF-8 bytes, whose alphabet has no spaces or
                // quotes, so a path with spaces arrives as one argument; Main decodes it and reads
                // "yes" or "no" for the shortcut.
                var psi = new ProcessStartInfo(
                    Assembly.GetExecutingAssembly().Location,
                    "--install-machine " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(target)) + " " + (shortcut.Checked ? "yes" : "no"));
                psi.UseShellExecute = true;
                psi.Verb = "runas";
                // "runas" with UseShellExecute asks Windows for elevation; if the prompt is
                // declined, Process.Start throws and the catch below keeps this window open with
                // the reason.
                Process.Start(psi);
                Close();
            }
            catch (Exception ex)
            {
                status.Text = "Installation was not started: " + ex.Message;
            }
            return;
        }

        // Locks the inputs and switches to a marquee bar, since the bar is given no intermediate
        // values during the work.
        working = true;
        install.Enabled = false;
        destination.Enabled = false;
        progress.Style = ProgressBarStyle.Marquee;
        status.Text = "Verifying and installing...";
        try
        {
            // InstallCore.Install receives ExtractChecked as the routine that writes the files;
            // running it through Task.Run keeps the window responsive, and the await resumes back
            // on the UI thread.
            await System.Threading.Tasks.Task.Run(delegate
            {
                InstallCore.Install(target, ExtractChecked, 496194436L, null);
            });
            // Machine is asked again after extraction rather than reusing the earlier answer, and
            // that result picks how registration and shortcuts are made.
            machine = InstallCore.Machine(target);
            InstallCore.Register(target, machine);
            ShellLinks.Install(target, machine, shortcut.Checked);
            status.Text = "Installed. Use your desktop or Start Menu shortcut.";
            install.Text = "CLOSE";
            installed = false;
            // finished routes the next click to Close; installed is cleared so the launch branch
            // is not taken.
            finished = true;
            install.Enabled = true;
        }
        catch (Exception ex)
        {
            // Any failure from extraction, registration or shortcuts lands here; the inputs are
            // re-enabled so the user can choose another folder and retry.
            MessageBox.Show(ex.Message, "Installation could not finish", MessageBoxButtons.OK, MessageBoxIcon.Error);
            status.Text = "Installation failed. See the error message.";
            install.Enabled = true;
            destination.Enabled = true;
        }
        finally
        {
            // Runs after success and failure alike, so working is always cleared and the bar stops
            // full even when the install failed.
            working = false;
            progress.Style = ProgressBarStyle.Continuous;
            progress.Value = 100;
        }
    }

    /// <summary>
    /// Every resource hash is checked before any file is written, so a damaged installer stops
    /// before touching the target folder. The two executables are copied last, into the target
    /// root.
    /// </summary>
    static void ExtractChecked(string target)
    {
        VerifyResources();
        Extract(target);
        CopyResource("nativeLauncher", Path.Combine(target, InstallCore.Product + ".exe"));
        CopyResource("uninstaller", Path.Combine(target, "Uninstall.exe"));
    }

    /// <summary>
    /// Unpacks the payload archive into target, creating folders as listed; the skipped entries are
    /// written afterwards by Extract from separately hashed resources or fixed text.
    /// </summary>
    static void ExtractPayload(string target)
    {
        Directory.CreateDirectory(target);
        using (var payload = Resource("payload"))
        using (var archive = new ZipArchive(payload, ZipArchiveMode.Read))
        {
            foreach (var entry in archive.Entries)
            {
                if (entry.FullName.StartsWith("app/versions/") || entry.FullName == "app/launcher.jar" || entry.FullName == "app/current.txt" || entry.FullName == "READ-ME.txt")
                {
                    continue;
                }

                // Each entry is resolved to a full path that must stay inside target. Example:
                // with target C:\Games\App, an entry named ../x.dll resolves to C:\Games\x.dll,
                // fails the prefix test, and the whole extraction throws.
                string path = Path.GetFullPath(Path.Combine(target, entry.FullName));
                // Trimming and then adding one separator gives the same prefix whether or not
                // target already ends in one, and keeps a sibling such as C:\Games\App2 from
                // passing as inside C:\Games\App.
                if (!path.StartsWith(target.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException("Invalid package path");
                }

                // Names ending in a slash are folder records in the zip, so only a directory is
                // made.
                if (entry.FullName.EndsWith("/"))
                {
                    Directory.CreateDirectory(path);
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // CreateNew throws if the file already exists, so extracting over an earlier
                    // install, or an archive with duplicate entry names, fails instead of
                    // overwriting.
                    using (var input = entry.Open())
                    using (var output = new FileStream(path, FileMode.CreateNew))
                    {
                        input.CopyTo(output);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Copies one embedded resource to path, replacing any file already there, unlike the CreateNew
    /// writes used for archive entries.
    /// </summary>
    static void CopyResource(string name, string path)
    {
        using (var input = Resource(name))
        using (var output = File.Create(path))
        {
            input.CopyTo(output);
        }
    }

    /// <summary>
    /// Lays out the installed tree: the payload at target, the client archive expanded into
    /// app/versions/238 with its manifest and signature beside it, the launcher jar in app, and
    /// marker files naming the ready version.
    /// </summary>
    static void Extract(string target)
    {
        ExtractPayload(target);
        string app = Path.Combine(target, "app");
        string version = Path.Combine(app, "versions", "238");
        Directory.CreateDirectory(version);
        // The client is hashed and then opened a second time, because hashing reads the stream to
        // its end and the archive needs a stream positioned at the start.
        using (var client = Resource("client"))
        using (var digest = SHA256.Create())
        {
            string actual = BitConverter.ToString(digest.ComputeHash(client)).Replace("-", "").ToLowerInvariant();
            if (actual != "f85373490609ab5994de2b591154076acecfa0f8434faffaad3cbb0f9bd78bee") throw new IOException("Bundled client integrity check failed.");
        }
        using (var client = Resource("client"))
        using (var archive = new ZipArchive(client, ZipArchiveMode.Read))
        {
            foreach (var entry in archive.Entries)
            {
                string path = Path.GetFullPath(Path.Combine(version, entry.FullName));
                // The version path is built by Path.Combine without a trailing separator, so
                // appending one gives the same prefix test as in ExtractPayload.
                if (!path.StartsWith(version + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Invalid client path");
                if (entry.FullName.EndsWith("/"))
                {
                    Directory.CreateDirectory(path);
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    using (var input = entry.Open())
                    using (var output = new FileStream(path, FileMode.CreateNew))
                    {
                        input.CopyTo(output);
                    }
                }
            }
        }
        CopyResource("manifest", Path.Combine(version, "release.properties"));
        CopyResource("signature", Path.Combine(version, "release.sig"));
        CopyResource("launcher", Path.Combine(app, "launcher.jar"));
        // ready.txt records the client digest just checked, and current.txt names 238, the
        // versions folder filled above.
        File.WriteAllText(Path.Combine(version, "ready.txt"), "f85373490609ab5994de2b591154076acecfa0f8434faffaad3cbb0f9bd78bee");
        File.WriteAllText(Path.Combine(app, "current.txt"), "238");
        // Written last at the target root; ExtractPayload skipped any copy of this file in the
        // payload.
        File.WriteAllText(Path.Combine(target, "READ-ME.txt"), "BelroNia & Sorcery — Automatic updates remain enabled. https://game.example/");
    }

    /// <summary>
    /// Hashes each embedded resource with SHA-256 and compares it to a fixed digest; the first
    /// mismatch throws an IOException naming that resource, so the resources after it are not
    /// checked.
    /// </summary>
    static void VerifyResources()
    {
        using (var resource = Resource("payload"))
        using (var digest = SHA256.Create())
        {
            // BitConverter.ToString yields pairs like "AB-CD"; removing the dashes and lowercasing
            // gives the same form as the expected strings.
            string actual = BitConverter.ToString(digest.ComputeHash(resource)).Replace("-", "").ToLowerInvariant();
            if (actual != "c80940639965905cc6e836f9adcfef41d6052284b989013024fcb5cd54b8f927") throw new IOException("Installer is damaged: payload. Download a fresh copy.");
        }
        using (var resource = Resource("client"))
        using (var digest = SHA256.Create())
        {
            string actual = BitConverter.ToString(digest.ComputeHash(resource)).Replace("-", "").ToLowerInvariant();
            if (actual != "f85373490609ab5994de2b591154076acecfa0f8434faffaad3cbb0f9bd78bee") throw new IOException("Installer is damaged: client. Download a fresh copy.");
        }
        using (var resource = Resource("manifest"))
        using (var digest = SHA256.Create())
        {
            string actual = BitConverter.ToString(digest.ComputeHash(resource)).Replace("-", "").ToLowerInvariant();
            if (actual != "6a758ae4c1fdb3b81ee772d6defc0b536e0a0524af30d3689faa0098498bdddb") throw new IOException("Installer is damaged: manifest. Download a fresh copy.");
        }
        using (var resource = Resource("signature"))
        using (var digest = SHA256.Create())
        {
            string actual = BitConverter.ToString(digest.ComputeHash(resource)).Replace("-", "").ToLowerInvariant();
            if (actual != "027618f152883d1681b2ea2d769909857777233a0afe1d040cc4309c595269f1") throw new IOException("Installer is damaged: signature. Download a fresh copy.");
        }
        using (var resource = Resource("launcher"))
        using (var digest = SHA256.Create())
        {
            string actual = BitConverter.ToString(digest.ComputeHash(resource)).Replace("-", "").ToLowerInvariant();
            if (actual != "3c20edff6d40546848b03c18af6283303661c24ada14ca5337b8375ad19e6bf8") throw new IOException("Installer is damaged: launcher. Download a fresh copy.");
        }
        using (var resource = Resource("icon"))
        using (var digest = SHA256.Create())
        {
            string actual = BitConverter.ToString(digest.ComputeHash(resource)).Replace("-", "").ToLowerInvariant();
            if (actual != "e692319f1a99e0998dfb7d809f86eb857b88907b3eb4d0b4ae30edeb6de73edd") throw new IOException("Installer is damaged: icon. Download a fresh copy.");
        }
        using (var resource = Resource("background"))
        using (var digest = SHA256.Create())
        {
            string actual = BitConverter.ToString(digest.ComputeHash(resource)).Replace("-", "").ToLowerInvariant();
            if (actual != "9c82bf8b906dca9f446f58abd59fe32f96b97dda127a2dd77caa77867a7321b2") throw new IOException("Installer is damaged: background. Download a fresh copy.");
        }
        using (var resource = Resource("logo"))
        using (var digest = SHA256.Create())
        {
            string actual = BitConverter.ToString(digest.ComputeHash(resource)).Replace("-", "").ToLowerInvariant();
            if (actual != "1a4ed525ddc358de9f0a3fc455decf114b024ce47f14f423383d2fafdc7d5002") throw new IOException("Installer is damaged: logo. Download a fresh copy.");
        }
        using (var resource = Resource("nativeLauncher"))
        using (var digest = SHA256.Create())
        {
            string actual = BitConverter.ToString(digest.ComputeHash(resource)).Replace("-", "").ToLowerInvariant();
            if (actual != "a71e50794aaf977b63870a345d9933c013d5762f462f7188df49d7b9e355f5fc") throw new IOException("Installer is damaged: nativeLauncher. Download a fresh copy.");
        }
        using (var resource = Resource("uninstaller"))
        using (var digest = SHA256.Create())
        {
            string actual = BitConverter.ToString(digest.ComputeHash(resource)).Replace("-", "").ToLowerInvariant();
            if (actual != "aad296b461efe6022fb68241f54e45f32451cd2613bee2ade4d23968716d63ee") throw new IOException("Installer is damaged: uninstaller. Download a fresh copy.");
        }
    }

    /// <summary>
    /// Windows Forms and the COM shell object used for shortcuts both need a single-threaded
    /// apartment.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        var form = new Installer();
        // Shows the form invisibly and saves a rendering of it to the given file, then exits
        // without installing.
        if (args.Length == 2 && args[0] == "--preview")
        {
            form.Opacity = 0;
            form.Show();
            // Lets pending layout and paint messages run so the rendering includes the laid-out
            // controls.
            Application.DoEvents();
            using (var bitmap = new Bitmap(form.Width, form.Height))
            {
                form.DrawToBitmap(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
                bitmap.Save(args[1]);
            }
        }
        else if (args.Length == 2 && args[0] == "--verify-extract")
        {
            // Runs the verified extraction into the given folder with no window, registration or
            // shortcuts.
            ExtractChecked(Path.GetFullPath(args[1]));
        }
        else
        {
            // The elevated second run started by Install: the path and shortcut choice come back
            // from the arguments, and Install starts once the window is shown.
            if (args.Length == 3 && args[0] == "--install-machine")
            {
                // Refuses to go on unelevated, so Install's relaunch branch, which needs Admin to
                // be false, is not taken in this run.
                if (!InstallCore.Admin()) throw new IOException("Administrator permission is required for Program Files.");
                form.destination.Text = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(args[1]));
                form.shortcut.Checked = args[2] == "yes";
                // Subscribing to Shown means the install begins only once the window is visible,
                // so its status and progress are on screen.
                form.Shown += async delegate { await form.Install(); };
            }
            Application.Run(form);
        }
    }
}
