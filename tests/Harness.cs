using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

// Env's folders, the registry and the release cache are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FloraSetup.Tests
{
    /// <summary>Writes tar archives, entry by entry, for the tests to serve or extract.</summary>
    internal sealed class Tar
    {
        private readonly MemoryStream body = new MemoryStream();

        public static byte[] Header(string name, long size, char type, string prefix = "")
        {
            var h = new byte[512];
            Put(h, 0, name);
            Put(h, 100, "0000644");
            Put(h, 108, "0000000");
            Put(h, 116, "0000000");
            Put(h, 124, Convert.ToString(size, 8).PadLeft(11, '0'));
            Put(h, 136, "00000000000");
            h[156] = (byte)type;
            Put(h, 257, "ustar");
            Put(h, 263, "00");
            Put(h, 345, prefix);
            int sum = 0;
            for (int i = 0; i < 512; i++) sum += i >= 148 && i < 156 ? 32 : h[i];
            Put(h, 148, Convert.ToString(sum, 8).PadLeft(6, '0'));
            h[155] = 32;
            return h;
        }

        private static void Put(byte[] h, int at, string text)
        {
            byte[] b = Encoding.UTF8.GetBytes(text);
            Array.Copy(b, 0, h, at, b.Length);
        }

        public Tar Add(string name, byte[] data, char type = '0', string prefix = "", long? size = null)
        {
            Raw(Header(name, size ?? data.Length, type, prefix));
            Raw(data);
            Raw(new byte[(512 - data.Length % 512) % 512]);
            return this;
        }

        public Tar Add(string name, string text) { return Add(name, Encoding.UTF8.GetBytes(text)); }

        /// <summary>A PAX record set: each record is "length key=value\n", its length counting itself.</summary>
        public Tar Pax(params string[] records)
        {
            var sb = new StringBuilder();
            foreach (string r in records)
            {
                int len = r.Length + 3;
                while ((len.ToString().Length + r.Length + 2) != len) len = len.ToString().Length + r.Length + 2;
                sb.Append(len).Append(' ').Append(r).Append('\n');
            }
            return Add("PaxHeaders/x", Encoding.UTF8.GetBytes(sb.ToString()), 'x');
        }

        public Tar Raw(byte[] b)
        {
            body.Write(b, 0, b.Length);
            return this;
        }

        public byte[] Bytes(bool end = true)
        {
            if (end) Raw(new byte[1024]);
            return body.ToArray();
        }

        public static byte[] Gzip(byte[] tar)
        {
            var ms = new MemoryStream();
            using (var gz = new GZipStream(ms, CompressionMode.Compress)) gz.Write(tar, 0, tar.Length);
            return ms.ToArray();
        }
    }

    /// <summary>
    /// An HTTP server on 127.0.0.1 for the releases, honouring "Range: bytes=N-" as a download
    /// server does.
    /// </summary>
    internal sealed class Server
    {
        public static readonly Server Instance = new Server();
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly List<string> Requests = new List<string>();
        public readonly string Url;
        private readonly HttpListener listener = new HttpListener();

        private Server()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (true)
            {
                try { Answer(listener.GetContext()); }
                catch (Exception) { }
            }
        }

        private void Answer(HttpListenerContext c)
        {
            string range = c.Request.Headers["Range"];
            lock (Requests) Requests.Add(c.Request.Url.AbsolutePath + (range == null ? "" : " " + range));
            byte[] data;
            if (!Files.TryGetValue(c.Request.Url.AbsolutePath, out data))
            {
                c.Response.StatusCode = 404;
                c.Response.Close();
                return;
            }
            int from = range == null ? 0 : int.Parse(range.Substring(6).TrimEnd('-'));
            if (range != null) c.Response.StatusCode = 206;
            c.Response.ContentLength64 = data.Length - from;
            c.Response.OutputStream.Write(data, from, data.Length - from);
            c.Response.Close();
        }
    }

    /// <summary>Releases served to the setup, and a clean per-user state for each test.</summary>
    internal static class Releases
    {
        /// <summary>A Windows program as far as the setup's PE check goes.</summary>
        public static readonly byte[] Exe = MakeExe();

        static Releases()
        {
            // Tests write the per-user folders and the registry, which Mono keeps under HOME.
            if (!Env.Root.StartsWith(Path.GetTempPath(), StringComparison.Ordinal))
                throw new InvalidOperationException("Run the tests with HOME pointed at a temporary folder, as the README says.");
        }

        private static byte[] MakeExe()
        {
            var b = new byte[0x80];
            b[0] = (byte)'M'; b[1] = (byte)'Z'; b[0x3C] = 0x40;
            b[0x40] = (byte)'P'; b[0x41] = (byte)'E';
            return b;
        }

        /// <summary>A complete release: the required files, appsettings.json and the extra names.</summary>
        public static Tar Package(string version, params string[] extra)
        {
            var tar = new Tar().Add("FloraClient.exe", Exe);
            foreach (string name in ReleaseInfo.RequiredFiles.Skip(1).Concat(extra))
                tar.Add(name, name + " of " + version);
            return tar.Add("appsettings.json", "{ \"release\": \"" + version + "\" }");
        }

        /// <summary>
        /// Serves the archive and names it in release.json beside FloraSetup.exe, pinned to sha256
        /// (its own hash when null); the release cache is dropped so the next use reads it.
        /// </summary>
        public static string Serve(string version, byte[] archive, string sha256 = null)
        {
            string name = "/flora-" + version + ".tar.gz";
            Server.Instance.Files[name] = archive;
            string json = "{ \"version\": \"" + version + "\", \"url\": \"" + Server.Instance.Url.TrimEnd('/') + name +
                          "\", \"sha256\": \"" + (sha256 ?? Sha(archive)) + "\" }";
            File.WriteAllText(Env.ReleaseFile, json);
            typeof(ReleaseInfo).GetField("cached", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            return Server.Instance.Url.TrimEnd('/') + name;
        }

        public static string Sha(byte[] data)
        {
            using (var sha = SHA256.Create()) return FsUtil.Hex(sha.ComputeHash(data));
        }

        /// <summary>Removes every trace of an install: folders, shortcuts and the registry entry.</summary>
        public static void Clean()
        {
            foreach (string dir in new[] { Env.Root, Env.LocalSetup, Env.StartMenuFolder })
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            if (File.Exists(Env.DesktopShortcut)) File.Delete(Env.DesktopShortcut);
            Integration.Unregister();
        }

        public static OpResult Install()
        {
            return Ops().InstallOrUpdate();
        }

        public static SetupOperations Ops()
        {
            return new SetupOperations(new QuietUi(), CancellationToken.None);
        }

        /// <summary>Every file under dir with its hash, to compare a folder before and after.</summary>
        public static string Snapshot(string dir)
        {
            return string.Join("\n", Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(p => p)
                .Select(p => p.Substring(dir.Length) + " " + FsUtil.Sha256Hex(p)));
        }
    }
}
