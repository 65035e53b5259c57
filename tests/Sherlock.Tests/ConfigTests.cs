/*
 * Exercises Config's registry-backed properties and its manifest edits through one shared
 * Config.Instance, which reads and writes the year-specific HKCU key and the bundle folder that
 * Config itself names. Because every test works on that same key and folder, each test first
 * writes the values or files that its assertions depend on instead of expecting a clean state. The
 * static constructor sets the CloudWatch endpoint variable before Config.Instance is first read,
 * so a CloudWatch client created after that posts to the loopback address instead of the region's
 * endpoint.
 */
using System;
using System.IO;
using BelnoTro.Sherlock;
using Microsoft.Win32;
using Xunit;

namespace Sherlock.Tests
{
    /// <summary>
    /// Calls Config in this process; tests/run points HOME, and so the registry and the bundle, at
    /// a scratch folder.
    /// </summary>
    public class ConfigTests
    {
        /// <summary>
        /// Assigned once in the static constructor, which runs before any test touches the class,
        /// so the endpoint variable is already set when Config.Instance is first read.
        /// </summary>
        private static readonly Config Config;
        /// <summary>
        /// Only a path: nothing creates the folder here, and each test creates the subfolders it
        /// needs (CreateDirectory creates the missing parents too).
        /// </summary>
        private static readonly string Scratch = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        static ConfigTests()
        {
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_CLOUDWATCH_LOGS", "http://127.0.0.1:9/");
            Config = Config.Instance;
        }

        /// <summary>
        /// Path of the bundle's manifest, the file that both the register and deregister tests
        /// inspect.
        /// </summary>
        private static string Manifest => Path.Combine(Config.SherlockBundleFolder, "PackageContents.xml");

        /// <summary>
        /// Takes alternating names and values, so ("InstallFolder", app, "CurrentVersion", "1.2.3")
        /// writes two values. An odd-length array throws on its last name. CreateSubKey opens the
        /// key if it already exists, so values written earlier stay in place.
        /// </summary>
        private static void SetValues(params string[] namesAndValues)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(Config.SherlockHkcuYearSpecificRegistryKeyPath))
                for (var i = 0; i < namesAndValues.Length; i += 2)
                    key.SetValue(namesAndValues[i], namesAndValues[i + 1]);
        }

        [Fact]
        public void InstallFolderAndVersionComeFromTheRegistryAndVNextWins()
        {
            // The false argument means no exception is thrown when the key is missing. The test
            // expects null for the install folder and an empty string for the version while no key
            // exists.
            Registry.CurrentUser.DeleteSubKeyTree(Config.SherlockHkcuYearSpecificRegistryKeyPath, false);
            Assert.Null(Config.SherlockInstallFolder);
            Assert.Equal(string.Empty, Config.SherlockRegistryVersion);

            var app = Path.Combine(Scratch, "app-1.2.3");
            SetValues("InstallFolder", app, "CurrentVersion", "1.2.3");
            Assert.Equal(app, Config.SherlockInstallFolder);
            Assert.Equal("1.2.3", Config.SherlockRegistryVersion);

            // The registry is not changed here. The test still expects a vNext folder that sits
            // beside the registered app-1.2.3 folder to be reported instead of it.
            var vNext = Directory.CreateDirectory(Path.Combine(Scratch, "vNext")).FullName;
            Assert.Equal(vNext, Config.SherlockInstallFolder);
        }

        [Fact]
        public void ReleaseLocationTakesLocalFolderThenAnsweredTrackThenDefault()
        {
            var local = Directory.CreateDirectory(Path.Combine(Scratch, "releases")).FullName;
            SetValues("ReleaseLocation", local, "UpdateTrack", "Beta");
            // The local folder wins even though UpdateTrack is set to Beta.
            Assert.Equal(local, Config.ReleaseLocation);

            // The listener answers 200 only for /base/beta/RELEASES. So the expected result,
            // base/beta, means the lower-cased track is appended once that file is found.
            using (var listener = new Listener(path => path == "/base/beta/RELEASES" ? 200 : 404))
            {
                SetValues("ReleaseLocation", listener.Url + "base");
                Assert.Equal(listener.Url + "base/beta", Config.ReleaseLocation);

                // The system proxy carries the check for a host that only the proxy reaches.
                Environment.SetEnvironmentVariable("no_proxy", "127.0.0.1");
                // The .invalid host never resolves, so only a request sent through this proxy can
                // reach the listener. The listener's wildcard prefix accepts that host and answers
                // by path.
                Environment.SetEnvironmentVariable("http_proxy", listener.Url);
                try
                {
                    SetValues("ReleaseLocation", "http://releases.invalid/base");
                    Assert.Equal("http://releases.invalid/base/beta", Config.ReleaseLocation);
                }
                finally
                {
                    Environment.SetEnvironmentVariable("http_proxy", null);
                }

                SetValues("UpdateTrack", "Alpha");
                // The proxy is gone, so the releases.invalid location can no longer be checked.
                // With the track now set to Alpha, the test expects Config's built-in default
                // address.
                Assert.Equal("https://releases.example/sherlock/releases/BelnoTroSherlock2023/", Config.ReleaseLocation);
            }
        }

        [Fact]
        public void RegisterKeepsOtherYearsElements()
        {
            Directory.CreateDirectory(Config.SherlockBundleFolder);
            // The manifest already holds another year's Components element, and registering must
            // add the 2023 element beside it.
            File.WriteAllText(Manifest, "<ApplicationPackage><Components Description=\"2024 parts\" /></ApplicationPackage>");

            Config.RegisterWithPackageContents();

            var text = File.ReadAllText(Manifest);
            Assert.Contains("Description=\"2024 parts\"", text);
            Assert.Contains("Description=\"2023 parts\"", text);
        }

        [Fact]
        public void DeregisterWithoutManifestOrElementChangesNothing()
        {
            // Without a bundle folder, deregistering must not create one.
            if (Directory.Exists(Config.SherlockBundleFolder)) Directory.Delete(Config.SherlockBundleFolder, true);
            Config.DeregisterFromPackageContents();
            Assert.False(Directory.Exists(Config.SherlockBundleFolder));

            Directory.CreateDirectory(Config.SherlockBundleFolder);
            // The attributes use single quotes, which an XML rewrite would turn into double
            // quotes. So the byte comparison fails if the file is written back at all, even when
            // no element was removed.
            File.WriteAllText(Manifest, "<ApplicationPackage><Components Description='2024 parts'/></ApplicationPackage>");
            var before = File.ReadAllBytes(Manifest);
            Config.DeregisterFromPackageContents();
            Assert.Equal(before, File.ReadAllBytes(Manifest));
        }
    }
}
