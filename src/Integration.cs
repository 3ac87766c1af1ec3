/*
 * Creates and removes Start-menu shortcuts through the Windows Script Host shell object, and
 * writes or removes the per-user uninstall registry entry. Each shortcut operation creates its own
 * shell instance from ShellType and releases the COM objects in finally blocks. CreateShortcut
 * checks its work by reading the link back with ReadShortcutTarget, and RemoveShortcutIfOurs uses
 * the same reader to decide ownership. Register reads the key back after writing it. Unregister
 * checks RegistryEntryExists both before and after the delete.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace FloraSetup
{
    /// <summary>
    /// Start-menu shortcut and Windows "Installed apps" (HKCU Uninstall\) registration.
    /// </summary>
    internal static class Integration
    {
        public static void CreateShortcut(string lnk, string target, string workDir, string iconPath, string description)
        {
            // Creates the .lnk's parent folder first so Save does not fail on a missing folder.
            // This does nothing when the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(lnk));
            Type t = ShellType();
            if (t == null)
            {
                throw new SetupException("Windows Script Host is unavailable, so shortcuts cannot be created.");
            }

            // Late binding through dynamic resolves every shell and shortcut member at run time,
            // so a missing member only fails when it is called.
            dynamic shell = Activator.CreateInstance(t);
            object sc = null;
            try
            {
                sc = shell.CreateShortcut(lnk);
                dynamic link = sc;
                link.TargetPath = target;
                link.WorkingDirectory = workDir;
                // The ",0" suffix selects the first icon resource in the file. For example,
                // C:\App\Flora.exe becomes C:\App\Flora.exe,0.
                link.IconLocation = iconPath + ",0";
                link.Description = description;
                link.Save();
            }
            finally
            {
                // The shortcut object is released before the shell that produced it. This sits in
                // finally so the references are freed even when a property set or Save throws.
                if (sc != null)
                {
                    if (Marshal.IsComObject(sc)) Marshal.ReleaseComObject(sc);
                }

                if (Marshal.IsComObject(shell)) Marshal.ReleaseComObject(shell);
            }

            // Save can return without error and still leave no usable link, so the link is read
            // back. An unreadable link gives null, which fails the comparison. The comparison
            // ignores case, like Windows paths.
            string after = ReadShortcutTarget(lnk);
            if (!File.Exists(lnk) || !string.Equals(after, target, StringComparison.OrdinalIgnoreCase))
            {
                throw new SetupException("The shortcut \"" + lnk + "\" could not be created.");
            }
        }

        /// <summary>
        /// Target path recorded in a .lnk, or null when it cannot be read.
        /// </summary>
        public static string ReadShortcutTarget(string lnk)
        {
            try
            {
                if (!File.Exists(lnk))
                {
                    return null;
                }

                // If ShellType returns null, CreateInstance throws. The catch below then turns
                // that into a logged null result.
                dynamic shell = Activator.CreateInstance(ShellType());
                object sc = null;
                try
                {
                    sc = shell.CreateShortcut(lnk);
                    // The "as" cast gives null rather than throwing when TargetPath is not a
                    // string.
                    return ((dynamic)sc).TargetPath as string;
                }
                finally
                {
                    if (sc != null)
                    {
                        if (Marshal.IsComObject(sc)) Marshal.ReleaseComObject(sc);
                    }

                    if (Marshal.IsComObject(shell)) Marshal.ReleaseComObject(shell);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Could not read shortcut " + lnk, ex);
                return null;
            }
        }

        /// <summary>
        /// Removes the shortcut only when what it points at is ours. Returns a warning for manual
        /// cleanup, or null on success.
        /// </summary>
        public static string RemoveShortcutIfOurs(string lnk)
        {
            if (!File.Exists(lnk))
            {
                return null;
            }

            string target = ReadShortcutTarget(lnk);

            // Ours when what it points at is under this installation directory, or when that
            // target no longer exists (a stale pointer from a previous install layout).
            // If the target cannot be read at all, fall back to name matching.
            bool ours = target != null && (FsUtil.IsUnder(Env.AppDir, target) || !File.Exists(target));
            // When the target cannot be read, the name match replaces the target-based result
            // entirely.
            if (target == null)
            {
                ours = Path.GetFileName(lnk).Equals("Flora Client.lnk", StringComparison.OrdinalIgnoreCase);
            }

            // Returning a warning instead of throwing lets the caller carry on with the rest of
            // the uninstall.
            if (!ours)
            {
                return "Left \"" + lnk + "\" in place because it does not point at this installation.";
            }

            try
            {
                // File.Delete throws on read-only files, so the attributes are cleared first.
                File.SetAttributes(lnk, FileAttributes.Normal);
                File.Delete(lnk);
            }
            catch (Exception ex)
            {
                Log.Error("Could not delete shortcut " + lnk, ex);
                return "Could not delete shortcut \"" + lnk + "\": " + ex.Message;
            }

            return null;
        }

        public static void Register(string version, long sizeBytes)
        {
            // The quotes keep a path with spaces as one command-line token.
            string quotedUninstaller = Quote(Env.UninstallerPath);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Env.UninstallKeyPath))
            {
                if (key == null)
                {
                    throw new SetupException("Could not create the Windows uninstall entry.");
                }

                key.SetValue("DisplayName", "Flora Client", RegistryValueKind.String);
                key.SetValue("DisplayVersion", version, RegistryValueKind.String);
                key.SetValue("Publisher", "Flora Client", RegistryValueKind.String);
                key.SetValue("InstallLocation", Env.AppDir, RegistryValueKind.String);
                // Local date as eight digits: year, month, then day.
                key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"), RegistryValueKind.String);
                key.SetValue("DisplayIcon", Quote(Env.ExePath) + ",0", RegistryValueKind.String);
                key.SetValue("UninstallString", quotedUninstaller + " /uninstall", RegistryValueKind.String);
                key.SetValue("QuietUninstallString", quotedUninstaller + " /uninstall /quiet", RegistryValueKind.String);
                // The value is stored in KiB, so 5,242,880 bytes becomes 5120. Min caps huge sizes
                // so the int cast cannot overflow into a negative DWORD.
                key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, sizeBytes / 1024), RegistryValueKind.DWord);
                // NoModify and NoRepair set to 1 hide the Modify and Repair actions for this
                // entry.
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }

            // Read back: refuse to leave a half-registered record behind.
            using (RegistryKey check = Registry.CurrentUser.OpenSubKey(Env.UninstallKeyPath))
            {
                // The key can be null if it vanished after writing. In that case back stays null
                // and the check fails.
                string back = check == null ? null : check.GetValue("UninstallString") as string;
                if (back == null || back.IndexOf("/uninstall", StringComparison.OrdinalIgnoreCase) < 0
                    || !string.Equals(check.GetValue("DisplayVersion") as string, version, StringComparison.Ordinal))
                {
                    throw new SetupException("The Windows uninstall entry could not be verified after writing it.");
                }
            }
        }

        /// <summary>
        /// Removes our HKCU uninstall key. Returns false when the entry could not be fully removed.
        /// </summary>
        public static bool Unregister()
        {
            try
            {
                // The parent is opened writable because DeleteSubKeyTree needs write access on the
                // key that holds the subkey.
                using (RegistryKey parent = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall", true))
                {
                    if (parent != null && RegistryEntryExists())
                    {
                        // Passing false for throwOnMissingSubKey makes the delete quietly do
                        // nothing if the key is already gone.
                        parent.DeleteSubKeyTree(Env.RegKeyName, false);
                    }
                }

                // Success is judged by looking the key up again, not by trusting the delete call.
                return !RegistryEntryExists();
            }
            catch (Exception ex)
            {
                Log.Error("Could not remove the uninstall registry entry", ex);
                return false;
            }
        }

        public static bool RegistryEntryExists()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Env.UninstallKeyPath))
            {
                return key != null;
            }
        }

        /// <summary>
        /// Windows Script Host's shell type. Where the runtime has no COM activation (Mono), a
        /// managed WScript.Shell in an assembly named WScript stands in; null when neither exists.
        /// </summary>
        private static Type ShellType()
        {
            try
            {
                // This returns null when the ProgID is not registered. CreateShortcut reports that
                // case with a SetupException.
                return Type.GetTypeFromProgID("WScript.Shell");
            }
            catch (NotImplementedException)
            {
                return Type.GetType("WScript.Shell, WScript");
            }
        }

        public static string Quote(string path)
        {
            // For example, C:\Program Files\Flora\setup.exe becomes "C:\Program
            // Files\Flora\setup.exe".
            return "\"" + path + "\"";
        }
    }
}
