using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace FloraSetup
{
    /// <summary>
    /// Finding, closing and launching the installed client process.
    /// </summary>
    internal static class ProcessUtil
    {
        /// <summary>
        /// Running processes whose main module lives inside the install directory.
        /// </summary>
        public static List<Process> FindRunning()
        {
            List<Process> matches = new List<Process>();

            // The name match alone is not enough, because a same-named program elsewhere must not
            // be closed; the path check below decides.
            foreach (Process p in Process.GetProcessesByName("FloraClient"))
            {
                bool ours = false;
                try
                {
                    // MainModule throws for processes that cannot be inspected from here
                    // (other bitness, access denied, or already exited).
                    string path = p.MainModule.FileName;
                    if (FsUtil.IsUnder(Env.AppDir, path))
                    {
                        ours = true;
                    }
                }
                catch (Exception)
                {
                    // Not inspectable from here; not counted as ours.
                }

                if (ours)
                {
                    matches.Add(p);
                }
                else
                {
                    // Processes not returned are disposed here so their handles do not leak;
                    // callers own and must dispose the returned ones.
                    p.Dispose();
                }
            }

            return matches;
        }

        /// <summary>
        /// Ensures no Flora Client process keeps files open in the install directory, waiting for
        /// confirmation instead of silently killing the user's work.
        /// </summary>
        public static void EnsureClosed(IUi ui, bool force)
        {
            List<Process> running = FindRunning();
            if (running.Count == 0)
            {
                return;
            }

            Log.Info("Flora Client is running (" + running.Count + " process(es)).");

            // With force set, the user is not asked, which suits unattended runs.
            if (!force && !ui.Confirm("Flora Client is running",
                "Flora Client must be closed to continue.\n\n"
                + "Close it now? Any unsaved launcher state will be lost. A game that is already running is not affected."))
            {
                foreach (Process p in running) p.Dispose();
                throw new SetupException("Flora Client is still running. Close it manually and try again.");
            }

            // Graceful first, then a bounded wait, then the hammer.
            foreach (Process p in running)
            {
                // CloseMainWindow only asks the window to close; a process without a main window
                // ignores it, which the Kill pass below handles.
                try { p.CloseMainWindow(); } catch (Exception) { }
            }

            foreach (Process p in running)
            {
                // Each process waits up to 8 s in turn, so with several processes the total wait
                // can be longer than 8 s.
                try { p.WaitForExit(8000); } catch (Exception) { }
            }

            foreach (Process p in running)
            {
                try
                {
                    if (!p.HasExited)
                    {
                        p.Kill();
                    }

                    // Kill returns before the process has ended; this wait lets its file handles
                    // be released before files are replaced.
                    p.WaitForExit(5000);
                }
                catch (Exception ex)
                {
                    Log.Error("Could not end process " + p.Id, ex);
                }
            }

            foreach (Process p in running)
            {
                p.Dispose();
            }

            // Checked again from scratch, since a process may have survived Kill or a new copy may
            // have started.
            List<Process> still = FindRunning();
            if (still.Count > 0)
            {
                foreach (Process p in still) p.Dispose();
                throw new SetupException("Flora Client could not be closed. Close it manually and try again.");
            }
        }

        /// <summary>
        /// Launches the installed client detached from the setup process.
        /// </summary>
        public static void LaunchApp()
        {
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = Env.ExePath;
            info.WorkingDirectory = Env.AppDir;
            // Shell execute starts the client as its own process, not tied to setup's console or
            // handles.
            info.UseShellExecute = true;
            using (Process.Start(info)) { }
        }
    }
}
