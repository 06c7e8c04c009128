/*
 * Checks the uninstaller's InstallCore and ShellLinks after a real install. Files that the ledger
 * names and that still match are removed, and the rest stay. A missing or malformed ledger stops
 * removal before anything is deleted. The data folder goes only when it is marked, and the
 * registry key goes only when it points at the folder.
 */
extern alias launcher;
extern alias uninstall;
using System.IO;
using Microsoft.Win32;
using Xunit;
using InstallCore = uninstall::InstallCore;
using ShellLinks = uninstall::ShellLinks;

public class UninstallTests : Sandbox
{
    [Fact]
    public void UninstallRemovesWhatSetupOwnedAndKeepsTheRest()
    {
        SetupInstall(Game, true);
        launcher::UserLauncher.Prepare(Game, InstallCore.DataRoot());
        // READ-ME.txt is edited after install so its hash no longer matches the ledger, and
        // mine.txt is not listed; both must survive.
        File.AppendAllText(Path.Combine(Game, "READ-ME.txt"), "edited");
        File.WriteAllText(Path.Combine(Game, "app", "mine.txt"), "mine");

        // The Uninstall button's steps, with the box unticked.
        InstallCore.Uninstall(Game);
        ShellLinks.Remove(Game, false);
        InstallCore.RemoveRegistration(Game, false);

        Assert.False(File.Exists(Path.Combine(Game, "TitanSwords & Sorcery.exe")));
        Assert.False(Directory.Exists(Path.Combine(Game, "runtime")));
        Assert.False(Directory.Exists(Path.Combine(Game, "app", "versions")));
        Assert.True(File.Exists(Path.Combine(Game, "READ-ME.txt")));
        Assert.True(File.Exists(Path.Combine(Game, "app", "mine.txt")));
        Assert.True(File.Exists(Path.Combine(Game, "app", "client.properties")));
        Assert.False(File.Exists(Desktop));
        Assert.False(Directory.Exists(Menu));
        Assert.Null(Registry.CurrentUser.OpenSubKey(InstallCore.RegPath(Game)));
        // With the box unticked, the data folder made by Prepare is left alone.
        Assert.True(File.Exists(Path.Combine(InstallCore.DataRoot(), "client.properties")));

        // Ticked, it also removes the data folder.
        InstallCore.RemoveData(InstallCore.DataRoot());
        Assert.False(Directory.Exists(InstallCore.DataRoot()));
    }

    [Fact]
    public void UninstallRemovesNothingWithoutAValidLedger()
    {
        string copied = Path.Combine(Home, "Copied");
        Directory.CreateDirectory(copied);
        File.WriteAllText(Path.Combine(copied, "Uninstall.exe"), "copied here");
        // A folder holding only Uninstall.exe has no ledger, so Uninstall throws instead of
        // deleting anything.
        Assert.Equal("Installation ownership record missing; nothing removed.", Assert.Throws<IOException>(() => InstallCore.Uninstall(copied)).Message);

        SetupInstall(Game, false);
        File.AppendAllText(Path.Combine(Game, "owned-files.tsv"), "not a row\n");
        // One malformed row rejects the whole ledger; the checks that follow show it is read
        // before any file is deleted.
        Assert.Equal("Invalid ownership record", Assert.Throws<IOException>(() => InstallCore.Uninstall(Game)).Message);
        Assert.True(File.Exists(Path.Combine(Game, "TitanSwords & Sorcery.exe")));
        Assert.True(File.Exists(Path.Combine(Game, "installation.id")));
    }

    [Fact]
    public void RemoveDataActsOnlyOnTheMarkedDataFolder()
    {
        string other = Path.Combine(Home, "Other Data"), data = InstallCore.DataRoot();
        foreach (string folder in new[] { other, data })
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "client.properties"), "language=en");
        }
        File.WriteAllText(Path.Combine(other, "titanswords-data.id"), "TitanSwords-user-data-v1");

        // Neither call removes anything: other has the marker but is not the data root, and the
        // data root lacks the marker.
        InstallCore.RemoveData(other);
        InstallCore.RemoveData(data);
        Assert.True(File.Exists(Path.Combine(other, "client.properties")));
        Assert.True(File.Exists(Path.Combine(data, "client.properties")));

        File.WriteAllText(Path.Combine(data, "titanswords-data.id"), "TitanSwords-user-data-v1");
        File.WriteAllText(Path.Combine(data, "saved.txt"), "the user's");
        // Once the data root is marked, RemoveData removes client.properties yet keeps saved.txt.
        InstallCore.RemoveData(data);
        Assert.False(File.Exists(Path.Combine(data, "client.properties")));
        Assert.True(File.Exists(Path.Combine(data, "saved.txt")));
    }

    [Fact]
    public void RemoveRegistrationLeavesAKeyOfAnotherFolder()
    {
        InstallCore.Register(Game, false);
        using (var key = Registry.CurrentUser.OpenSubKey(InstallCore.RegPath(Game), true))
        {
            key.SetValue("InstallLocation", Path.Combine(Home, "Elsewhere"));
        }
        // The key now names another folder, so RemoveRegistration must leave it; registering again
        // restores Game as InstallLocation, and the next removal deletes the key.
        InstallCore.RemoveRegistration(Game, false);
        Assert.NotNull(Registry.CurrentUser.OpenSubKey(InstallCore.RegPath(Game)));

        InstallCore.Register(Game, false);
        InstallCore.RemoveRegistration(Game, false);
        Assert.Null(Registry.CurrentUser.OpenSubKey(InstallCore.RegPath(Game)));
    }
}
