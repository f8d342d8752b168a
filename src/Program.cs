/*
 * Installs a per-user copy of the app from a zip embedded in this executable, then starts it. Main
 * runs a fixed sequence. It stops an instance recorded in server.pid, empties the install folder,
 * writes the embedded zip to the temp folder and extracts it there. It then adds Desktop and Start
 * Menu shortcuts that run launch.ps1 through PowerShell and registers an uninstall entry for the
 * current user. Stopping comes before deleting so old files are not held open, and clearing comes
 * before extracting so no stale files survive. Any exception is logged to a temp file and shown in
 * a dialog, giving exit code 1 instead of 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace KnowGodMoreWindowsSetup
{
    internal static class Program
    {
        /// <summary>
        /// Used as the install folder name, the shortcut file names and the registry DisplayName,
        /// so changing it moves all three.
        /// </summary>
        private const string AppName = "Know God More";
        private const string Publisher = "Example Publisher";
        private const string Version = "1.0.42-pc";

        /// <summary>
        /// Single-threaded apartment for the Windows Forms message boxes and the WScript.Shell COM
        /// object created in CreateShortcut.
        /// </summary>
        [STAThread]
        private static int Main()
        {
            try
            {
                // Per-user location, typically %LOCALAPPDATA%\Know God More; nothing here writes
                // outside the current user's profile and registry hive.
                string installRoot = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    AppName
                );
                // Only used to find the icon; the payload is expected to hold app\assets\icon.ico,
                // and CreateShortcut tolerates its absence.
                string appDir = Path.Combine(installRoot, "app");
                // Must precede PrepareInstallDirectory, otherwise files held by the running app
                // make the delete retries run out and abort the install.
                StopExistingApp(installRoot);
                PrepareInstallDirectory(installRoot);
                // Fixed name, so File.Create in WriteEmbeddedPayload overwrites any leftover from
                // an earlier run.
                string payloadZip = Path.Combine(Path.GetTempPath(), "know-god-more-windows-payload.zip");
                WriteEmbeddedPayload(payloadZip);
                ExtractZipOverwriting(payloadZip, installRoot);
                // Best effort; a leftover zip does not fail an otherwise finished install.
                TryDelete(payloadZip);

                // Both scripts come from the extracted payload; nothing here writes them.
                string launcher = Path.Combine(installRoot, "launch.ps1");
                string uninstaller = Path.Combine(installRoot, "uninstall.ps1");
                string icon = Path.Combine(appDir, "assets", "icon.ico");
                // Full path to Windows PowerShell so the shortcuts do not depend on PATH.
                string powershell = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                    "System32", "WindowsPowerShell", "v1.0", "powershell.exe"
                );
                // Bypass keeps the machine's execution policy from blocking the script for this
                // one process, and the quotes are required because the install path contains
                // spaces.
                string arguments = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + launcher + "\"";

                string desktop = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    AppName + ".lnk"
                );
                CreateShortcut(desktop, powershell, arguments, installRoot, icon);

                string startMenu = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                    AppName
                );
                // No-op when the folder exists; the shortcuts below cannot be saved into a missing
                // folder.
                Directory.CreateDirectory(startMenu);
                CreateShortcut(Path.Combine(startMenu, AppName + ".lnk"), powershell, arguments, installRoot, icon);
                // Unlike the launch shortcut, this one omits -WindowStyle Hidden, so the uninstall
                // script's console stays visible.
                CreateShortcut(
                    Path.Combine(startMenu, "Uninstall " + AppName + ".lnk"),
                    powershell,
                    "-NoProfile -ExecutionPolicy Bypass -File \"" + uninstaller + "\"",
                    installRoot,
                    icon
                );
                WriteUninstallEntry(installRoot, uninstaller, powershell, icon);

                // Not awaited; the app starts while the success dialog is shown.
                Process.Start(powershell, arguments);
                MessageBox.Show(
                    "Know God More has been installed. Shortcuts were added to Desktop and Start Menu.",
                    AppName,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information
                );
                return 0;
            }
            catch (Exception ex)
            {
                // Logged first because the dialog blocks until dismissed.
                TryWriteSetupError(ex);
                MessageBox.Show(
                    "Know God More could not be installed.\n\n" + ex.Message,
                    AppName,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
                return 1;
            }
        }

        /// <summary>
        /// Copies the embedded zip to destination. The resource is matched by suffix,
        /// case-insensitively, because manifest resource names carry a namespace and folder prefix;
        /// the first match wins.
        /// </summary>
        private static void WriteEmbeddedPayload(string destination)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string resourceName = assembly.GetManifestResourceNames()
                .FirstOrDefault(name => name.EndsWith("KgmPayload.zip", StringComparison.OrdinalIgnoreCase));
            if (resourceName == null)
            {
                throw new InvalidOperationException("The installer payload was not found.");
            }

            using (Stream resource = assembly.GetManifestResourceStream(resourceName))
            using (FileStream output = File.Create(destination))
            {
                // A null stream is turned into an exception so Main's catch reports it.
                if (resource == null)
                {
                    throw new InvalidOperationException("The installer payload could not be opened.");
                }
                resource.CopyTo(output);
            }
        }

        /// <summary>
        /// Reads the PID saved by a previous run. A missing file or non-numeric content means there
        /// is nothing to stop.
        /// </summary>
        private static void StopExistingApp(string installRoot)
        {
            string pidFile = Path.Combine(installRoot, "server.pid");
            if (!File.Exists(pidFile))
            {
                return;
            }

            int pid;
            if (!int.TryParse(File.ReadAllText(pidFile).Trim(), out pid))
            {
                return;
            }

            try
            {
                Process process = Process.GetProcessById(pid);
                string processName = process.ProcessName.ToLowerInvariant();
                // Only a process whose name contains powershell is killed, so a PID now reused by
                // an unrelated program is left running.
                if (processName.Contains("powershell"))
                {
                    process.Kill();
                    // Waits at most 2.5 seconds; if the process is still exiting, later deletes
                    // get their own retries.
                    process.WaitForExit(2500);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Tries a recursive delete five times, sleeping 300 ms after each failure. If all fail, it
        /// renames the folder instead, so "app" becomes "app.old-" plus a 14-digit local timestamp.
        /// Only if the rename also fails does it throw, carrying the last delete error as the inner
        /// exception.
        /// </summary>
        private static void DeleteDirectoryWithRetry(string directory)
        {
            Exception lastError = null;
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    Directory.Delete(directory, true);
                    return;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    Thread.Sleep(300);
                }
            }

            string movedAside = directory + ".old-" + DateTime.Now.ToString("yyyyMMddHHmmss");
            try
            {
                Directory.Move(directory, movedAside);
            }
            catch
            {
                throw new IOException(
                    "The old Know God More app is still open. Close it completely, then run this installer again.",
                    lastError
                );
            }
        }

        /// <summary>
        /// Empties installRoot rather than deleting it, so the root folder itself survives. Files
        /// go first, then subfolders. The first item that cannot be removed throws and aborts the
        /// install before any extraction.
        /// </summary>
        private static void PrepareInstallDirectory(string installRoot)
        {
            Directory.CreateDirectory(installRoot);

            foreach (string file in Directory.GetFiles(installRoot))
            {
                DeleteFileWithRetry(file);
            }

            foreach (string directory in Directory.GetDirectories(installRoot))
            {
                DeleteChildDirectoryWithRetry(directory);
            }
        }

        /// <summary>
        /// Five recursive delete attempts, 300 ms apart, about 1.5 seconds in the worst case, then
        /// an IOException wrapping the last error.
        /// </summary>
        private static void DeleteChildDirectoryWithRetry(string directory)
        {
            Exception lastError = null;
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    Directory.Delete(directory, true);
                    return;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    Thread.Sleep(300);
                }
            }

            throw new IOException(
                "A Know God More file is still open. Close all Know God More windows, then run this installer again.",
                lastError
            );
        }

        /// <summary>
        /// Same retry pattern as DeleteChildDirectoryWithRetry, but for a single file.
        /// </summary>
        private static void DeleteFileWithRetry(string file)
        {
            Exception lastError = null;
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    File.Delete(file);
                    return;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    Thread.Sleep(300);
                }
            }

            throw new IOException(
                "A Know God More file is still open. Close all Know God More windows, then run this installer again.",
                lastError
            );
        }

        /// <summary>
        /// Writes every zip entry beneath destinationRoot, replacing existing files.
        /// </summary>
        private static void ExtractZipOverwriting(string zipPath, string destinationRoot)
        {
            string root = Path.GetFullPath(destinationRoot);
            Directory.CreateDirectory(root);
            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // An entry such as "../x" resolves outside root and is rejected by the prefix
                    // check below.
                    string target = Path.GetFullPath(Path.Combine(root, entry.FullName));
                    if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException("The installer payload contains an unsafe path.");
                    }

                    // Entries whose FullName ends in a slash have an empty Name and stand for
                    // folders.
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        Directory.CreateDirectory(target);
                        continue;
                    }

                    string parent = Path.GetDirectoryName(target);
                    if (!string.IsNullOrEmpty(parent))
                    {
                        Directory.CreateDirectory(parent);
                    }
                    // Deleting first routes a locked file through the retry loop and its
                    // user-facing message, instead of failing once inside ExtractToFile.
                    if (File.Exists(target))
                    {
                        DeleteFileWithRetry(target);
                    }
                    entry.ExtractToFile(target, true);
                }
            }
        }

        /// <summary>
        /// Writes a .lnk file through the late-bound WScript.Shell COM object, replacing any
        /// shortcut already at shortcutPath.
        /// </summary>
        private static void CreateShortcut(
            string shortcutPath,
            string targetPath,
            string arguments,
            string workingDirectory,
            string iconPath
        )
        {
            dynamic shell = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
            dynamic shortcut = shell.CreateShortcut(shortcutPath);
            shortcut.TargetPath = targetPath;
            shortcut.Arguments = arguments;
            shortcut.WorkingDirectory = workingDirectory;
            shortcut.Description = "Open Know God More";
            // Without an icon, Windows shows the target executable's icon.
            if (File.Exists(iconPath))
            {
                shortcut.IconLocation = iconPath;
            }
            shortcut.Save();
        }

        /// <summary>
        /// A key under HKCU Uninstall lists the app among the current user's installed programs;
        /// CreateSubKey opens the key if it already exists, so reinstalling overwrites the values.
        /// </summary>
        private static void WriteUninstallEntry(
            string installRoot,
            string uninstallScript,
            string powershell,
            string iconPath
        )
        {
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Know God More"
            ))
            {
                // A null key skips registration silently rather than failing the install.
                if (key == null)
                {
                    return;
                }

                key.SetValue("DisplayName", AppName);
                key.SetValue("DisplayVersion", Version);
                key.SetValue("Publisher", Publisher);
                key.SetValue("InstallLocation", installRoot);
                key.SetValue("DisplayIcon", iconPath);
                key.SetValue(
                    "UninstallString",
                    powershell + " -NoProfile -ExecutionPolicy Bypass -File \"" + uninstallScript + "\""
                );
            }
        }

        /// <summary>
        /// Deletes a file if present and ignores any error.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Overwrites one fixed temp file with a timestamp in the "u" format and the full exception
        /// text, including stack trace. Its own failures are swallowed so they cannot hide the
        /// original error shown by Main.
        /// </summary>
        private static void TryWriteSetupError(Exception ex)
        {
            try
            {
                string log = Path.Combine(
                    Path.GetTempPath(),
                    "Know-God-More-Setup-Error.txt"
                );
                File.WriteAllText(
                    log,
                    DateTime.Now.ToString("u") + Environment.NewLine + ex.ToString()
                );
            }
            catch
            {
            }
        }
    }
}
