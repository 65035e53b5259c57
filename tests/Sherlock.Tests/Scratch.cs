/*
 * Test helpers that run the finalizer out of process and record network traffic. Scratch gives
 * each test its own HOME, TMPDIR and Squirrel root under a new temp folder. It fills an
 * app-<version> folder from the test binaries, starts the finalizer under mono with a Squirrel
 * argument, and fails the test on a non-zero exit code. Its properties then read back the bundle,
 * the manifest and the registry values that Mono keeps as files. Listener takes a free loopback
 * port and records each request, so tests can assert on what was posted to it, such as CloudWatch
 * calls sent there through the endpoint variable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace Sherlock.Tests
{
    /// <summary>
    /// A scratch HOME, temp folder and Squirrel root, from which the built finalizer is started
    /// under Mono the way Squirrel starts it.
    /// </summary>
    sealed class Scratch
    {
        /// <summary>
        /// These three folders share one parent made from a new GUID, so two Scratch instances
        /// never share state.
        /// </summary>
        public readonly string Home, Root, Temp;

        public Scratch()
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Home = Directory.CreateDirectory(Path.Combine(dir, "home")).FullName;
            Root = Directory.CreateDirectory(Path.Combine(dir, "root")).FullName;
            Temp = Directory.CreateDirectory(Path.Combine(dir, "tmp")).FullName;
        }

        /// <summary>
        /// Lies under the redirected HOME, so whatever the finalizer writes to the bundle stays
        /// inside this scratch folder.
        /// </summary>
        public string Bundle => Path.Combine(Home, ".config", "Autodesk", "ApplicationPlugins", "BelnoTro.Sherlock.bundle");
        public string Manifest => File.ReadAllText(Path.Combine(Bundle, "PackageContents.xml"));
        /// <summary>
        /// Mono keeps HKCU as folders under HOME/.mono/registry, and each key's values go in a
        /// values.xml file that Values parses.
        /// </summary>
        public string Key => Path.Combine(Home, ".mono", "registry", "CurrentUser", "software", "belnotro", "sherlock2023");

        /// <summary>
        /// Maps each value's name attribute to its element text, so CurrentVersion becomes "1.2.3".
        /// This throws if the key has no values.xml yet or if a name appears twice.
        /// </summary>
        public Dictionary<string, string> Values() =>
            XDocument.Load(Path.Combine(Key, "values.xml")).Root.Elements("value")
                .ToDictionary(v => (string) v.Attribute("name"), v => v.Value);

        /// <summary>
        /// Follows Squirrel's root/app-&lt;version&gt; layout, from which UpdateManager takes the
        /// parent folder as the root. For example, 1.2.3 gives Root/app-1.2.3.
        /// </summary>
        public string App(string version) => Path.Combine(Root, "app-" + version);

        public void Squirrel(string argument, string version, string cloudWatch = "http://127.0.0.1:9/")
        {
            var app = App(version);
            // The folder is filled only the first time for a version, so install and uninstall of
            // 1.2.3 run from the same copy.
            if (!Directory.Exists(app))
            {
                Directory.CreateDirectory(app);
                // The test output folder holds the finalizer exe, which mono starts by its
                // relative name from this working directory.
                foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                    File.Copy(file, Path.Combine(app, Path.GetFileName(file)));
                // Writes a file with this name containing plain text, replacing any copy made
                // above.
                File.WriteAllText(Path.Combine(app, "BelnoTro.Sherlock.dll"), "placeholder");
            }

            // The arguments --squirrel-<event> <version> reach the finalizer as its first and
            // second arguments after the program path, which are the positions HandleEvents reads.
            var start = new ProcessStartInfo("mono", $"BelnoTro.Sherlock.Finalizer.exe --squirrel-{argument} {version}")
            {
                WorkingDirectory = app,
                UseShellExecute = false
            };
            // HOME redirects both Mono's registry and the bundle folder. TMPDIR sets the temp path
            // that Mono reports.
            start.EnvironmentVariables["HOME"] = Home;
            start.EnvironmentVariables["TMPDIR"] = Temp;
            // Makes Mono resolve Windows-style paths regardless of case and backslashes.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["AWS_ENDPOINT_URL_CLOUDWATCH_LOGS"] = cloudWatch;
            using (var process = Process.Start(start))
            {
                // There is no timeout, so a finalizer that never exits holds up the test
                // indefinitely.
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }
    }

    /// <summary>
    /// An HTTP listener on 127.0.0.1 that records each request's path and body and answers with
    /// the status that the given function picks for the path.
    /// </summary>
    sealed class Listener : IDisposable
    {
        private readonly HttpListener http = new HttpListener();
        public readonly List<string> Requests = new List<string>();
        public string Url { get; }

        public Listener(Func<string, int> status)
        {
            // Binding to port 0 lets the OS choose a free port. The port is read back, and the
            // probe is then stopped so that HttpListener can take the port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint) probe.LocalEndpoint).Port}/";
            probe.Stop();
            // The wildcard host makes HttpListener accept any Host header, including proxied
            // requests that name another host.
            http.Prefixes.Add(Url.Replace("127.0.0.1", "*"));
            http.Start();
            Task.Run(() =>
            {
                while (http.IsListening)
                {
                    // Blocks until the next request arrives. The loop ends once Dispose closes the
                    // listener.
                    var context = http.GetContext();
                    using (var reader = new StreamReader(context.Request.InputStream))
                        lock (Requests) Requests.Add(context.Request.Url.AbsolutePath + " " + reader.ReadToEnd());
                    // The status depends only on the path, so one function can answer 200 for a
                    // single file and 404 for everything else.
                    context.Response.StatusCode = status(context.Request.Url.AbsolutePath);
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => http.Close();
    }
}
