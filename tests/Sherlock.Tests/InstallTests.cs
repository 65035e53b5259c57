using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Sherlock.Tests
{
    public class InstallTests
    {
        [Fact]
        public void InstallWritesRegistryCopiesPluginAndRegistersBundle()
        {
            var scratch = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var home = Path.Combine(scratch, "home");
            var app = Path.Combine(scratch, "root", "app-1.2.3");
            Directory.CreateDirectory(home);
            Directory.CreateDirectory(app);
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                File.Copy(file, Path.Combine(app, Path.GetFileName(file)));
            File.WriteAllText(Path.Combine(app, "BelnoTro.Sherlock.dll"), "placeholder");

            var start = new ProcessStartInfo("mono", "BelnoTro.Sherlock.Finalizer.exe --squirrel-install 1.2.3")
            {
                WorkingDirectory = app,
                UseShellExecute = false
            };
            start.EnvironmentVariables["HOME"] = home;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["AWS_ENDPOINT_URL_CLOUDWATCH_LOGS"] = "http://127.0.0.1:9";
            using (var process = Process.Start(start))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }

            var values = File.ReadAllText(Path.Combine(home, ".mono", "registry", "CurrentUser", "software",
                "belnotro", "sherlock2023", "values.xml"));
            Assert.Contains(">1.2.3<", values);
            Assert.Contains(">" + app + "<", values);
            var bundle = Path.Combine(home, ".config", "Autodesk", "ApplicationPlugins", "BelnoTro.Sherlock.bundle");
            Assert.Equal(10, Directory.GetFiles(Path.Combine(bundle, "Contents", "v20")).Length);
            Assert.Contains("Description=\"2023 parts\"", File.ReadAllText(Path.Combine(bundle, "PackageContents.xml")));
        }
    }
}
