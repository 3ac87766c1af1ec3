/*
 * Classifies the per-user install as NotInstalled, Installed or Damaged by inspecting the app
 * folder, the "Installed apps" registry entry, the manifest, the executable and the two shortcuts.
 * Detect checks the folder and the registry first. Only when one of them exists does it load the
 * manifest and verify the executable and the listed files. It then records shortcut, registry and
 * uninstaller problems as Issues without changing the kind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FloraSetup
{
    /// <summary>
    /// What is on disk and in the registry now.
    /// </summary>
    internal sealed class InstallState
    {
        public InstallKind Kind;
        public Manifest Manifest;
        public string InstalledVersion;
        public bool RegistryOk;
        public bool DesktopShortcutOk;
        public bool StartMenuShortcutOk;
        /// <summary>
        /// The data root holds something besides the app folder.
        /// </summary>
        public bool HasUserData;
        /// <summary>
        /// A readable line for each problem found.
        /// </summary>
        public List<string> Issues = new List<string>();
    }

    internal static class Detector
    {
        /// <summary>
        /// Installed needs a readable manifest, a valid FloraClient.exe and every manifest file;
        /// missing shortcuts, registration or uninstaller are only issues, which an update
        /// repairs. Anything else left behind is Damaged.
        /// </summary>
        public static InstallState Detect()
        {
            var s = new InstallState();
            bool appDir = Directory.Exists(Env.AppDir);
            s.RegistryOk = Integration.RegistryEntryExists();
            // Full paths compare case-insensitively, so a Root holding only "app" gives false,
            // while "app" plus a "worlds" folder gives true.
            s.HasUserData = Directory.Exists(Env.Root) &&
                Directory.EnumerateFileSystemEntries(Env.Root).Any(p => !string.Equals(
                    Path.GetFullPath(p), Path.GetFullPath(Env.AppDir), StringComparison.OrdinalIgnoreCase));

            // A registry entry left behind without the folder does not count as NotInstalled: it
            // falls through and ends as Damaged with an issue.
            if (!appDir && !s.RegistryOk)
            {
                s.Kind = InstallKind.NotInstalled;
                Log.Info("Detected: not installed");
                return s;
            }

            s.Manifest = Manifest.Load(Env.ManifestPath);
            // This stays null when the manifest is missing or unreadable, so the log line then
            // shows no version.
            s.InstalledVersion = s.Manifest == null ? null : s.Manifest.Version;
            bool usable = false;
            // The chain stops at the first failing check, so at most one of these branches adds an
            // issue. The per-file check runs only when the folder, the manifest and the executable
            // all pass.
            if (!appDir)
            {
                s.Issues.Add("The application folder is missing, but an \"Installed apps\" entry is left.");
            }
            else if (s.Manifest == null)
            {
                s.Issues.Add("The install manifest (install.json) is missing or unreadable.");
            }
            else if (!FsUtil.IsPortableExecutable(Env.ExePath))
            {
                s.Issues.Add("FloraClient.exe is missing or is not a valid program.");
            }
            else
            {
                List<string> missing = s.Manifest.Files.Where(f => !FileThere(f)).Select(f => f.Path ?? "?").ToList();
                if (missing.Count > 0)
                {
                    // The count is the total, but only the first five paths are named: seven
                    // missing files give "7 installed file(s) are missing: " followed by five
                    // names.
                    s.Issues.Add(missing.Count + " installed file(s) are missing: " + string.Join(", ", missing.Take(5)));
                }

                usable = missing.Count == 0;
            }

            // The kind is settled here; the shortcut, registry and uninstaller checks below only
            // add issues.
            s.Kind = usable ? InstallKind.Installed : InstallKind.Damaged;
            s.DesktopShortcutOk = PointsAtClient(Env.DesktopShortcut);
            s.StartMenuShortcutOk = PointsAtClient(Env.StartMenuShortcut);
            if (!s.RegistryOk)
            {
                s.Issues.Add("The \"Installed apps\" entry is missing.");
            }

            // Without the app folder, the folder issue recorded above already covers the
            // uninstaller.
            if (appDir && !File.Exists(Env.UninstallerPath))
            {
                s.Issues.Add("uninstall.exe is missing.");
            }

            if (!s.DesktopShortcutOk)
            {
                s.Issues.Add("The desktop shortcut is missing or points elsewhere.");
            }

            if (!s.StartMenuShortcutOk)
            {
                s.Issues.Add("The Start menu shortcut is missing or points elsewhere.");
            }

            Log.Info("Detected: " + s.Kind + " " + s.InstalledVersion + (s.Issues.Count > 0 ? "; " + string.Join(" | ", s.Issues) : ""));
            return s;
        }

        private static bool FileThere(FileEntry f)
        {
            try
            {
                return File.Exists(FsUtil.Combine(Env.AppDir, f.Path));
            }
            catch (Exception)
            {
                // A path that leaves the app folder, or none at all, is not an installed file.
                return false;
            }
        }

        private static bool PointsAtClient(string lnk)
        {
            // This needs an exact, case-insensitive match with ExePath, so a shortcut to any other
            // path counts as pointing elsewhere.
            return string.Equals(Integration.ReadShortcutTarget(lnk), Env.ExePath, StringComparison.OrdinalIgnoreCase);
        }
    }
}
