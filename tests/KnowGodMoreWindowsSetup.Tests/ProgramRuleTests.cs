/*
 * Calls private installer rules one at a time through Helpers.CallProgram and checks their effect
 * on temp folders. The rules covered are zip extraction over existing files, emptying the install
 * folder, and stopping a previous launcher by the pid in server.pid.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace KnowGodMoreWindowsSetup.Tests
{
    public class ProgramRuleTests
    {
        private static string MakeZip(string folder, params string[] entries)
        {
            // A GUID name lets one test build several zips in the same folder.
            string zip = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".zip");
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                foreach (string entry in entries)
                {
                    using (var writer = new StreamWriter(archive.CreateEntry(entry).Open()))
                    {
                        // Every entry gets the text "new", including one whose name ends in a
                        // slash.
                        writer.Write("new");
                    }
                }
            }
            return zip;
        }

        [Fact]
        public void ExtractZipOverwritingMakesFoldersReplacesFilesAndRejectsEntriesOutsideTheRoot()
        {
            string folder = Helpers.NewFolder();
            string root = Path.Combine(folder, "root");
            Directory.CreateDirectory(root);
            // The old file lets the test show that extraction replaces it rather than failing.
            File.WriteAllText(Path.Combine(root, "file.txt"), "old");

            Helpers.CallProgram("ExtractZipOverwriting", MakeZip(folder, "folder/", "file.txt"), root);
            Assert.True(Directory.Exists(Path.Combine(root, "folder")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(root, "file.txt")));

            // "../outside.txt" would land in folder, the parent of root, so the rule must refuse
            // it and write nothing there.
            Assert.Throws<InvalidOperationException>(
                () => Helpers.CallProgram("ExtractZipOverwriting", MakeZip(folder, "../outside.txt"), root));
            Assert.False(File.Exists(Path.Combine(folder, "outside.txt")));
        }

        [Fact]
        public void PrepareInstallDirectoryEmptiesTheFolderAndKeepsIt()
        {
            string root = Helpers.NewFolder();
            // Both a loose file and a nested folder must go, while root itself stays.
            File.WriteAllText(Path.Combine(root, "server.pid"), "1");
            Directory.CreateDirectory(Path.Combine(root, "app", "assets"));
            File.WriteAllText(Path.Combine(root, "app", "index.html"), "old");

            Helpers.CallProgram("PrepareInstallDirectory", root);

            Assert.True(Directory.Exists(root));
            Assert.Empty(Directory.GetFileSystemEntries(root));
        }

        [Fact]
        public void StopExistingAppStopsOnlyAPowershellProcessAndIgnoresTextThatIsNotANumber()
        {
            string root = Helpers.NewFolder();
            string pidFile = Path.Combine(root, "server.pid");
            var powershell = Helpers.StartFakePowershell(root);
            var other = Helpers.Start("sleep", "60");
            try
            {
                // Text that is not a number must be passed over without an exception.
                File.WriteAllText(pidFile, "not a pid");
                Helpers.CallProgram("StopExistingApp", root);

                // A real pid with a trailing newline, but the process is named sleep, so it must
                // survive.
                File.WriteAllText(pidFile, other.Id + Environment.NewLine);
                Helpers.CallProgram("StopExistingApp", root);
                Assert.False(other.HasExited);

                // Only the process named powershell is expected to be stopped.
                File.WriteAllText(pidFile, powershell.Id.ToString());
                Helpers.CallProgram("StopExistingApp", root);
                Assert.True(powershell.HasExited);
            }
            finally
            {
                // Kills whatever is still running so no 60-second sleep outlives the test.
                foreach (var process in new[] { other, powershell }.Where(process => !process.HasExited))
                {
                    process.Kill();
                }
            }
        }
    }
}
