using System.IO;
using System.Linq;
using Xunit;

namespace KnowGodMoreWindowsSetup.Tests
{
    /// <summary>Runs the payload scripts and the built installer as a user does. The launchers share one port.</summary>
    [Collection("Port")]
    public class RunTests
    {
        private const string AppName = "Know God More";

        [Fact]
        public void LaunchWritesItsPidAndServesTheAppUntilStopped()
        {
            string root = Helpers.CopyPayload();
            var shell = Helpers.StartPwsh(Path.Combine(root, "launch.ps1"));
            try
            {
                // The root page must be byte-for-byte the installed index.html.
                Assert.Equal(File.ReadAllBytes(Path.Combine(root, "app", "index.html")), Helpers.WaitForApp());
                Assert.Equal(404, Helpers.Status(Helpers.Address + "missing.html"));
            }
            finally
            {
                // Stopping the launcher by its pid should also end the pwsh process that ran
                // launch.ps1.
                Helpers.StopLauncher(root);
            }
            Assert.True(shell.WaitForExit(10000));
            // 0 means nothing answers on the port any more.
            Assert.Equal(0, Helpers.Status(Helpers.Address));
        }

        [Fact]
        public void UninstallStopsTheLauncherAndRemovesShortcutsAndTheInstallFolder()
        {
            string root = Helpers.CopyPayload();
            string home = Helpers.NewFolder();
            // HOME is redirected, so the uninstall script sees Desktop and the start menu folder
            // under this temp folder.
            string desktopShortcut = Path.Combine(home, "Desktop", AppName + ".lnk");
            string startMenu = Path.Combine(home, AppName);
            Directory.CreateDirectory(Path.GetDirectoryName(desktopShortcut));
            File.WriteAllText(desktopShortcut, "");
            Directory.CreateDirectory(startMenu);
            var launcher = Helpers.StartFakePowershell(home);
            // The uninstall script must stop whatever process this pid names, here a
            // powershell-named sleep.
            File.WriteAllText(Path.Combine(root, "server.pid"), launcher.Id.ToString());

            var uninstall = Helpers.StartPwsh(Path.Combine(root, "uninstall.ps1"), home, home);

            Assert.True(uninstall.WaitForExit(60000));
            Assert.True(launcher.HasExited);
            Assert.False(Directory.Exists(root));
            Assert.False(File.Exists(desktopShortcut));
            Assert.False(Directory.Exists(startMenu));
        }

        /// <summary>
        /// Runs the installer with mono under the test run's Xvfb, with a temp folder as HOME, TMPDIR
        /// and working folder, where System32 links to the powershell.exe stand-in.
        /// </summary>
        private static int RunSetup(string home)
        {
            // The link lets the installer's relative System32 path, as in the expected TargetPath
            // below, resolve from the working folder.
            Helpers.Start("ln", "-s \"" + Path.Combine(Helpers.Repo, "stubs/windows/System32") + "\" System32", workingDirectory: home).WaitForExit();
            string exe = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "KnowGodMoreWindowsSetup.exe");
            var setup = Helpers.Start("mono", "\"" + exe + "\"", home, home);
            // OK is pressed until the installer ends, in case a press comes before the box takes keys.
            for (int i = 0; i < 60 && !setup.WaitForExit(1000); i++)
            {
                // xdotool is given at most 10 seconds to find and focus the window titled Know God
                // More; if it takes longer, the loop simply moves on and presses again.
                Helpers.Start("xdotool", "search --name \"" + AppName + "\" windowfocus --sync key Return").WaitForExit(10000);
            }
            // After 60 one-second waits an installer that is still running fails the test.
            Assert.True(setup.HasExited);
            return setup.ExitCode;
        }

        [Fact]
        public void InstallMakesShortcutsAndTheUninstallEntryThenStartsTheApp()
        {
            string home = Helpers.NewFolder();
            // Mono maps the local application data folder to .local/share under HOME.
            string root = Path.Combine(home, ".local", "share", AppName);
            try
            {
                Assert.Equal(0, RunSetup(home));

                Assert.True(File.Exists(Path.Combine(root, "launch.ps1")));
                Assert.True(File.Exists(Path.Combine(root, "uninstall.ps1")));
                string powershell = "System32/WindowsPowerShell/v1.0/powershell.exe";
                string launch = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + root + "/launch.ps1\"";
                string uninstall = "-NoProfile -ExecutionPolicy Bypass -File \"" + root + "/uninstall.ps1\"";
                string[] launchShortcut = { "TargetPath=" + powershell, "Arguments=" + launch, "WorkingDirectory=" + root };
                // Only the first three Name=Value lines are compared; Description and IconLocation
                // follow them.
                Assert.Equal(launchShortcut, File.ReadLines(Path.Combine(home, "Desktop", AppName + ".lnk")).Take(3));
                Assert.Equal(launchShortcut, File.ReadLines(Path.Combine(home, AppName, AppName + ".lnk")).Take(3));
                Assert.Equal(
                    new[] { "TargetPath=" + powershell, "Arguments=" + uninstall, "WorkingDirectory=" + root },
                    File.ReadLines(Path.Combine(home, AppName, "Uninstall " + AppName + ".lnk")).Take(3));

                // Mono keeps the registry as files under .mono/registry, with key names
                // lower-cased.
                string entry = File.ReadAllText(Path.Combine(
                    home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/know god more/values.xml"));
                Assert.Contains("1.0.42-pc", entry);
                Assert.Contains(root, entry);

                Assert.Equal(File.ReadAllBytes(Path.Combine(root, "app", "index.html")), Helpers.WaitForApp());
            }
            finally
            {
                Helpers.StopLauncher(root);
            }
        }

        [Fact]
        public void FailedInstallWritesTheErrorLogAndExitsWithOne()
        {
            string home = Helpers.NewFolder();
            Directory.CreateDirectory(Path.Combine(home, ".local", "share"));
            // A file where the install folder should be makes the install fail with an
            // IOException.
            File.WriteAllText(Path.Combine(home, ".local", "share", AppName), "a file, not a folder");

            Assert.Equal(1, RunSetup(home));

            // The error log lands in the temp folder, which serves as HOME, TMPDIR and working
            // folder alike.
            Assert.Contains("IOException", File.ReadAllText(Path.Combine(home, "Know-God-More-Setup-Error.txt")));
        }
    }
}
