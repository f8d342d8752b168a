// Stand-in for Windows' WScript.Shell COM object, used only to run the installer off Windows:
// under Mono, Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell") makes this class
// when its assembly lies beside the installer. A shortcut is saved as Name=Value lines, not as a
// Windows .lnk file.
using System.IO;
using System.Runtime.InteropServices;

namespace WScriptShell
{
    [ProgId("WScript.Shell")]
    public class Shell
    {
        public Shortcut CreateShortcut(string path)
        {
            return new Shortcut(path);
        }
    }

    public class Shortcut
    {
        private readonly string path;

        internal Shortcut(string path)
        {
            this.path = path;
        }

        public string TargetPath { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
        public string Description { get; set; }
        public string IconLocation { get; set; }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, new[]
            {
                "TargetPath=" + TargetPath,
                "Arguments=" + Arguments,
                "WorkingDirectory=" + WorkingDirectory,
                "Description=" + Description,
                "IconLocation=" + IconLocation,
            });
        }
    }
}
