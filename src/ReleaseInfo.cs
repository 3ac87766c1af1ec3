using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace FloraSetup
{
    /// <summary>What the installer downloads, and why a download cannot be swapped.</summary>
    /// <remarks>
    /// The download is pinned by SHA-256, taken from the release API or from a built-in release.
    /// A separate release.json beside the installer can override all of this, but is ignored
    /// if any piece is unusable.
    /// </remarks>
    sealed class ReleaseInfo
    {
        /// <summary>
        /// Read once per process and cached; a failure or timeout here only falls back to the
        /// built-in release.
        /// </summary>
        const string LatestApi = "https://flora.example/api/latest.json";
        const int ApiTimeoutMs = 15000;

        const string DefaultVersion = "0.5.0";
        const string DefaultUrl = "http://cdn.flora.example/flora/version/flora-0.5.0.tar.gz";
        /// <summary>
        /// Pins the built-in download: if the fetched file's SHA-256 differs, it is not the release
        /// this installer expects.
        /// </summary>
        const string DefaultSha256 = "E1305F369376E575EEA40DEA70E865DAAA73700BF410F462954680BB58C8C609";

        static readonly object Gate = new object();
        static ReleaseInfo cached;

        public string Version;
        public string Url;
        public string Sha256;

        /// <summary>File name for the on-disk cache.</summary>
        public string FileName
        {
            get
            {
                string name = null;
                // A malformed or relative Url throws here; the catch falls through to the default
                // name.
                try { name = Path.GetFileName(new System.Uri(Url).AbsolutePath); } catch { }

                if (string.IsNullOrEmpty(name)) name = "flora-release.tar.gz";
                // Anything outside letters, digits, '.', '_' and '-' becomes '_', so the name
                // cannot carry a path separator. Example: "flora 0.5.0.tar.gz" becomes
                // "flora_0.5.0.tar.gz".
                return Regex.Replace(name, @"[^A-Za-z0-9._-]", "_");
            }
        }

        public static ReleaseInfo Current
        {
            // The lock makes concurrent first callers share a single Load, so the API is queried
            // at most once.
            get { lock (Gate) { if (cached == null) cached = Load(); return cached; } }
        }

        static ReleaseInfo Load()
        {
            // Start from the built-in release so every later step only replaces a complete, valid
            // set.
            var r = new ReleaseInfo { Version = DefaultVersion, Url = DefaultUrl, Sha256 = DefaultSha256 };

            // Runs first so that a valid release.json still overrides whatever the API returned.
            FromApi(r);

            // A release.json beside the installer takes priority over API and built-in.
            try
            {
                var path = Env.ReleaseFile;
                if (File.Exists(path))
                {
                    var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                        File.ReadAllText(path));

                    var url = Str(d, "url");
                    var ver = Str(d, "version");
                    var sha = Str(d, "sha256");

                    // All three fields are taken together or not at all, so a mixed URL and
                    // checksum can never be used.
                    if (url != null && ver != null && sha != null &&
                        Regex.IsMatch(sha, "^[0-9A-Fa-f]{64}$"))
                    {
                        r.Url = url; r.Version = ver; r.Sha256 = sha;
                        Log.Info("Using release override from " + path);
                    }
                    else
                    {
                        Log.Info("Ignoring release.json: it needs \"version\", \"url\" and a 64-hex \"sha256\".");
                    }
                }
            }
            catch (System.Exception ex)
            {
                Log.Error("Could not read release.json; using built-in release", ex);
            }

            // Trimmed so later hex comparisons are not thrown off by stray whitespace.
            r.Sha256 = (r.Sha256 ?? "").Trim();
            return r;
        }

        /// <summary>
        /// Picks the offline Windows artifact from latest.json. Any problem leaves the
        /// built-in release in place; the API is a convenience, not a dependency.
        /// </summary>
        static void FromApi(ReleaseInfo r)
        {
            try
            {
                var body = Get(LatestApi);
                var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body);

                var version = Str(d, "version");
                var files = d.ContainsKey("files") ? d["files"] as System.Collections.IEnumerable : null;

                Dictionary<string, object> pick = null;
                if (files != null)
                {
                    foreach (var o in files)
                    {
                        var e = o as Dictionary<string, object>;
                        if (e == null) continue;
                        // The first entry matching both platform and method wins; later matches
                        // are ignored.
                        if (!string.Equals(Str(e, "platform"), "windows", System.StringComparison.OrdinalIgnoreCase)) continue;
                        if (!string.Equals(Str(e, "method"), "offline", System.StringComparison.OrdinalIgnoreCase)) continue;
                        pick = e;
                        break;
                    }
                }

                var url = pick == null ? null : Str(pick, "url");
                var sha = pick == null ? null : Str(pick, "sha256");

                System.Uri u;
                // The checksum must be exactly 64 hex digits and the URL absolute http or https;
                // otherwise the earlier values stay.
                if (version != null && url != null && sha != null &&
                    Regex.IsMatch(sha, "^[0-9A-Fa-f]{64}$") &&
                    System.Uri.TryCreate(url, System.UriKind.Absolute, out u) &&
                    (u.Scheme == System.Uri.UriSchemeHttp || u.Scheme == System.Uri.UriSchemeHttps))
                {
                    r.Url = url; r.Version = version; r.Sha256 = sha;
                    Log.Info("Latest release " + version + " from " + LatestApi);
                }
                else
                {
                    Log.Info("Release API returned no usable windows entry; using built-in release " + r.Version + ".");
                }
            }
            catch (System.Exception ex)
            {
                Log.Error("Could not read the release API; using built-in release", ex);
            }
        }

        static string Get(string url)
        {
            var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
            request.Timeout = ApiTimeoutMs;
            request.ReadWriteTimeout = ApiTimeoutMs;
            request.UserAgent = "FloraSetup/1.0";
            request.Accept = "application/json";
            // Uses the system proxy so machines behind a corporate proxy can still reach the API.
            request.Proxy = System.Net.WebRequest.GetSystemWebProxy();
            using (var r = request.GetResponse())
            using (var sr = new StreamReader(r.GetResponseStream(), System.Text.Encoding.UTF8))
                return sr.ReadToEnd();
        }

        static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            // Missing keys, non-strings and blank strings all yield null, so callers need only one
            // check.
            return d.TryGetValue(key, out v) && v is string s && s.Trim().Length > 0 ? s.Trim() : null;
        }

        /// <summary>What a complete, correct install must contain.</summary>
        public static readonly string[] RequiredFiles =
        {
            "FloraClient.exe",
            "FloraClient.dll",
            "FloraClient.runtimeconfig.json",
            "FloraClient.deps.json",
            "Flora.Core.dll",
            "coreclr.dll",
            "hostfxr.dll",
            "hostpolicy.dll",
        };

        /// <summary>Config files preserved across an update rather than overwritten.</summary>
        public static readonly string[] ConfigFiles =
        {
            "appsettings.json"
        };
    }

    sealed class FileEntry
    {
        public string Path { get; set; }
        public long Size { get; set; }
        public string Sha256 { get; set; }
    }
}
