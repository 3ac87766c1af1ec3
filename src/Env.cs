using System;
using System.IO;
using System.Reflection;

namespace FloraSetup
{
    /// <summary>
    /// Every path and name the setup uses. Everything is per user, so no admin rights are needed.
    /// </summary>
    internal static class Env
    {
        private static readonly string LocalAppData =
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        /// <summary>
        /// The local installer folder: logs, downloads and the staging area. Removed after a
        /// successful uninstall.
        /// </summary>
        public static readonly string LocalSetup = Path.Combine(LocalAppData, "FloraSetup");
        public static readonly string LogDir = Path.Combine(LocalSetup, "logs");
        public static readonly string DownloadDir = Path.Combine(LocalSetup, "downloads");
        /// <summary>
        /// Staging and backup; on the same volume as the app folder, since files are moved, not
        /// copied.
        /// </summary>
        public static readonly string SetupTmp = Path.Combine(LocalSetup, "tmp");

        /// <summary>
        /// The client's data (accounts, instances, worlds, settings); the app folder lives inside
        /// it.
        /// </summary>
        public static readonly string Root = Path.Combine(LocalAppData, "FloraClient");
        public static readonly string AppDir = Path.Combine(Root, "app");
        public static readonly string ExePath = Path.Combine(AppDir, "FloraClient.exe");
        public static readonly string UninstallerPath = Path.Combine(AppDir, "uninstall.exe");
        public static readonly string ManifestPath = Path.Combine(AppDir, "install.json");

        public static readonly string DesktopShortcut = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Flora Client.lnk");
        /// <summary>
        /// Built from ApplicationData, because SpecialFolder.Programs is empty under Mono.
        /// </summary>
        public static readonly string StartMenuFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Microsoft", "Windows", "Start Menu", "Programs", "Flora Client");
        public static readonly string StartMenuShortcut = Path.Combine(StartMenuFolder, "Flora Client.lnk");

        /// <summary>
        /// Integration.Unregister deletes this name under the Uninstall key, so the two must agree.
        /// </summary>
        public const string RegKeyName = "FloraClient";
        public const string UninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + RegKeyName;

        /// <summary>
        /// The running FloraSetup.exe, taken from the assembly, because under Mono the process's
        /// main module is mono itself.
        /// </summary>
        public static readonly string SelfPath = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);

        /// <summary>
        /// The release override that ReleaseInfo reads, beside the running FloraSetup.exe.
        /// </summary>
        public static readonly string ReleaseFile = Path.Combine(Path.GetDirectoryName(SelfPath) ?? "", "release.json");

        /// <summary>
        /// Throws unless the path is a full path strictly inside LocalApplicationData, so a
        /// recursive delete can never reach a drive root, the profile or LocalAppData itself.
        /// </summary>
        public static void AssertDeletable(string path)
        {
            if (string.IsNullOrEmpty(path) || !Path.IsPathRooted(path) || !FsUtil.IsUnder(LocalAppData, path))
            {
                throw new SetupException("Refusing to delete \"" + path + "\": it is not inside " + LocalAppData + ".");
            }
        }
    }
}
