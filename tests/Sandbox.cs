extern alias setup;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A temporary home for one test: the data folder (LocalApplicationData), the desktop and the working
/// directory, where Mono puts the Start-menu folder, all lie inside it, for this process and the
/// programs it starts.
/// </summary>
public abstract class Sandbox : IDisposable
{
    protected readonly string Home = Path.Combine(Path.GetTempPath(), "titanswords-test-" + Guid.NewGuid().ToString("N"));
    protected static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    readonly string previous = Environment.CurrentDirectory;

    protected Sandbox()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.Combine(Home, "Desktop"));
        Environment.CurrentDirectory = Home;
    }

    public void Dispose()
    {
        setup::InstallCore.RemoveRegistration(Game, false);
        Environment.CurrentDirectory = previous;
        Directory.Delete(Home, true);
    }

    protected string Game { get { return Path.Combine(Home, "Game"); } }
    protected string Menu { get { return Path.Combine(Home, "TitanSwords & Sorcery"); } }
    protected string Desktop { get { return Path.Combine(Home, "Desktop", "TitanSwords & Sorcery.lnk"); } }

    /// <summary>What the Setup window does on INSTALL, through Setup's own extraction.</summary>
    protected static void SetupInstall(string target, bool desktop)
    {
        var extract = typeof(setup::InstallCore).Assembly.GetType("Installer").GetMethod("ExtractChecked", BindingFlags.NonPublic | BindingFlags.Static);
        setup::InstallCore.Install(target, (Action<string>)Delegate.CreateDelegate(typeof(Action<string>), extract), 496194436L, null);
        setup::InstallCore.Register(target, false);
        setup::ShellLinks.Install(target, false, desktop);
    }

    /// <summary>Starts a built program (Mono runs a managed .exe) and returns its exit code and output.</summary>
    protected static int Run(string exe, string arguments, out string output)
    {
        var info = new ProcessStartInfo(exe, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
        using (var process = Process.Start(info))
        {
            var read = process.StandardOutput.ReadToEndAsync();
            if (!process.WaitForExit(60000) || !read.Wait(60000))
            {
                process.Kill();
                throw new TimeoutException(exe + " did not finish.");
            }
            output = read.Result;
            return process.ExitCode;
        }
    }

    protected static string Quote(string path)
    {
        return "\"" + path + "\"";
    }
}
