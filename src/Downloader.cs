using System;
using System.IO;
using System.Net;
using System.Threading;

namespace FloraSetup
{
    /// <summary>
    /// Fetches the release archive into the download folder and checks it against the pinned
    /// SHA-256. A partial download is kept as a .part file and resumed on the next try.
    /// </summary>
    internal static class Downloader
    {
        private const int TimeoutMs = 30000;
        private const string Step = "Downloading Flora Client";

        /// <summary>
        /// Path of the verified archive; a verified file already there is reused.
        /// </summary>
        public static string Fetch(ReleaseInfo release, IUi ui, double from, double to, CancellationToken ct)
        {
            Directory.CreateDirectory(Env.DownloadDir);
            string path = Path.Combine(Env.DownloadDir, release.FileName);
            string part = path + ".part";

            if (File.Exists(path))
            {
                if (Matches(path, release))
                {
                    Log.Info("Reusing verified download " + path);
                    ui.Progress(Step, to);
                    return path;
                }

                File.Delete(path);
            }

            try
            {
                Download(release.Url, part, ui, from, to, ct);
            }
            catch (WebException ex)
            {
                throw new SetupException("Could not download Flora Client from " + release.Url + ": " + ex.Message, ex);
            }
            catch (IOException ex)
            {
                throw new SetupException("The download of " + release.Url + " failed: " + ex.Message, ex);
            }

            File.Move(part, path);
            if (!Matches(path, release))
            {
                File.Delete(path);
                throw new SetupException("The download does not match the expected release " + release.Version +
                                         " (SHA-256 differs), so it was deleted. Please retry.");
            }

            Log.Info("Downloaded and verified " + path);
            return path;
        }

        private static bool Matches(string path, ReleaseInfo release)
        {
            return string.Equals(FsUtil.Sha256Hex(path), release.Sha256, StringComparison.OrdinalIgnoreCase);
        }

        private static void Download(string url, string part, IUi ui, double from, double to, CancellationToken ct)
        {
            long have = File.Exists(part) ? new FileInfo(part).Length : 0;
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = TimeoutMs;
            request.ReadWriteTimeout = TimeoutMs;
            request.UserAgent = "FloraSetup/1.0";
            // Uses the system proxy, as the release API request does.
            request.Proxy = WebRequest.GetSystemWebProxy();
            if (have > 0)
            {
                request.AddRange(have);
            }

            using (var response = (HttpWebResponse)request.GetResponse())
            {
                // A server that ignores the range answers 200 with the whole file, so it starts over.
                bool resume = have > 0 && response.StatusCode == HttpStatusCode.PartialContent;
                if (!resume)
                {
                    have = 0;
                }

                long total = response.ContentLength < 0 ? -1 : have + response.ContentLength;
                Log.Info((resume ? "Resuming at " + have + " bytes: " : "Downloading ") + url);
                using (Stream input = response.GetResponseStream())
                using (var output = new FileStream(part, resume ? FileMode.Append : FileMode.Create, FileAccess.Write))
                {
                    var buf = new byte[1 << 16];
                    long done = have;
                    int n;
                    // Cancelling keeps the .part file, so a later try resumes it.
                    while (!ct.IsCancellationRequested && (n = input.Read(buf, 0, buf.Length)) > 0)
                    {
                        output.Write(buf, 0, n);
                        done += n;
                        ui.Progress(Step, total > 0 ? from + (to - from) * done / total : -1);
                    }
                }

                ct.ThrowIfCancellationRequested();
            }
        }
    }
}
