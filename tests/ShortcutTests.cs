/*
 * Checks that Setup's ShellLinks makes Start menu shortcuts every time and a desktop shortcut only
 * when asked, and that the uninstaller's ShellLinks removes only shortcuts that point into its own
 * folder.
 */
extern alias setup;
extern alias uninstall;
using System.IO;
using Xunit;

public class ShortcutTests : Sandbox
{
    [Fact]
    public void SetupCreatesShortcutsAndTheUninstallerRemovesItsOwn()
    {
        string exe = Path.Combine(Game, "TitanSwords & Sorcery.exe");
        setup::ShellLinks.Install(Game, false, false);
        Assert.False(File.Exists(Desktop));
        setup::ShellLinks.Install(Game, false, true);
        // The shortcut files are read as text lines, with each target given on a TargetPath= line.
        Assert.Contains("TargetPath=" + exe, File.ReadAllLines(Desktop));
        Assert.Contains("TargetPath=" + exe, File.ReadAllLines(Path.Combine(Menu, "TitanSwords & Sorcery.lnk")));
        Assert.Contains("TargetPath=" + Path.Combine(Game, "Uninstall.exe"), File.ReadAllLines(Path.Combine(Menu, "Uninstall.lnk")));

        // A same-named desktop shortcut of another installation stays.
        string elsewhere = Path.Combine(Home, "Elsewhere", "TitanSwords & Sorcery.exe");
        setup::ShellLinks.Create(Desktop, elsewhere);
        uninstall::ShellLinks.Remove(Game, false);

        Assert.Contains("TargetPath=" + elsewhere, File.ReadAllLines(Desktop));
        // Removal also takes away the whole Start menu folder.
        Assert.False(Directory.Exists(Menu));
    }
}
