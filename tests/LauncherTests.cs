/*
 * Runs the launcher against a fresh install and checks that it builds a per-user data folder and
 * starts the runtime there, then checks that a second UserLauncher.Prepare keeps user settings and
 * does not copy a version again.
 */
extern alias launcher;
using System.IO;
using Xunit;
using InstallCore = launcher::InstallCore;
using UserLauncher = launcher::UserLauncher;

public class LauncherTests : Sandbox
{
    [Fact]
    public void LauncherPreparesTheDataFolderAndStartsTheRuntime()
    {
        SetupInstall(Game, false);
        string output;
        Assert.Equal(0, Run(Path.Combine(Game, "TitanSwords & Sorcery.exe"), "", out output));
        string data = InstallCore.DataRoot();
        Assert.Equal(Path.Combine(Home, "data", "TitanSwords & Sorcery Data"), data);
        // The runtime's output must name the launcher class and jar, and must show the data folder
        // as its working folder.
        Assert.Contains("javaw: running org.darkswords.update.Launcher from launcher.jar in " + data, output);
        foreach (string file in new[] { "versions/238/client.jar", "launcher.jar", "update-public.der", "client.properties", "titanswords-data.id", "data-owned.txt" })
        {
            Assert.True(File.Exists(Path.Combine(data, file)), file);
        }
        Assert.Equal("238", File.ReadAllText(Path.Combine(data, "current.txt")));
    }

    [Fact]
    public void SecondStartKeepsSettingsAndCopiesNoVersionAgain()
    {
        SetupInstall(Game, false);
        string data = Path.Combine(Home, "Data");
        UserLauncher.Prepare(Game, data);
        File.WriteAllText(Path.Combine(data, "client.properties"), "language=de");
        // Deleting the copied client.jar shows whether the second Prepare copies version 238
        // again; it must not, while launcher.jar stays.
        File.Delete(Path.Combine(data, "versions", "238", "client.jar"));

        UserLauncher.Prepare(Game, data);

        Assert.Equal("language=de", File.ReadAllText(Path.Combine(data, "client.properties")));
        Assert.False(File.Exists(Path.Combine(data, "versions", "238", "client.jar")));
        Assert.True(File.Exists(Path.Combine(data, "launcher.jar")));
    }
}
