/*
 * Tests for the rules the setup jobs depend on. xUnit builds a new instance for every test, so the
 * constructor's clean-up runs before each one. Archive tests build tar bytes in memory with the
 * Tar builder, gzip them to a file next to the extraction folder, and run TarGz.Extract, checking
 * both the returned entries and the files on disk. Download, detection and uninstall tests serve a
 * packaged release from the local test server and install it through the Releases helpers. They
 * then alter files or shortcuts and check what Downloader, Detector and the uninstall operation
 * report.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace FloraSetup.Tests
{
    /// <summary>The rules the jobs rest on: archive reading, downloading, detection, shortcuts.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Extraction target; the archive is written beside it as dest + ".tar.gz", and the
        /// unsafe-name tests look in its parent folder for escaped files.
        /// </summary>
        private readonly string dest = Path.Combine(Env.LocalSetup, "extract", "files");

        public RuleTests()
        {
            Releases.Clean();
        }

        /// <summary>
        /// Writes the gzipped tar to disk first because TarGz.Extract reads from a path; progress
        /// reports are dropped and the extraction cannot be cancelled.
        /// </summary>
        private System.Collections.Generic.List<FileEntry> Extract(byte[] tar)
        {
            string archive = dest + ".tar.gz";
            Directory.CreateDirectory(Path.GetDirectoryName(archive));
            File.WriteAllBytes(archive, Tar.Gzip(tar));
            return TarGz.Extract(archive, dest, p => { }, CancellationToken.None);
        }

        [Fact]
        public void TarReadsPaxGnuAndUstarNames()
        {
            // 5 + 120 + 4 = 129 characters, over the 100-byte ustar name field, so this name can
            // only arrive through the GNU 'L' long-name entry.
            string longName = "deep/" + new string('n', 120) + ".txt";
            // The PAX record gives both the path and size=5, overriding the header name "ignored"
            // and its size of 999; the 'L' entry renames the following "short" entry; "b.txt" is
            // joined to its ustar prefix; the "./" directory entry (type '5') should not be
            // listed.
            byte[] tar = new Tar()
                .Pax("path=pax/named.txt", "size=5").Add("ignored", Encoding.UTF8.GetBytes("hello"), size: 999)
                .Add("././@LongLink", Encoding.UTF8.GetBytes(longName + "\0"), 'L').Add("short", "long")
                .Add("b.txt", Encoding.UTF8.GetBytes("prefixed"), prefix: "ustar/dir")
                .Add("./", new byte[0], '5')
                .Bytes();

            var files = Extract(tar);

            // Only regular files come back, in archive order.
            Assert.Equal(new[] { "pax/named.txt", longName, "ustar/dir/b.txt" }, files.Select(f => f.Path));
            Assert.Equal("hello", File.ReadAllText(Path.Combine(dest, "pax", "named.txt")));
            // 5 comes from the PAX size record, not the header's 999.
            Assert.Equal(5, files[0].Size);
            Assert.Equal(Releases.Sha(Encoding.UTF8.GetBytes("hello")), files[0].Sha256);
            Assert.Equal("long", File.ReadAllText(Path.Combine(dest, longName)));
        }

        [Theory]
        [InlineData("link", "link or special file")]
        [InlineData("device", "link or special file")]
        [InlineData("parent", "unsafe file name")]
        [InlineData("absolute", "unsafe file name")]
        [InlineData("duplicate", "same file twice")]
        [InlineData("checksum", "bad header checksum")]
        [InlineData("truncated", "incomplete or truncated")]
        public void TarRejectsUnsafeOrBrokenArchives(string fault, string message)
        {
            var tar = new Tar().Add("ok.txt", "fine");
            byte[] bytes;
            switch (fault)
            {
                // Type '2' is a symbolic link and '3' a character device in the tar format.
                case "link": bytes = tar.Add("evil", new byte[0], '2').Bytes(); break;
                case "device": bytes = tar.Add("dev", new byte[0], '3').Bytes(); break;
                case "parent": bytes = tar.Add("../escape.txt", "x").Bytes(); break;
                case "absolute": bytes = tar.Add("/etc/escape.txt", "x").Bytes(); break;
                // Differs from "ok.txt" only in case, so names must be compared case-insensitively
                // to count as duplicates.
                case "duplicate": bytes = tar.Add("OK.TXT", "again").Bytes(); break;
                case "checksum":
                    bytes = tar.Bytes();
                    // Flipping one bit of the first name byte changes the header's byte sum
                    // without changing its stored checksum.
                    bytes[0] ^= 1;
                    break;
                default:
                    // Keeps 1536 bytes, three 512-byte blocks, which ends the archive before the
                    // 2000 bytes of big.bin content.
                    bytes = tar.Add("big.bin", new byte[2000]).Bytes(false).Take(1536).ToArray();
                    break;
            }

            var ex = Assert.Throws<SetupException>(() => Extract(bytes));

            Assert.Contains(message, ex.Message);
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(dest), "escape.txt")));
        }

        [Fact]
        public void DownloadReusesVerifiedFileResumesPartAndDeletesMismatch()
        {
            byte[] archive = Tar.Gzip(Releases.Package("3.0.0").Bytes());
            string url = Releases.Serve("3.0.0", archive);
            var release = new ReleaseInfo { Version = "3.0.0", Url = url, Sha256 = Releases.Sha(archive) };
            string path = Path.Combine(Env.DownloadDir, release.FileName);
            Directory.CreateDirectory(Env.DownloadDir);
            // A 100-byte .part file acts as an interrupted download, so the fetch should resume
            // with a range starting at byte 100.
            File.WriteAllBytes(path + ".part", archive.Take(100).ToArray());
            Server.Instance.Requests.Clear();

            Assert.Equal(path, Downloader.Fetch(release, new QuietUi(), 0, 1, CancellationToken.None));
            Assert.Equal(new[] { "/flora-3.0.0.tar.gz bytes=100-" }, Server.Instance.Requests);
            Assert.Equal(archive, File.ReadAllBytes(path));

            // The verified file already on disk is reused, so the request count stays at one.
            Assert.Equal(path, Downloader.Fetch(release, new QuietUi(), 0, 1, CancellationToken.None));
            Assert.Single(Server.Instance.Requests);

            // The hash of a single byte no longer matches the file, so the fetch fails and both
            // the file and its .part are deleted.
            release.Sha256 = Releases.Sha(new byte[] { 1 });
            var ex = Assert.Throws<SetupException>(() => Downloader.Fetch(release, new QuietUi(), 0, 1, CancellationToken.None));
            Assert.Contains("does not match the expected release", ex.Message);
            Assert.False(File.Exists(path));
            Assert.False(File.Exists(path + ".part"));
        }

        [Fact]
        public void DetectorFindsMissingFilesAndUserData()
        {
            Releases.Serve("1.0.0", Tar.Gzip(Releases.Package("1.0.0").Bytes()));
            Releases.Install();
            Assert.False(Detector.Detect().HasUserData);

            // An "accounts" folder under the root counts as user data, and removing hostfxr.dll
            // makes the install Damaged with an issue naming that file.
            Directory.CreateDirectory(Path.Combine(Env.Root, "accounts"));
            File.Delete(Path.Combine(Env.AppDir, "hostfxr.dll"));
            InstallState state = Detector.Detect();

            Assert.True(state.HasUserData);
            Assert.Equal(InstallKind.Damaged, state.Kind);
            Assert.Contains(state.Issues, i => i.Contains("hostfxr.dll"));
        }

        [Fact]
        public void UninstallLeavesAShortcutThatPointsElsewhere()
        {
            Releases.Serve("1.0.0", Tar.Gzip(Releases.Package("1.0.0").Bytes()));
            Releases.Install();
            string other = Path.Combine(Env.Root, "other.exe");
            File.WriteAllBytes(other, Releases.Exe);
            // This desktop shortcut targets another program, so uninstall keeps it with a note,
            // while the Start Menu shortcut is removed.
            Integration.CreateShortcut(Env.DesktopShortcut, other, Env.Root, other, "Another program");

            OpResult result = Releases.Ops().Uninstall(false);

            Assert.True(File.Exists(Env.DesktopShortcut));
            Assert.Contains(result.Notes, n => n.Contains("does not point at this installation"));
            Assert.False(File.Exists(Env.StartMenuShortcut));
        }
    }
}
