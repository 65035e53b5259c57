/*
 * Runs the built finalizer as a separate Mono process through Scratch, once for each Squirrel
 * event, and checks what it leaves behind. The checks cover the year-specific values in Mono's
 * file-backed registry, the plugin files and manifest in the bundle, the temp folders and the log
 * output. Each test makes its own Scratch, so tests share no registry or bundle state, and tests
 * that need an existing install run the install event first.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Sherlock.Tests
{
    public class FinalizerTests
    {
        /// <summary>
        /// Counts the 2023 Components elements in the manifest text. The tests expect exactly 1
        /// after an install or an update and 0 after an uninstall, so a duplicated element would
        /// fail them.
        /// </summary>
        private static int PartsElements(Scratch scratch) =>
            Regex.Matches(scratch.Manifest, "Description=\"2023 parts\"").Count;

        [Fact]
        public void InstallWritesRegistryCopiesPluginAndRegistersBundle()
        {
            var scratch = new Scratch();
            scratch.Squirrel("install", "1.2.3");

            var values = scratch.Values();
            Assert.Equal("1.2.3", values["CurrentVersion"]);
            Assert.Equal(scratch.Root, values["RootAppFolder"]);
            Assert.Equal(scratch.App("1.2.3"), values["InstallFolder"]);
            Assert.Equal("0", values["AcceptedLicense"]);
            Assert.Equal(10, Directory.GetFiles(Path.Combine(scratch.Bundle, "Contents", "v20")).Length);
            Assert.Equal(1, PartsElements(scratch));
        }

        [Fact]
        public void UpdateSetsBannerAndNewVersionAndReplacesTheElement()
        {
            var scratch = new Scratch();
            scratch.Squirrel("install", "1.2.3");
            scratch.Squirrel("updated", "1.2.4");

            var values = scratch.Values();
            Assert.Equal("1", values["ShowUpdateBanner"]);
            Assert.Equal("1.2.4", values["CurrentVersion"]);
            Assert.Equal(scratch.App("1.2.4"), values["InstallFolder"]);
            Assert.Equal(1, PartsElements(scratch));
        }

        [Fact]
        public void UninstallRemovesThisYearAndTheBundleOnlyWithTheLastYear()
        {
            var scratch = new Scratch();
            // A v21 folder stands for another year's install, so the first uninstall must remove
            // only v20 and keep the bundle.
            var otherYear = Directory.CreateDirectory(Path.Combine(scratch.Bundle, "Contents", "v21")).FullName;
            // This folder's name only contains the year-specific name, with text on both sides,
            // and the test still expects the uninstall to delete it.
            var temp = Directory.CreateDirectory(Path.Combine(scratch.Temp, "xBelnoTroSherlock2023y")).FullName;
            scratch.Squirrel("install", "1.2.3");
            scratch.Squirrel("uninstall", "1.2.3");

            Assert.False(Directory.Exists(scratch.Key));
            Assert.Equal(0, PartsElements(scratch));
            Assert.False(Directory.Exists(Path.Combine(scratch.Bundle, "Contents", "v20")));
            Assert.False(Directory.Exists(temp));

            // Once the other year's folder is gone, a second install and uninstall must remove the
            // whole bundle.
            Directory.Delete(otherYear);
            scratch.Squirrel("install", "1.2.3");
            scratch.Squirrel("uninstall", "1.2.3");
            Assert.False(Directory.Exists(scratch.Bundle));
        }

        [Fact]
        public void LogEventsReachTheRollingFileAndCloudWatch()
        {
            var scratch = new Scratch();
            // Gives the uninstall a temp directory to delete, which produces the Deleted directory
            // event that the test looks for.
            Directory.CreateDirectory(Path.Combine(scratch.Temp, "BelnoTroSherlock2023"));
            scratch.Squirrel("install", "1.2.3");
            // The listener answers 200 to every path and takes the place of CloudWatch through the
            // endpoint argument.
            using (var listener = new Listener(path => 200))
            {
                scratch.Squirrel("uninstall", "1.2.3", listener.Url);

                // Single requires exactly one rolling log file under the redirected HOME.
                var log = Directory.GetFiles(Path.Combine(scratch.Home, ".config", "BelnoTro", "Sherlock2023"), "log-*.txt").Single();
                Assert.Contains("[Information] Deleted directory", File.ReadAllText(log));
                // Only the PutLogEvents body has logEvents; the CreateLogGroup and CreateLogStream
                // calls have no such field. Single therefore means every event arrived in one
                // batch.
                var put = listener.Requests.Single(r => r.Contains("\"logEvents\""));
                Assert.Contains("\"logGroupName\":\"/sherlock/ga/logs\"", put);
                // Each event's message is JSON text carried inside the JSON body as a string, so
                // its quotes arrive escaped. The check looks for the unrendered template, not the
                // rendered message.
                Assert.Contains("\\\"MessageTemplate\\\":\\\"Deleted directory {Directory}\\\"", put);
            }
        }
    }
}
