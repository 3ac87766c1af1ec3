// Stand-in for Windows Script Host's WScript.Shell COM object, shortcut members only, for running
// FloraSetup under Mono, which has no COM. A shortcut is kept in a plain "Name=value" text form of
// its own, not in the binary .lnk format.
using System.IO;

namespace WScript
{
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

        /// <summary>Loads the values when the shortcut file already exists.</summary>
        public Shortcut(string path)
        {
            this.path = path;
            if (!File.Exists(path))
            {
                return;
            }

            foreach (string line in File.ReadAllLines(path))
            {
                int eq = line.IndexOf('=');
                string value = eq < 0 ? "" : line.Substring(eq + 1);
                switch (eq < 0 ? "" : line.Substring(0, eq))
                {
                    case "TargetPath": TargetPath = value; break;
                    case "WorkingDirectory": WorkingDirectory = value; break;
                    case "IconLocation": IconLocation = value; break;
                    case "Description": Description = value; break;
                }
            }
        }

        public string TargetPath { get; set; } = "";
        public string WorkingDirectory { get; set; } = "";
        public string IconLocation { get; set; } = "";
        public string Description { get; set; } = "";

        public void Save()
        {
            File.WriteAllLines(path, new[]
            {
                "TargetPath=" + TargetPath,
                "WorkingDirectory=" + WorkingDirectory,
                "IconLocation=" + IconLocation,
                "Description=" + Description
            });
        }
    }
}
