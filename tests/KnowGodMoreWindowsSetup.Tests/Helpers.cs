using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;

namespace KnowGodMoreWindowsSetup.Tests
{
    internal static class Helpers
    {
        public const string Address = "http://localhost:48042/";
        /// <summary>
        /// Five levels above the test output folder.
        /// </summary>
        public static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        public static readonly string PowershellFolder = Path.Combine(Repo, "stubs/windows/System32/WindowsPowerShell/v1.0");

        public static object CallProgram(string method, params object[] arguments)
        {
            // Passing true makes a missing assembly or type throw here rather than return null.
            Type program = Type.GetType("KnowGodMoreWindowsSetup.Program, KnowGodMoreWindowsSetup", true);
            try
            {
                return program.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments);
            }
            catch (TargetInvocationException ex)
            {
                // Rethrowing the inner exception lets tests assert on the installer's own
                // exception type, such as InvalidOperationException, instead of the reflection
                // wrapper.
                throw ex.InnerException;
            }
        }

        public static string NewFolder()
        {
            // The N format gives 32 hex digits with no hyphens, so each call gets its own folder.
            string folder = Path.Combine(Path.GetTempPath(), "kgm-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Copies src/payload into a new temp folder, as the installer extracts it.</summary>
        public static string CopyPayload()
        {
            string root = NewFolder();
            // Copying "payload/." puts the payload's contents, hidden files included, directly in
            // root rather than in a payload subfolder.
            Start("cp", "-r \"" + Path.Combine(Repo, "src/payload") + "/.\" \"" + root + "\"").WaitForExit();
            return root;
        }

        public static Process Start(string file, string arguments, string home = null, string workingDirectory = null)
        {
            // UseShellExecute must be false for the EnvironmentVariables edits below to reach the
            // child.
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false };
            if (home != null)
            {
                info.EnvironmentVariables["HOME"] = home;
                // TMPDIR is pointed at the same folder so the child's temp files also stay inside
                // the test folder.
                info.EnvironmentVariables["TMPDIR"] = home;
            }
            info.WorkingDirectory = workingDirectory ?? Environment.CurrentDirectory;
            return Process.Start(info);
        }

        public static Process StartPwsh(string script, string home = null, string workingDirectory = null)
        {
            return Start(Path.Combine(PowershellFolder, "pwsh"), "-NoProfile -ExecutionPolicy Bypass -File \"" + script + "\"", home, workingDirectory);
        }

        /// <summary>A running process whose name contains powershell: a copy of sleep.</summary>
        public static Process StartFakePowershell(string folder)
        {
            // The process name comes from the file name, so this sleep copy is seen as powershell.
            string copy = Path.Combine(folder, "powershell");
            // Mono's File.Copy keeps the run bit.
            File.Copy("/bin/sleep", copy);
            return Start(copy, "60");
        }

        /// <summary>The status code of a GET, or 0 when nothing answers.</summary>
        public static int Status(string url)
        {
            try
            {
                // Any 2xx answer reports 200; DownloadData throws WebException for error statuses.
                new WebClient().DownloadData(url);
                return 200;
            }
            catch (WebException ex)
            {
                var response = ex.Response as HttpWebResponse;
                // A refused connection carries no response, which gives 0.
                return response == null ? 0 : (int)response.StatusCode;
            }
        }

        public static byte[] WaitForApp()
        {
            // Polls up to 120 times at 500 ms, about 60 seconds, until the port answers with
            // anything.
            for (int i = 0; i < 120 && Status(Address) == 0; i++)
            {
                Thread.Sleep(500);
            }
            // Downloads even if the wait ran out, so a server that never started fails here with a
            // WebException.
            return new WebClient().DownloadData(Address);
        }

        public static void StopLauncher(string installRoot)
        {
            try
            {
                // A missing file or folder raises an IOException and a pid with no running process
                // raises an ArgumentException, both ignored below.
                Process launcher = Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(installRoot, "server.pid")).Trim()));
                launcher.Kill();
                launcher.WaitForExit();
            }
            catch (Exception ex) when (ex is IOException || ex is ArgumentException)
            {
                // No pid file, or the launcher has already ended.
            }
        }
    }
}
