/*
 * Drives Setup.exe and InstallCore in a sandbox: rendering a preview image, extracting the package
 * without installing, a full install with its ownership ledger and per-user registration, an
 * unattended machine install, the refusals made before any extraction, and a reinstall over an
 * earlier install. The ledger, owned-files.tsv, holds one row per owned file: a hash and a
 * relative path separated by a tab. Reinstall and uninstall use it to decide which files belong to
 * the package.
 */
extern alias setup;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;
using InstallCore = setup::InstallCore;

public class SetupTests : Sandbox
{
    static readonly string Setup = Path.Combine(Bin, "Setup.exe");

    [Fact]
    public void PreviewRendersTheWindowToAPng()
    {
        string png = Path.Combine(Home, "out.png");
        string output;
        Assert.Equal(0, Run(Setup, "--preview " + Quote(png), out output));
        using (var image = Image.FromFile(png))
        {
            Assert.Equal(System.Drawing.Imaging.ImageFormat.Png.Guid, image.RawFormat.Guid);
            // The window is the 640x570 client area and its frame.
            Assert.InRange(image.Width, 640, 700);
            Assert.InRange(image.Height, 570, 650);
        }
    }

    [Fact]
    public void VerifyExtractLaysOutTheClient()
    {
        string output;
        // --verify-extract only lays out files, so unlike a real install no installation.id and no
        // registry key may appear.
        Assert.Equal(0, Run(Setup, "--verify-extract " + Quote(Game), out output));
        foreach (string file in new[] { "TitanSwords & Sorcery.exe", "Uninstall.exe", "READ-ME.txt", "runtime/bin/javaw.exe", "app/client.properties", "app/update-public.der", "app/launcher.jar", "app/versions/238/client.jar", "app/versions/238/release.properties", "app/versions/238/release.sig", "app/versions/238/ready.txt" })
        {
            Assert.True(File.Exists(Path.Combine(Game, file)), file);
        }
        Assert.Equal("238", File.ReadAllText(Path.Combine(Game, "app/current.txt")));
        Assert.False(File.Exists(Path.Combine(Game, "installation.id")));
        Assert.Null(Registry.CurrentUser.OpenSubKey(InstallCore.RegPath(Game)));
    }

    [Fact]
    public void InstallWritesTheLedgerAndRegisters()
    {
        SetupInstall(Game, false);
        Assert.Equal("TitanSwords-238\n" + InstallCore.Id(Game), File.ReadAllText(Path.Combine(Game, "installation.id")));
        // Rows are split on the tab and keyed by path, so the hash is p[0]; a repeated path would
        // make ToDictionary throw.
        var ledger = File.ReadAllLines(Path.Combine(Game, "owned-files.tsv")).Select(l => l.Split('\t')).ToDictionary(p => p[1], p => p[0]);
        Assert.Equal(InstallCore.Hash(Path.Combine(Game, "TitanSwords & Sorcery.exe")), ledger["TitanSwords & Sorcery.exe"]);
        // The ledger has two fewer entries than InstallCore.Files reports for the folder.
        Assert.Equal(InstallCore.Files(Game).Count() - 2, ledger.Count);
        using (var key = Registry.CurrentUser.OpenSubKey(InstallCore.RegPath(Game)))
        {
            Assert.Equal(Game, key.GetValue("InstallLocation"));
        }
        Assert.False(Directory.Exists(Game + ".rollback"));
        // A finished install leaves no rollback copy and no staging folder beside the target.
        Assert.Empty(Directory.GetDirectories(Home, "Game.stage-*"));
    }

    [Fact]
    public void MachineInstallRunsUnattended()
    {
        // Setup stays open on CLOSE once done, so it is ended once the desktop shortcut, its last
        // step, is there.
        using (var setup = Process.Start(new ProcessStartInfo(Setup, "--install-machine " + Convert.ToBase64String(Encoding.UTF8.GetBytes(Game)) + " yes") { UseShellExecute = false }))
        {
            // Polls at most 600 times at 100 ms, about 60 seconds. The folder was passed as Base64
            // of its UTF-8 bytes, so it stays one argument whatever characters it contains.
            for (int i = 0; i < 600 && !File.Exists(Desktop); i++)
            {
                Thread.Sleep(100);
            }
            setup.Kill();
        }
        Assert.True(File.Exists(Path.Combine(Game, "installation.id")));
        Assert.NotNull(Registry.CurrentUser.OpenSubKey(InstallCore.RegPath(Game)));
        Assert.True(File.Exists(Desktop));
    }

    [Fact]
    public void InstallRefusesWhatItMustNotTouch()
    {
        Action<string> never = stage => { throw new InvalidOperationException("extracted"); };
        // Each refusal must come before extraction, because the extract callback throws if it is
        // reached. The helper returns only the IOException message, and its second parameter is
        // passed through as the last argument of Install.
        Func<string, long?, string> refusal = (target, free) => Assert.Throws<IOException>(() => InstallCore.Install(target, never, 1000, null, free)).Message;

        Assert.Equal("Choose a dedicated TitanSwords installation folder.", refusal("/tmp", null));

        Directory.CreateDirectory(Path.Combine(Home, "real"));
        // Home/link is a symbolic link to Home/real, so a target beneath it must be refused.
        Process.Start("ln", "-s real " + Quote(Path.Combine(Home, "link"))).WaitForExit();
        Assert.StartsWith("Junctions and symbolic links are not supported", refusal(Path.Combine(Home, "link", "Game"), null));

        Directory.CreateDirectory(Game);
        File.WriteAllText(Path.Combine(Game, "notes.txt"), "mine");
        Assert.Equal("This is not a recognized TitanSwords installation. Choose an empty folder.", refusal(Game, null));

        File.WriteAllText(Path.Combine(Game, "installation.id"), "TitanSwords-238");
        Directory.CreateDirectory(Path.Combine(Game, "app"));
        File.WriteAllText(Path.Combine(Game, "app/current.txt"), "239");
        // installation.id marks the folder as an installation, and current.txt holds 239, which is
        // above the package's 238.
        Assert.StartsWith("A newer client is installed.", refusal(Game, null));

        File.WriteAllText(Path.Combine(Game, "app/current.txt"), "238");
        // With 238 in current.txt the version check passes, and a free value of 1000 falls short;
        // the user's notes.txt must survive all of these refusals.
        Assert.Equal("Not enough free disk space. Required: 128 MB.", refusal(Game, 1000));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(Game, "notes.txt")));
    }

    [Fact]
    public void ReinstallKeepsUserFilesAndDropsOwnedFilesThePackageLacks()
    {
        SetupInstall(Game, false);
        string mine = Path.Combine(Game, "app", "mine.txt"), old = Path.Combine(Game, "app", "old.jar"), edited = Path.Combine(Game, "app", "edited.jar");
        File.WriteAllText(mine, "mine");
        File.WriteAllText(old, "old");
        File.WriteAllText(edited, "edited");
        // old.jar and edited.jar came with an earlier package; edited.jar has changed since.
        File.AppendAllLines(Path.Combine(Game, "owned-files.tsv"), new[] { InstallCore.Hash(old) + "\tapp/old.jar", new string('0', 64) + "\tapp/edited.jar" });

        // The reinstall removes old.jar, whose ledger hash matches, keeps edited.jar, whose hash
        // does not, keeps the unlisted mine.txt, and drops old.jar's row from the ledger.
        SetupInstall(Game, false);

        Assert.True(File.Exists(mine));
        Assert.True(File.Exists(edited));
        Assert.False(File.Exists(old));
        Assert.DoesNotContain("app/old.jar", File.ReadAllText(Path.Combine(Game, "owned-files.tsv")));
    }
}
