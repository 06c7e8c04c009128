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
    bool working;
    bool installed;
    bool finished;

    static Stream Resource(string name)
    {
        return Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
    }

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
        // The icon stream is disposed once the Icon is built, so it is not held for the life of
        // the form.
        using (var icon = Resource("icon"))
        {
            Icon = new Icon(icon);
        }
        // This stream is left open because Image.FromStream needs it for as long as the image is
        // used.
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
        // Without this, the "&" in the title would underline the next character instead of showing
        // as an ampersand.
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
        // The default is a per-user folder under LocalApplicationData, so a default install needs
        // no elevation.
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
        install.Click += async delegate
        {
            if (finished)
            {
                Close();
            }
            else if (installed)
            {
                Process.Start(Path.Combine(destination.Text, "BelroNia & Sorcery.exe"));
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
        footer.Bounds = new Rectangle(35, 544, 570, 20);
        footer.TextAlign = ContentAlignment.MiddleCenter;
        footer.BackColor = Color.FromArgb(16, 15, 21);
        Controls.Add(footer);

        // Closing is refused while the background extraction runs, so the install is not cut off
        // halfway.
        FormClosing += delegate(object s, FormClosingEventArgs e)
        {
            if (working)
            {
                e.Cancel = true;
            }
        };
    }

    /// <summary>
    /// Sets a property by late binding, so the COM shell object needs no interop reference.
    /// </summary>
    static void Set(object o, string key, object value)
    {
        o.GetType().InvokeMember(key, BindingFlags.SetProperty, null, o, new object[] { value });
    }

    static void Link(string path, string executable)
    {
        var type = Type.GetTypeFromProgID("WScript.Shell");
        var shell = Activator.CreateInstance(type);
        var link = type.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
        Set(link, "TargetPath", executable);
        Set(link, "WorkingDirectory", Path.GetDirectoryName(executable));
        // ",0" picks the first icon resource in the executable.
        Set(link, "IconLocation", executable + ",0");
        link.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
    }

    async System.Threading.Tasks.Task Install()
    {
        string target;
        try
        {
            // Canon and Safe report bad paths by throwing. The message is shown and nothing has
            // been written yet.
            target = InstallCore.Canon(destination.Text);
            InstallCore.Safe(target);
        }
        catch (Exception ex)
        {
            status.Text = ex.Message;
            return;
        }

        bool machine = InstallCore.Machine(target);
        if (machine && !InstallCore.Admin())
        {
            try
            {
                // The target is Base64-encoded so that spaces, quotes and "&" reach the elevated
                // copy as one argument. For example, "C:\A B" becomes "QzpcQSBC". Main expects
                // exactly three arguments in this order.
                var psi = new ProcessStartInfo(
                    Assembly.GetExecutingAssembly().Location,
                    "--install-machine " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(target)) + " " + (shortcut.Checked ? "yes" : "no"));
                psi.UseShellExecute = true;
                psi.Verb = "runas";
                // If the elevation prompt is declined, Process.Start throws. The form stays open
                // and shows the reason.
                Process.Start(psi);
                Close();
            }
            catch (Exception ex)
            {
                status.Text = "Installation was not started: " + ex.Message;
            }
            return;
        }

        // The working flag must be set before the await, or FormClosing would let the window close
        // mid-install.
        working = true;
        install.Enabled = false;
        destination.Enabled = false;
        progress.Style = ProgressBarStyle.Marquee;
        status.Text = "Verifying and installing...";
        try
        {
            // The extraction runs off the UI thread. ExtractChecked is static and touches no
            // controls. Registration and shortcuts run back on the UI thread after the await.
            await System.Threading.Tasks.Task.Run(delegate
            {
                InstallCore.Install(target, new Action<string>(ExtractChecked), 496194436L, null);
            });
            machine = InstallCore.Machine(target);
            InstallCore.Register(target, machine);
            ShellLinks.Install(target, machine, shortcut.Checked);
            status.Text = "Installed. Use your desktop or Start Menu shortcut.";
            install.Text = "CLOSE";
            installed = false;
            // From now on the button only closes the form.
            finished = true;
            install.Enabled = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Installation could not finish", MessageBoxButtons.OK, MessageBoxIcon.Error);
            status.Text = "Installation failed. See the error message.";
            install.Enabled = true;
            destination.Enabled = true;
        }
        finally
        {
            // The finally block always clears the working flag, even on failure, so the window can
            // close again.
            working = false;
            progress.Style = ProgressBarStyle.Continuous;
            progress.Value = 100;
        }
    }

    /// <summary>
    /// Every resource is hashed before any file is written, so a damaged installer leaves the
    /// target untouched. The launcher and uninstaller are copied last. File.Create overwrites
    /// existing copies.
    /// </summary>
    static void ExtractChecked(string target)
    {
        VerifyResources();
        Extract(target);
        CopyResource("nativeLauncher", Path.Combine(target, "BelroNia & Sorcery.exe"));
        CopyResource("uninstaller", Path.Combine(target, "Uninstall.exe"));
    }

    static void ExtractLegacy(string target)
    {
        Directory.CreateDirectory(target);
        using (var payload = Resource("payload"))
        using (var archive = new ZipArchive(payload, ZipArchiveMode.Read))
        {
            foreach (var entry in archive.Entries)
            {
                // These entries are skipped because Extract writes these paths itself from their
                // own resources.
                if (entry.FullName.StartsWith("app/versions/") || entry.FullName == "app/launcher.jar" || entry.FullName == "app/current.txt" || entry.FullName == "READ-ME.txt")
                {
                    continue;
                }

                // This is the path-escape guard. An entry containing ".." or a rooted name must
                // resolve inside target. The added separator keeps "C:\Game2\x" from passing for
                // target "C:\Game".
                string path = Path.GetFullPath(Path.Combine(target, entry.FullName));
                if (!path.StartsWith(target.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException("Invalid package path");
                }

                // Zip entries whose names end in "/" are directories.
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
    }

    static void CopyResource(string name, string path)
    {
        using (var input = Resource(name))
        using (var output = File.Create(path))
        {
            input.CopyTo(output);
        }
    }

    static void Extract(string target)
    {
        ExtractLegacy(target);
        string app = Path.Combine(target, "app");
        // "238" must match the value written to current.txt below.
        string version = Path.Combine(app, "versions", "238");
        Directory.CreateDirectory(version);
        using (var client = Resource("client"))
        using (var digest = SHA256.Create())
        {
            // BitConverter gives "AB-01"; removing dashes and lowering gives "ab01". Expected
            // hashes must be in this lowercase form.
            string actual = BitConverter.ToString(digest.ComputeHash(client)).Replace("-", "").ToLowerInvariant();
            if (actual != "80ccbf81b05cc2416ba974e62af6d391c3e709c2d4c622fcfe5e8bb2aa534751") throw new IOException("Bundled client integrity check failed.");
        }
        using (var client = Resource("client"))
        using (var archive = new ZipArchive(client, ZipArchiveMode.Read))
        {
            foreach (var entry in archive.Entries)
            {
                string path = Path.GetFullPath(Path.Combine(version, entry.FullName));
                // The version path is built by Path.Combine without a trailing separator, so
                // appending one gives the same prefix test as in ExtractLegacy.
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
        // ready.txt holds the same client hash that is checked above and in VerifyResources. All
        // three must change together.
        File.WriteAllText(Path.Combine(version, "ready.txt"), "80ccbf81b05cc2416ba974e62af6d391c3e709c2d4c622fcfe5e8bb2aa534751");
        File.WriteAllText(Path.Combine(app, "current.txt"), "238");
        File.WriteAllText(Path.Combine(target, "READ-ME.txt"), "BelroNia & Sorcery — Automatic updates remain enabled. https://game.example/");
    }

    /// <summary>
    /// Each resource is hashed with SHA-256 and compared in lowercase hex. A missing resource gives
    /// a null stream, and hashing it throws. The install then stops before any file is written.
    /// </summary>
    static void VerifyResources()
    {
        using (var resource = Resource("payload"))
        using (var digest = SHA256.Create())
        {
            string actual = BitConverter.ToString(digest.ComputeHash(resource)).Replace("-", "").ToLowerInvariant();
            if (actual != "5e72a3127cafcacfe9622412b0f487b87b5818d0329b85a4a58a0d85e95bd8e9") throw new IOException("Installer is damaged: payload. Download a fresh copy.");
        }
        using (var resource = Resource("client"))
        using (var digest = SHA256.Create())
        {
            string actual = BitConverter.ToString(digest.ComputeHash(resource)).Replace("-", "").ToLowerInvariant();
            if (actual != "80ccbf81b05cc2416ba974e62af6d391c3e709c2d4c622fcfe5e8bb2aa534751") throw new IOException("Installer is damaged: client. Download a fresh copy.");
        }
        using (var resource = Resource("manifest"))
        using (var digest = SHA256.Create())
        {
            string actual = BitConverter.ToString(digest.ComputeHash(resource)).Replace("-", "").ToLowerInvariant();
            if (actual != "54866f563251281d5af58cf2f678b840c317f92e449bc33578d685f8fa3b6fb6") throw new IOException("Installer is damaged: manifest. Download a fresh copy.");
        }
        using (var resource = Resource("signature"))
        using (var digest = SHA256.Create())
        {
            string actual = BitConverter.ToString(digest.ComputeHash(resource)).Replace("-", "").ToLowerInvariant();
            if (actual != "e0e09f92385e2746779379948e18cc7a9fb126ba265bbaab0545dbf8455f8b1e") throw new IOException("Installer is damaged: signature. Download a fresh copy.");
        }
        using (var resource = Resource("launcher"))
        using (var digest = SHA256.Create())
        {
            string actual = BitConverter.ToString(digest.ComputeHash(resource)).Replace("-", "").ToLowerInvariant();
            if (actual != "66e1eb76b4a6e01d624895aff18af6ac60bdf3554edba5a0cb31e684643751cf") throw new IOException("Installer is damaged: launcher. Download a fresh copy.");
        }
        using (var resource = Resource("icon"))
        using (var digest = SHA256.Create())
        {
            string actual = BitConverter.ToString(digest.ComputeHash(resource)).Replace("-", "").ToLowerInvariant();
            if (actual != "255389c10ce1426f13090f55b795d5341ab1b68f31469ab63491ab6acd2314d7") throw new IOException("Installer is damaged: icon. Download a fresh copy.");
        }
        using (var resource = Resource("background"))
        using (var digest = SHA256.Create())
        {
            string actual = BitConverter.ToString(digest.ComputeHash(resource)).Replace("-", "").ToLowerInvariant();
            if (actual != "46b656f6336751e91db32564a7be4b8721cee9c32fa9111359240a54ca900d62") throw new IOException("Installer is damaged: background. Download a fresh copy.");
        }
        using (var resource = Resource("logo"))
        using (var digest = SHA256.Create())
        {
            string actual = BitConverter.ToString(digest.ComputeHash(resource)).Replace("-", "").ToLowerInvariant();
            if (actual != "f1a63e5917a3216621ef21d2fd1e69103f54d2532734d9f34a2be7e7a5e6ed61") throw new IOException("Installer is damaged: logo. Download a fresh copy.");
        }
        using (var resource = Resource("nativeLauncher"))
        using (var digest = SHA256.Create())
        {
            string actual = BitConverter.ToString(digest.ComputeHash(resource)).Replace("-", "").ToLowerInvariant();
            if (actual != "d181fd6611babe15aff79dcb27ec7b4b878cdbeed789296f0a8082eabf2bc12e") throw new IOException("Installer is damaged: nativeLauncher. Download a fresh copy.");
        }
        using (var resource = Resource("uninstaller"))
        using (var digest = SHA256.Create())
        {
            string actual = BitConverter.ToString(digest.ComputeHash(resource)).Replace("-", "").ToLowerInvariant();
            if (actual != "a7e930f2d91770d5b933041ee482e21f0cc94ade587052945427eb696dfc6e8a") throw new IOException("Installer is damaged: uninstaller. Download a fresh copy.");
        }
    }

    [STAThread]
    static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        var form = new Installer();
        // Renders the form to the image file named by args[1] without showing it. Opacity 0 hides
        // the window, and DoEvents lets the controls paint before the capture.
        if (args.Length == 2 && args[0] == "--preview")
        {
            form.Opacity = 0;
            form.Show();
            Application.DoEvents();
            using (var bitmap = new Bitmap(form.Width, form.Height))
            {
                form.DrawToBitmap(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
                bitmap.Save(args[1]);
            }
        }
        else if (args.Length == 2 && args[0] == "--verify-extract")
        {
            // Runs verification and extraction only, with no UI, registration or shortcuts.
            ExtractChecked(Path.GetFullPath(args[1]));
        }
        else
        {
            if (args.Length == 3 && args[0] == "--install-machine")
            {
                // The relaunched copy refuses to run without elevation rather than fail partway
                // through.
                if (!InstallCore.Admin()) throw new IOException("Administrator permission is required for Program Files.");
                form.destination.Text = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(args[1]));
                form.shortcut.Checked = args[2] == "yes";
                // The install starts on Shown so that status and progress are visible while it
                // runs.
                form.Shown += async delegate { await form.Install(); };
            }
            Application.Run(form);
        }
    }
}
