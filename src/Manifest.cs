using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace FloraSetup
{
    /// <summary>
    /// install.json in the app folder: what was installed, from where, and every file with its
    /// size and SHA-256.
    /// </summary>
    internal sealed class Manifest
    {
        public string Version;
        public string InstallDir;
        public string Executable;
        public string InstalledAt;
        public string SourceUrl;
        public string DesktopShortcut;
        public string StartMenuShortcut;
        public List<FileEntry> Files = new List<FileEntry>();

        public void Save(string path)
        {
            File.WriteAllText(path, new JavaScriptSerializer().Serialize(this), Encoding.UTF8);
        }

        /// <summary>
        /// The manifest at path, or null when it is missing or unreadable.
        /// </summary>
        public static Manifest Load(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }

                Manifest m = new JavaScriptSerializer().Deserialize<Manifest>(File.ReadAllText(path));
                if (m != null && m.Files == null)
                {
                    m.Files = new List<FileEntry>();
                }

                return m;
            }
            catch (Exception ex)
            {
                Log.Error("Could not read " + path, ex);
                return null;
            }
        }
    }
}
