/*
 * Runs the setup program's installer and uninstaller. It parses switches, waits for a parent
 * process if one was named, and relaunches a temp copy of itself when it is running from inside
 * the app folder. It then takes a per-session named mutex so only one instance works at a time.
 * With a quiet switch and a mode, it calls SetupOperations directly through a UI that never asks;
 * otherwise MainForm runs the show. Afterwards SpawnCleanup hands folder removal to a detached
 * cmd.exe, and the exit code tells ok, failed, cancelled and busy apart.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace FloraSetup
{
    /// <summary>
    /// Command-line switches. Leading slashes and dashes are stripped and matching ignores case, so
    /// "/S", "-s" and "--silent" all set Quiet. Unknown arguments are ignored, and a later mode
    /// switch overrides an earlier one.
    /// </summary>
    internal sealed class Options
    {
        public RunMode Mode;
        public bool Quiet;
        public bool RemoveData;
        public bool Relaunched;
        public int WaitPid;
        /// <summary>
        /// The unmodified arguments, which RelaunchFromTemp passes on to the temp copy.
        /// </summary>
        public string[] Raw;

        public static Options Parse(string[] args)
        {
            var o = new Options { Raw = args };
            for (int i = 0; i < args.Length; i++)
            {
                var a = args[i].TrimStart('/', '-').ToLowerInvariant();
                switch (a)
                {
                    case "uninstall": o.Mode = RunMode.Uninstall; break;
                    case "install":
                    case "update": o.Mode = RunMode.Install; break;
                    case "silent":
                    case "quiet":
                    case "s": o.Quiet = true; break;
                    case "remove-data": o.RemoveData = true; break;
                    case "relaunched": o.Relaunched = true; break;
                    case "wait-pid":
                        // The next argument is consumed as the process id. If it does not parse,
                        // TryParse leaves WaitPid at 0, so Main does not wait. If wait-pid is the
                        // last argument, nothing is consumed.
                        if (i + 1 < args.Length) int.TryParse(args[++i], out o.WaitPid);
                        break;
                }
            }
            return o;
        }
    }

    /// <summary>
    /// Ignores progress and answers yes to every confirmation, so a quiet run never blocks on a
    /// user.
    /// </summary>
    internal sealed class QuietUi : IUi
    {
        public void Progress(string step, double fraction) { }
        public bool Confirm(string title, string message) { return true; }
        public void PointOfNoReturn() { }
    }

    internal static class Program
    {
        /// <summary>
        /// Process exit codes. The form path always ends with ExitOk, so only quiet runs report
        /// failed (1), cancelled (2), or busy (3) for another running instance.
        /// </summary>
        private const int ExitOk = 0;
        private const int ExitFailed = 1;
        private const int ExitCancelled = 2;
        private const int ExitBusy = 3;

        [STAThread]
        private static int Main(string[] args)
        {
            var opts = Options.Parse(args);
            Log.Init();
            Log.Info("args: " + string.Join(" ", args));
            // Setting TLS 1.3 can be rejected at run time; the catch then falls back to TLS 1.2
            // alone.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
            catch { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }

            try
            {
                // Gives the process that launched this copy up to 20 seconds to exit, so its file
                // and folder are released before work starts.
                if (opts.WaitPid > 0)
                    WaitForExit(opts.WaitPid);

                // Run from the temp folder so this copy can delete the app folder and
                // its own file, uninstall.exe.
                if (!opts.Relaunched && FsUtil.IsUnder(Env.AppDir, Env.SelfPath))
                    return RelaunchFromTemp(opts);

                bool createdNew;
                // The name is scoped to the session and includes Env.RegKeyName. The relaunch
                // above happens before this point, so the temp copy is the one that takes the
                // mutex.
                using (var mutex = new Mutex(true, "Local\\FloraClientSetup-" + Env.RegKeyName, out createdNew))
                {
                    if (!createdNew)
                    {
                        if (!opts.Quiet)
                            MessageBox.Show("Flora Client Setup is already running.", "Flora Client Setup",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return ExitBusy;
                    }

                    int code;
                    bool cleanup = false;
                    // Quiet bypasses the form only when a mode other than the default was given;
                    // "/s" on its own still opens MainForm.
                    if (opts.Quiet && opts.Mode != default(RunMode))
                    {
                        code = RunQuiet(opts, out cleanup);
                    }
                    else
                    {
                        Application.EnableVisualStyles();
                        Application.SetCompatibleTextRenderingDefault(false);
                        var form = new MainForm(opts);
                        Application.Run(form);
                        cleanup = form.CleanupOnExit;
                        code = ExitOk;
                    }
                    // Runs even when cleanup is false, because a relaunched temp copy still has to
                    // be removed.
                    SpawnCleanup(cleanup);
                    return code;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Fatal", ex);
                if (!opts.Quiet)
                    MessageBox.Show("Flora Client Setup hit an unexpected error:\n\n" + ex.Message +
                        "\n\nDetails were written to:\n" + Log.FilePath,
                        "Flora Client Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return ExitFailed;
            }
        }

        private static int RunQuiet(Options opts, out bool cleanup)
        {
            cleanup = false;
            var ops = new SetupOperations(new QuietUi(), CancellationToken.None);
            try
            {
                OpResult res = opts.Mode == RunMode.Uninstall ? ops.Uninstall(opts.RemoveData) : ops.InstallOrUpdate();
                Log.Info(res.Message);
                // The local setup folder is deleted only after a successful uninstall, never after
                // an install.
                cleanup = opts.Mode == RunMode.Uninstall && res.Ok;
                return res.Ok ? ExitOk : ExitFailed;
            }
            catch (OperationCanceledException)
            {
                return ExitCancelled;
            }
            catch (Exception ex)
            {
                Log.Error("Quiet run failed", ex);
                return ExitFailed;
            }
        }

        private static int RelaunchFromTemp(Options opts)
        {
            // The folder name is "FloraSetup-" plus 12 hex digits of a new GUID. SpawnCleanup
            // later relies on that prefix to recognise the folder.
            string dir = Path.Combine(Path.GetTempPath(), "FloraSetup-" + Guid.NewGuid().ToString("N").Substring(0, 12));
            Directory.CreateDirectory(dir);
            string copy = Path.Combine(dir, "FloraSetup.exe");
            File.Copy(Env.SelfPath, copy, true);
            // A release.json beside the original is taken along, since the copy reads it from its
            // own folder.
            if (File.Exists(Env.ReleaseFile)) File.Copy(Env.ReleaseFile, Path.Combine(dir, "release.json"), true);

            // Arguments that contain a space are wrapped in quotes again. "--wait-pid" and the id
            // are added as one item, but the space-joined string makes them two arguments for the
            // child. For example, "/uninstall /s" becomes "/uninstall /s --relaunched --wait-pid
            // 4321".
            var args = opts.Raw.Select(a => a.IndexOf(' ') >= 0 ? "\"" + a + "\"" : a).ToList();
            args.Add("--relaunched");
            args.Add("--wait-pid " + Process.GetCurrentProcess().Id);
            Log.Info("Relaunching from " + copy);
            Process.Start(new ProcessStartInfo
            {
                FileName = copy,
                Arguments = string.Join(" ", args),
                WorkingDirectory = dir,
                UseShellExecute = false
            });
            return ExitOk;
        }

        private static void WaitForExit(int pid)
        {
            try
            {
                // Waits at most 20 seconds. GetProcessById throws ArgumentException when the
                // process has already exited, which counts as done.
                using (var p = Process.GetProcessById(pid))
                    p.WaitForExit(20000);
            }
            catch (ArgumentException) { }
            catch (Exception ex) { Log.Error("wait-pid", ex); }
        }

        /// <summary>Removes this helper copy and, after a successful uninstall, the
        /// local installer folder, using a detached cmd.exe that starts after we exit.
        /// The installer folder is checked with Env.AssertDeletable first.</summary>
        private static void SpawnCleanup(bool uninstallSucceeded)
        {
            try
            {
                var targets = new List<string>();

                string selfDir = Path.GetDirectoryName(Env.SelfPath);
                string tempRoot = Path.GetFullPath(Path.GetTempPath()).TrimEnd('\\');
                // The running folder is removed only when it looks like a relaunch folder: its
                // name starts with "FloraSetup-" and it sits directly under the temp root.
                if (selfDir != null &&
                    Path.GetFileName(selfDir).StartsWith("FloraSetup-", StringComparison.Ordinal) &&
                    string.Equals(Path.GetDirectoryName(Path.GetFullPath(selfDir)), tempRoot, StringComparison.OrdinalIgnoreCase))
                    targets.Add(Path.GetFullPath(selfDir));

                if (uninstallSucceeded)
                {
                    // If this throws, the outer catch only logs it, no helper starts, and even the
                    // temp copy is left in place.
                    Env.AssertDeletable(Env.LocalSetup);
                    targets.Add(Path.GetFullPath(Env.LocalSetup));
                }

                if (targets.Count == 0) return;

                // Pinging localhost four times gives a delay of about three seconds, so this
                // process has exited before rmdir runs on its folder.
                string script = "ping 127.0.0.1 -n 4 >nul";
                // Targets containing a double quote are skipped, because the rmdir argument is
                // wrapped in quotes.
                foreach (var t in targets.Where(t => t.IndexOf('"') < 0))
                    script += " & rmdir /s /q \"" + t + "\"";

                Process.Start(new ProcessStartInfo
                {
                    FileName = Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe",
                    Arguments = "/c " + script,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    // Not inside the folder that is about to go away.
                    WorkingDirectory = Path.GetTempPath()
                });
            }
            catch (Exception ex)
            {
                Log.Error("Could not start cleanup helper", ex);
            }
        }
    }
}
