/*
 * Installs, updates and uninstalls the application in the folders and registry named by Env,
 * reporting progress and the point of no return through IUi. Installation downloads and extracts
 * into a staging folder and validates the result. After that, every change pushes a reverse action
 * onto an undo list. On any failure except cancellation the list is replayed newest-first, and the
 * error is rethrown as a SetupException that says whether the previous install was restored.
 * Uninstall works differently: it continues past failures, gathers what could not be removed, and
 * reports it in an OpResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace FloraSetup
{
    internal sealed class SetupOperations
    {
        private readonly IUi ui;
        /// <summary>
        /// Passed to the download and extraction steps and checked once more before the point of no
        /// return.
        /// </summary>
        private readonly CancellationToken ct;

        public SetupOperations(IUi ui, CancellationToken ct)
        {
            this.ui = ui;
            this.ct = ct;
        }

        public OpResult InstallOrUpdate()
        {
            var r = ReleaseInfo.Current;
            Log.Info("InstallOrUpdate to " + r.Version);
            Directory.CreateDirectory(Env.Root);
            // Clears staging and backup folders left by an earlier run before anything new is
            // written there.
            FsUtil.DeleteTree(Env.SetupTmp, null, true);

            var before = Detector.Detect();
            // Detected before any change. The result decides update versus fresh install, feeds
            // the final message, and lets RegisterIntegration restore the old registration on
            // rollback.
            bool update = before.Kind == InstallKind.Installed;
            string staging = Path.Combine(Env.SetupTmp, "staging");
            string backup = Path.Combine(Env.SetupTmp, "backup");
            var undo = new List<Action>();
            bool committed = false;
            // Captured before CreateDirectory below, so the rollback deletes the app folder only
            // if this run created it.
            bool appDirExisted = Directory.Exists(Env.AppDir);

            try
            {
                // 1) Download and extract into staging.
                string pkg = Downloader.Fetch(r, ui, 0.00, 0.55, ct);
                ui.Progress("Extracting package", 0.55);
                Directory.CreateDirectory(staging);
                var files = TarGz.Extract(pkg, staging,
                    p => ui.Progress("Extracting package", 0.55 + 0.25 * p), ct);

                ValidatePackage(staging, files);
                // The last cancellation check. The undo list is still empty here, so cancelling
                // needs no rollback.
                ct.ThrowIfCancellationRequested();

                // 2) The only step that must not be cancelled.
                ProcessUtil.EnsureClosed(ui, false);
                ui.PointOfNoReturn();

                ui.Progress(update ? "Updating Flora Client" : "Installing Flora Client", 0.82);
                Directory.CreateDirectory(Env.AppDir);
                // This is the first undo entry, so Rollback runs it last, after every file has
                // been moved back or deleted.
                undo.Add(() => { if (!appDirExisted) FsUtil.DeleteTree(Env.AppDir, null, true); });

                // 3) Swap files: back up anything being replaced, then move.
                SwapFiles(before.Manifest, files, staging, backup, undo);

                // 4) Installer files and manifest last.
                ui.Progress("Writing uninstaller", 0.90);
                InstallUninstaller(backup, undo);
                // Files are stored sorted by path, ignoring case.
                var manifest = new Manifest
                {
                    Version = r.Version,
                    InstallDir = Env.AppDir,
                    Executable = "FloraClient.exe",
                    InstalledAt = DateTime.Now.ToString("o"),
                    SourceUrl = r.Url,
                    DesktopShortcut = Env.DesktopShortcut,
                    StartMenuShortcut = Env.StartMenuShortcut,
                    Files = files.OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase).ToList()
                };
                WriteManifest(manifest, backup, undo);

                // 5) Shortcuts and Windows registration.
                ui.Progress("Creating shortcuts", 0.93);
                // RegisterIntegration undoes its own partial work before rethrowing, so its undo
                // joins the list only after it succeeds.
                undo.Add(RegisterIntegration(manifest, files, before));

                // 6) Verify before declaring success.
                ui.Progress("Verifying installation", 0.98);
                VerifyInstalled(manifest);

                // Set only after verification passes. Before that, the finally block keeps
                // DownloadDir and removes only SetupTmp.
                committed = true;
                Log.Info("Installation of " + r.Version + " verified.");
                ui.Progress("Done", 1);

                return new OpResult
                {
                    Ok = true,
                    Version = r.Version,
                    Message = update
                        ? "Flora Client was updated" +
                          (before.InstalledVersion != null ? " from " + before.InstalledVersion : "") +
                          " to " + r.Version + "."
                        : "Flora Client " + r.Version + " was installed."
                };
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                Log.Error("Install failed; rolling back", ex);
                var leftovers = Rollback(undo);
                // SetupException messages are already meant for the user; any other error gets an
                // "Unexpected error" prefix. Rollback failures are appended, worded for an update
                // or a fresh install.
                string msg = (ex is SetupException ? ex.Message : "Unexpected error: " + ex.Message);
                if (before.Kind == InstallKind.Installed)
                    msg += "\n\nYour previous installation" +
                           (leftovers.Count == 0 ? " was restored and is unchanged."
                                                 : " could not be fully restored:\n - " +
                                                   string.Join("\n - ", leftovers));
                else if (leftovers.Count > 0)
                    msg += "\n\nSome files could not be cleaned up:\n - " +
                           string.Join("\n - ", leftovers);
                throw new SetupException(msg, ex);
            }
            finally
            {
                if (committed)
                    FsUtil.DeleteTree(Env.DownloadDir, null, true);
                FsUtil.DeleteTree(Env.SetupTmp, null, true);
            }
        }

        /// <summary>
        /// Checks are case-insensitive. Every file in ReleaseInfo.RequiredFiles must be present,
        /// and the package may not contain uninstall.exe or install.json at its top level. Its
        /// FloraClient.exe must also be a Windows executable.
        /// </summary>
        private static void ValidatePackage(string staging, List<FileEntry> files)
        {
            var set = new HashSet<string>(files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
            foreach (var req in ReleaseInfo.RequiredFiles)
                if (!set.Contains(req))
                    throw new SetupException("The package is not a valid Flora Client release: required file \"" + req + "\" is missing.");

            // Never let a package overwrite the installer's own files.
            foreach (var f in files)
            {
                if (f.Path.Equals("uninstall.exe", StringComparison.OrdinalIgnoreCase) ||
                    f.Path.Equals("install.json", StringComparison.OrdinalIgnoreCase))
                    throw new SetupException("The package contains a reserved installer file (" + f.Path + ") and was rejected.");
            }
            if (!FsUtil.IsPortableExecutable(Path.Combine(staging, "FloraClient.exe")))
                throw new SetupException("The package's FloraClient.exe is not a valid Windows program.");
            Log.Info("Package validated: " + files.Count + " files.");
        }

        /// <summary>Moves the old version's files aside and moves the new ones in.
        /// Anything new that the old version did not have is simply added.</summary>
        private void SwapFiles(Manifest old, List<FileEntry> files, string staging, string backup, List<Action> undo)
        {
            var newSet = new HashSet<string>(files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);

            // Old files that the new version does not ship at all: set them aside.
            if (old != null)
                foreach (var f in old.Files)
                    if (!newSet.Contains(f.Path) && File.Exists(Path.Combine(Env.AppDir, f.Path)))
                        BackupMove(f.Path, backup, undo);

            foreach (var f in files)
            {
                string dest = FsUtil.Combine(Env.AppDir, f.Path);
                // Config files are replaced only if the user never edited them.
                if (ReleaseInfo.ConfigFiles.Contains(f.Path, StringComparer.OrdinalIgnoreCase)
                    && File.Exists(dest)
                    && ShouldKeepConfig(old, f.Path, dest))
                {
                    Log.Info("Keeping user-modified config " + f.Path);
                    continue;
                }
                if (File.Exists(dest))
                    BackupMove(f.Path, backup, undo);
                else if (Directory.Exists(dest))
                    throw new SetupException("A folder is in the way of \"" + f.Path + "\".");
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                try { File.Move(Path.Combine(staging, f.Path), dest); }
                catch (IOException ex) { throw new SetupException("Could not replace \"" + f.Path + "\" - it may be in use. Close Flora Client and retry.", ex); }
                // Registered after BackupMove's restore entry, so rollback first deletes the new
                // file and then moves the old one back. For settings.json the steps are: back up
                // and push restore, move in and push delete; rollback deletes, then restores.
                undo.Add(() => File.Delete(dest));
            }
        }

        /// <summary>
        /// Returns true to keep the user's file. With no previous manifest, the file is kept only
        /// if it parses as JSON. With a manifest, it is kept when the file was not listed there or
        /// its SHA-256 differs from the recorded one. Any exception, such as a parse error or an
        /// unreadable file, returns false, so the file is replaced.
        /// </summary>
        private static bool ShouldKeepConfig(Manifest old, string rel, string path)
        {
            try
            {
                if (old == null)
                {
                    // First install over existing files: keep it only if it parses.
                    new System.Web.Script.Serialization.JavaScriptSerializer()
                        .DeserializeObject(File.ReadAllText(path));
                    return true;
                }
                var prev = old.Files.FirstOrDefault(e => e.Path.Equals(rel, StringComparison.OrdinalIgnoreCase));
                return prev == null || !string.Equals(FsUtil.Sha256Hex(path), prev.Sha256, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Moves a file from the app folder to the same relative path under backup. The undo entry
        /// recreates the parent folder before moving the file back, because a later step may have
        /// removed it.
        /// </summary>
        private static void BackupMove(string rel, string backup, List<Action> undo)
        {
            string src = FsUtil.Combine(Env.AppDir, rel);
            string bak = FsUtil.Combine(backup, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(bak));
            try { File.Move(src, bak); }
            catch (IOException ex) { throw new SetupException("\"" + rel + "\" is in use and cannot be replaced. Close Flora Client and retry.", ex); }
            undo.Add(() => { Directory.CreateDirectory(Path.GetDirectoryName(src)); File.Move(bak, src); });
        }

        /// <summary>
        /// Copies the running executable to "uninstall.exe.new" first. The existing uninstall.exe
        /// is moved aside only after a complete copy exists.
        /// </summary>
        private static void InstallUninstaller(string backup, List<Action> undo)
        {
            string self = Env.SelfPath;
            string dest = Env.UninstallerPath;
            if (string.Equals(Path.GetFullPath(self), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))
                return; // already running from the install folder
            string tmp = dest + ".new";
            File.Copy(self, tmp, true);
            if (File.Exists(dest))
                BackupMove("uninstall.exe", backup, undo);
            File.Move(tmp, dest);
            // Registered before the existence check, so a failed check still removes the new file
            // during rollback.
            undo.Add(() => File.Delete(dest));
            if (!File.Exists(dest))
                throw new SetupException("uninstall.exe could not be written.");
        }

        private static void WriteManifest(Manifest m, string backup, List<Action> undo)
        {
            // The old manifest is backed up under the name install.json, like any other file.
            if (File.Exists(Env.ManifestPath))
                BackupMove("install.json", backup, undo);
            // Registered before writing, so a partly written manifest is removed before the backup
            // is moved back.
            undo.Add(() => File.Delete(Env.ManifestPath));
            m.Save(Env.ManifestPath);
        }

        /// <summary>
        /// The returned undo removes only shortcuts that did not exist before, and restores the
        /// previous registration (version and total size) instead of deleting it on an update;
        /// any other registration that this run wrote, even over one left by a damaged install,
        /// is removed.
        /// </summary>
        private Action RegisterIntegration(Manifest m, List<FileEntry> files, InstallState before)
        {
            // These are captured before any shortcut or registry entry is written, and the undo
            // closure reads them.
            bool hadDesktop = File.Exists(Env.DesktopShortcut);
            bool hadMenu = File.Exists(Env.StartMenuShortcut);
            bool hadReg = Integration.RegistryEntryExists();
            // Set just before Register. If shortcut creation fails while a previous entry exists,
            // the entry is left alone; if Register itself fails, the entry is removed.
            bool registering = false;
            Action undo = () =>
            {
                if (!hadDesktop) TryDelete(Env.DesktopShortcut);
                if (!hadMenu) TryDelete(Env.StartMenuShortcut);
                // On an update with a readable old manifest, the old version is registered again,
                // with a size that is the sum of the old file sizes.
                if (before.Kind == InstallKind.Installed && before.Manifest != null && hadReg)
                    Integration.Register(before.Manifest.Version, before.Manifest.Files.Sum(f => f.Size));
                else if (!hadReg || registering)
                    Integration.Unregister();
            };
            try
            {
                Integration.CreateShortcut(Env.DesktopShortcut, Env.ExePath, Env.AppDir, Env.ExePath, "Flora Client");
                Integration.CreateShortcut(Env.StartMenuShortcut, Env.ExePath, Env.AppDir, Env.ExePath, "Flora Client");
                registering = true;
                Integration.Register(m.Version, files.Sum(f => f.Size));
            }
            catch
            {
                undo();
                throw;
            }
            return undo;
        }

        /// <summary>
        /// Config files are exempt from the size check because a kept, user-edited copy may differ
        /// from the package. A final Detect confirms that the registry entry and both shortcuts are
        /// present.
        /// </summary>
        private static void VerifyInstalled(Manifest m)
        {
            if (!FsUtil.IsPortableExecutable(Env.ExePath))
                throw new SetupException("Verification failed: FloraClient.exe is missing or invalid after installing.");
            foreach (var f in m.Files)
            {
                string p = Path.Combine(Env.AppDir, f.Path);
                if (!File.Exists(p))
                    throw new SetupException("Verification failed: \"" + f.Path + "\" is missing after installing.");
                if (!ReleaseInfo.ConfigFiles.Contains(f.Path, StringComparer.OrdinalIgnoreCase)
                    && new FileInfo(p).Length != f.Size)
                    throw new SetupException("Verification failed: \"" + f.Path + "\" has the wrong size.");
            }
            if (!File.Exists(Env.UninstallerPath))
                throw new SetupException("Verification failed: uninstall.exe is missing.");
            var state = Detector.Detect();
            if (state.Kind != InstallKind.Installed || !state.RegistryOk || !state.DesktopShortcutOk || !state.StartMenuShortcutOk)
                throw new SetupException("Verification failed: the installation is not fully registered with Windows (" +
                                         string.Join("; ", state.Issues) + ").");
        }

        /// <summary>
        /// Runs entries newest-first and continues past failures. An empty result means everything
        /// was restored.
        /// </summary>
        private static List<string> Rollback(List<Action> undo)
        {
            var left = new List<string>();
            for (int i = undo.Count - 1; i >= 0; i--)
                try { undo[i](); }
                catch (Exception ex)
                {
                    Log.Error("Rollback step failed", ex);
                    left.Add(ex.Message);
                }
            return left;
        }

        private static void TryDelete(string p)
        {
            try { if (File.Exists(p)) File.Delete(p); } catch (Exception ex) { Log.Error("Delete failed: " + p, ex); }
        }

        /// <summary>Removes the application. The account, instances, world and settings
        /// files are removed only when <paramref name="removeUserData"/> is true; otherwise
        /// the root folder is deleted only when it ends up empty.</summary>
        public OpResult Uninstall(bool removeUserData)
        {
            Log.Info("Uninstall (removeUserData=" + removeUserData + ")");
            var result = new OpResult();
            var leftover = new List<string>();

            var current = Detector.Detect();
            // Manifest can be null; in that case only the default shortcut paths from Env are
            // tried.
            var m = current.Manifest;

            ui.Progress("Closing Flora Client", 0.05);
            // Here the point of no return comes before EnsureClosed, while InstallOrUpdate calls
            // EnsureClosed first.
            ui.PointOfNoReturn();
            ProcessUtil.EnsureClosed(ui, false);

            // Shortcuts first, so nothing points at files that are about to disappear.
            ui.Progress("Removing shortcuts", 0.20);
            var shortcutPaths = new List<string>
            {
                Env.DesktopShortcut,
                Env.StartMenuShortcut
            };
            if (m != null)
            {
                // Shortcut paths recorded in the manifest are added only if the file is named
                // "Flora Client.lnk" and is not already in the list.
                foreach (var p in new[] { m.DesktopShortcut, m.StartMenuShortcut })
                    if (!string.IsNullOrEmpty(p) &&
                        Path.GetFileName(p).Equals("Flora Client.lnk", StringComparison.OrdinalIgnoreCase) &&
                        !shortcutPaths.Contains(p, StringComparer.OrdinalIgnoreCase))
                        shortcutPaths.Add(p);
            }
            foreach (var p in shortcutPaths)
            {
                var note = Integration.RemoveShortcutIfOurs(p);
                if (note != null) result.Notes.Add(note);
            }
            FsUtil.TryRemoveEmptyDir(Env.StartMenuFolder);

            // Application files first, then the uninstaller and the manifest.
            ui.Progress("Removing application files", 0.40);
            // Two passes. The first keeps uninstall.exe and install.json; only if everything else
            // is gone does the second remove them too. A partial failure therefore leaves the
            // uninstaller and manifest in place for another attempt.
            var appPreserve = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "uninstall.exe", "install.json"
            };
            var left = FsUtil.DeleteTree(Env.AppDir, appPreserve, false);
            if (left.Count == 0)
            {
                left = FsUtil.DeleteTree(Env.AppDir, null, true);
                if (left.Count > 0 && Directory.Exists(Env.AppDir) && File.Exists(Env.UninstallerPath) &&
                    string.Equals(Path.GetFullPath(Env.SelfPath), Path.GetFullPath(Env.UninstallerPath), StringComparison.OrdinalIgnoreCase))
                    left.Add("(the uninstaller cannot delete itself while running)");
            }
            leftover.AddRange(left);

            ui.Progress("Removing temporary files", 0.65);
            leftover.AddRange(FsUtil.DeleteTree(Env.SetupTmp, null, true));
            leftover.AddRange(FsUtil.DeleteTree(Env.DownloadDir, null, true));

            if (removeUserData)
            {
                ui.Progress("Removing your Flora Client data", 0.75);
                leftover.AddRange(FsUtil.DeleteTree(Env.Root, null, true));
            }
            else
            {
                ui.Progress("Finishing", 0.75);
                if (!FsUtil.TryRemoveEmptyDir(Env.Root) && Directory.Exists(Env.Root))
                    result.Notes.Add("Your accounts, instances, worlds and settings were kept in \"" + Env.Root + "\".");
            }

            ui.Progress("Removing Windows registration", 0.90);
            // The registry entry is removed only once the app folder is gone; otherwise it stays,
            // so the uninstaller can be run again.
            if (!Directory.Exists(Env.AppDir))
            {
                if (!Integration.Unregister())
                    leftover.Add("The \"Installed apps\" registry entry could not be removed.");
            }
            else
            {
                result.Notes.Add("The \"Installed apps\" entry was kept so you can run the uninstaller again once the files below are unlocked.");
            }

            ui.Progress("Done", 1);
            // Only leftover paths decide success; notes about shortcuts or kept data do not. On
            // failure the leftovers are placed first among the notes, each indented by two spaces.
            result.Ok = leftover.Count == 0;
            if (result.Ok)
            {
                result.Message = "Flora Client was removed.";
            }
            else
            {
                result.Message = "Flora Client was only partly removed. These items need attention (they may be open in another program):";
                result.Notes.InsertRange(0, leftover.Select(p => "  " + p));
            }
            Log.Info("Uninstall finished ok=" + result.Ok + (leftover.Count > 0 ? "; remaining: " + string.Join(" | ", leftover) : ""));
            return result;
        }
    }
}
