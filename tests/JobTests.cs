/*
 * Drives each job end to end through Releases, which serves a release over the loopback server and
 * then calls SetupOperations as Program does. Each test reads the results from the per-user
 * folders, the shortcuts and the Uninstall registry key. The tests share that state, so every test
 * starts from Clean. A failure test also takes a Snapshot of the client folder before the update
 * and compares it afterwards.
 */
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace FloraSetup.Tests
{
    /// <summary>One test for each job the setup does, through SetupOperations as Program runs it.</summary>
    public class JobTests
    {
        public JobTests()
        {
            // xUnit builds a new instance for each test, so Clean runs before every test.
            // Releases' static constructor runs first and stops the run unless HOME is a temporary
            // folder.
            Releases.Clean();
        }

        private static string Registered(string name)
        {
            // A missing key gives null rather than throwing, which is how the uninstall test sees
            // that the entry is gone.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Env.UninstallKeyPath))
                return key == null ? null : key.GetValue(name) as string;
        }

        [Fact]
        public void InstallPlacesTheReleaseAndRegistersIt()
        {
            // Serve rewrites release.json and drops the cached release, so the next Install
            // fetches this archive.
            Releases.Serve("1.0.0", Tar.Gzip(Releases.Package("1.0.0", "lib/extra.dll").Bytes()));

            OpResult result = Releases.Install();

            Assert.True(result.Ok);
            Assert.Equal("Flora Client 1.0.0 was installed.", result.Message);
            // Beyond the release's own files, the install must add uninstall.exe and install.json
            // to the app folder.
            foreach (string name in ReleaseInfo.RequiredFiles.Concat(new[] { "lib/extra.dll", "uninstall.exe", "install.json" }))
                Assert.True(File.Exists(Path.Combine(Env.AppDir, name)), name);
            Assert.Equal(Env.ExePath, Integration.ReadShortcutTarget(Env.DesktopShortcut));
            Assert.Equal(Env.ExePath, Integration.ReadShortcutTarget(Env.StartMenuShortcut));
            Assert.Equal("1.0.0", Registered("DisplayVersion"));
            InstallState state = Detector.Detect();
            Assert.Equal(InstallKind.Installed, state.Kind);
            Assert.Empty(state.Issues);
            Assert.Equal(10, state.Manifest.Files.Count);
        }

        [Fact]
        public void UpdateDropsOldFilesAndKeepsEditedSettings()
        {
            Releases.Serve("1.0.0", Tar.Gzip(Releases.Package("1.0.0", "old.dll").Bytes()));
            Releases.Install();
            string settings = Path.Combine(Env.AppDir, "appsettings.json");
            // A user edit to appsettings.json, which each package also ships.
            File.WriteAllText(settings, "{ \"language\": \"de\" }");
            Releases.Serve("2.0.0", Tar.Gzip(Releases.Package("2.0.0").Bytes()));

            OpResult result = Releases.Install();

            Assert.Equal("Flora Client was updated from 1.0.0 to 2.0.0.", result.Message);
            Assert.False(File.Exists(Path.Combine(Env.AppDir, "old.dll")));
            Assert.Equal("{ \"language\": \"de\" }", File.ReadAllText(settings));
            // The 2.0.0 package has no extras, so this text comes from Package's default content
            // for a required file: the new release did replace the files the user did not touch.
            Assert.Equal("Flora.Core.dll of 2.0.0", File.ReadAllText(Path.Combine(Env.AppDir, "Flora.Core.dll")));
            Assert.Equal("2.0.0", Registered("DisplayVersion"));
        }

        [Theory]
        [InlineData("checksum")]
        [InlineData("missing file")]
        [InlineData("folder in the way")]
        public void FailedUpdateLeavesTheEarlierInstallAsItWas(string fault)
        {
            Releases.Serve("1.0.0", Tar.Gzip(Releases.Package("1.0.0", "plugins/a.dll").Bytes()));
            Releases.Install();
            string before = Releases.Snapshot(Env.Root);
            // The extra name "plugins" makes a file where 1.0.0 left a folder holding a.dll.
            byte[] good = Tar.Gzip(Releases.Package("2.0.0", "plugins").Bytes());
            if (fault == "checksum")
                Releases.Serve("2.0.0", good, Releases.Sha(new byte[] { 1 }));
            else if (fault == "missing file")
                Releases.Serve("2.0.0", Tar.Gzip(new Tar().Add("FloraClient.exe", Releases.Exe).Bytes()));
            else
                Releases.Serve("2.0.0", good);

            var ex = Assert.Throws<SetupException>(() => Releases.Install());

            Assert.Contains("Your previous installation was restored and is unchanged.", ex.Message);
            // Snapshot hashes every file under Root, so the rollback must restore every byte,
            // including install.json.
            Assert.Equal(before, Releases.Snapshot(Env.Root));
            Assert.Equal("1.0.0", Registered("DisplayVersion"));
            Assert.Equal(InstallKind.Installed, Detector.Detect().Kind);
        }

        [Fact]
        public void UninstallKeepsDataUnlessAskedToRemoveIt()
        {
            Releases.Serve("1.0.0", Tar.Gzip(Releases.Package("1.0.0").Bytes()));
            Releases.Install();
            // Lies under Root but outside AppDir, like a user's world data.
            string world = Path.Combine(Env.Root, "instances", "world.dat");
            Directory.CreateDirectory(Path.GetDirectoryName(world));
            File.WriteAllText(world, "blocks");

            OpResult kept = Releases.Ops().Uninstall(false);

            Assert.True(kept.Ok);
            Assert.True(File.Exists(world));
            Assert.Contains(kept.Notes, n => n.Contains("were kept"));
            Assert.False(Directory.Exists(Env.AppDir));
            Assert.False(File.Exists(Env.DesktopShortcut));
            Assert.False(File.Exists(Env.StartMenuShortcut));
            Assert.Null(Registered("DisplayVersion"));

            // Reinstall so that the removeData uninstall has an install to remove.
            Releases.Install();
            OpResult removed = Releases.Ops().Uninstall(true);

            Assert.True(removed.Ok);
            Assert.False(Directory.Exists(Env.Root));
            Assert.Equal(InstallKind.NotInstalled, Detector.Detect().Kind);
        }

        [Fact]
        public void CommandLineSwitches()
        {
            // Prefixes "/", "-" and "--" and any case are accepted, the last mode switch wins, and
            // /wait-pid reads the next argument.
            Options o = Options.Parse(new[] { "/install", "-uninstall", "/QUIET", "--remove-data", "/wait-pid", "42" });
            Assert.Equal(RunMode.Uninstall, o.Mode);
            Assert.True(o.Quiet);
            Assert.True(o.RemoveData);
            Assert.Equal(42, o.WaitPid);

            // /wait-pid with no value leaves WaitPid at 0, and /update, being last, selects
            // Install.
            o = Options.Parse(new[] { "/uninstall", "/update", "/wait-pid" });
            Assert.Equal(RunMode.Install, o.Mode);
            Assert.False(o.Quiet);
            Assert.Equal(0, o.WaitPid);
            Assert.Equal(RunMode.Interactive, Options.Parse(new[] { "/s", "/unknown" }).Mode);
        }
    }
}
