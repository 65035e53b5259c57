/*
 * Derives the host application year and version number from the executing assembly's product name,
 * and from those every folder, registry key path and release address the installer uses. It also
 * builds a Serilog logger with a rolling file sink and a CloudWatch sink. All of this happens once
 * in the constructor, which throws when the year has no known version or the version string cannot
 * be parsed. After construction every stored property is fixed; only the three public properties
 * that read the registry change, because they re-read the current user's year-specific key on each
 * access. The install-side methods read those paths and SherlockInstallFolder, so the
 * InstallFolder registry value must be written before they run. Failures inside most methods are
 * logged through Logger rather than thrown.
 */
using Serilog;
using Serilog.Sinks.AwsCloudWatch;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Xml;
using Amazon.CloudWatchLogs;
using Serilog.Formatting.Json;
using Microsoft.Win32;
using System.Reflection;
using System.Net;
using System.Linq;

namespace BelnoTro.Sherlock
{
    public class Config
    {
        /// <summary>
        /// Order matters here: the year must be known before the logger is enriched with it, and
        /// the logger must exist before the version lookup so an unknown year can be logged as
        /// fatal before the exception.
        /// </summary>
        public Config()
        {
            // Reads the assembly that contains Config; its AssemblyProductAttribute must be
            // present, or reading Product below fails with a null reference.
            var entryAssembly = Assembly.GetExecutingAssembly();
            var productNameAttribute = (AssemblyProductAttribute)Attribute.GetCustomAttribute(entryAssembly, typeof(AssemblyProductAttribute), false);
            SherlockProductName = productNameAttribute.Product;
            SherlockAssemblyVersion = entryAssembly.GetName().Version.ToString();

            //get year by substringing product name
            NavisYear = SherlockProductName.Substring(SherlockProductName.Length - 4, 4);

            var roamingPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // The year is part of the folder name, so installs for different years keep separate
            // log folders; this folder also receives the rolling log files configured below.
            SherlockYearSpecificAppDataFolder = Path.Combine(roamingPath, @"BelnoTro\Sherlock" + NavisYear);

            // Events below Information are dropped, so the Logger.Debug calls in this class
            // produce no output with this configuration.
            var loggerConfiguration = new LoggerConfiguration()
                .MinimumLevel.Information();
            // Each enrichment adds its property to every event written through this logger, on
            // both sinks.
            loggerConfiguration.Enrich.WithProperty("SherlockVersion", SherlockAssemblyVersion);
            loggerConfiguration.Enrich.WithProperty("NavisworksYear", NavisYear);
            loggerConfiguration.Enrich.WithProperty("OsVersion", Environment.OSVersion);
            loggerConfiguration.Enrich.WithProperty("MachineName", Environment.MachineName);
            loggerConfiguration.Enrich.WithProperty("MachineUser", Environment.UserName);
            // FromLogContext lets properties pushed onto Serilog's LogContext by callers appear on
            // events too.
            loggerConfiguration.Enrich.FromLogContext();

            // Sink setup errors are held here because no logger exists yet inside the try; they
            // are written once the logger is built.
            Exception? sinkCreationError = null;
            try
            {
                //create all sinks
                //add a 1 GB file size limit
                //keep only the most recent 31 days of logs
                //shared so that logging to a single file from multiple processes is supported enabling parallel update.
                loggerConfiguration.WriteTo.Async(a => a.RollingFile(
                   Path.Combine(SherlockYearSpecificAppDataFolder, "log-{Date}.txt"),
                   fileSizeLimitBytes: 1073741824L,
                   retainedFileCountLimit: 31,
                   shared: true
               ));

                //send logs to cloudWatch
                var awsRegionName = "us-east-2";
                // The environment value feeds both the Environment property on every event and the
                // log group name, giving /sherlock/ga/logs.
                var environment = "ga";
                loggerConfiguration.Enrich.WithProperty("Environment", environment);
                var KeyIDForCloudWatchLogUpload = "AWS_ACCESS_KEY_ID";
                var SecretAccessKeyForCloudWatchLogUpload = "AWS_SECRET_ACCESS_KEY";
                var logGroupName = $"/sherlock/{environment}/logs";
                // Events at Information and above are sent as JSON in batches of at most 100 every
                // 10 seconds. At most 10000 events wait in the queue, the log group is created if
                // absent, and up to 5 retry attempts are made.
                var options = new CloudWatchSinkOptions()
                {
                    LogGroupName = logGroupName,
                    TextFormatter = new JsonFormatter(),
                    MinimumLogEventLevel = Serilog.Events.LogEventLevel.Information,
                    BatchSizeLimit = 100,
                    QueueSizeLimit = 10000,
                    Period = TimeSpan.FromSeconds(10),
                    CreateLogGroup = true,
                    LogStreamNameProvider = new DefaultLogStreamProvider(),
                    RetryAttempts = 5
                };
                var client = new AmazonCloudWatchLogsClient(KeyIDForCloudWatchLogUpload, SecretAccessKeyForCloudWatchLogUpload, Amazon.RegionEndpoint.USEast2);
                loggerConfiguration.WriteTo.AmazonCloudWatch(options, client);
            }
            catch (Exception ex)
            {
                sinkCreationError = ex;
            }

            // Builds the logger from whatever sinks were added; if the CloudWatch setup threw
            // after the file sink was added, events still go to the file.
            Logger = loggerConfiguration.CreateLogger();

            if (sinkCreationError != null)
            {
                Logger.Error(sinkCreationError, "Failed to create a logger sink");
            }

            // An unlisted year makes GetNavisVersionFromYear return an empty string, which is
            // rejected just below.
            NavisVersionNumberString = GetNavisVersionFromYear(NavisYear);

            // The logger is disposed before throwing so the fatal event is flushed out of the
            // async and batching sinks, since the caller never receives this instance.
            if (string.IsNullOrWhiteSpace(NavisVersionNumberString))
            {
                Logger.Fatal("Unknown Navisworks version number");
                Logger.Dispose();
                throw new ArgumentException("Unknown Navisworks version number");
            }

            // Parsing with en-US keeps the period as the decimal separator, so "18.0" parses the
            // same on machines whose culture uses a comma.
            var provider = CultureInfo.CreateSpecificCulture("en-US");
            double navisVerNumber;
            var success = double.TryParse(NavisVersionNumberString, NumberStyles.Number, provider, out navisVerNumber);

            if (success == false)
            {
                throw new ArgumentException($"Failed to parse Navis version number: {NavisVersionNumberString}");
            }
            // Floor drops the fraction: "18.0" gives 18, which names the plugin subfolder v18 and
            // is compared with running processes' file major version.
            NavisVersionNumber = (short)Math.Floor(navisVerNumber);

            NavisPluginsFolder = Path.Combine(roamingPath, @"Autodesk\ApplicationPlugins");

            // Path.Combine only joins key names with backslashes here; for version 18.0 each path
            // ends in 18.0\Location under the x64 or the 32-bit product key.
            var navis64bitRegPath = Path.Combine("SOFTWARE", "Autodesk", "Navisworks Manage x64", NavisVersionNumberString, "Location");
            var navis32bitRegPath = Path.Combine("SOFTWARE", "Autodesk", "Navisworks Manage", NavisVersionNumberString, "Location");
            // try 64 bit then 32 bit
            using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(navis64bitRegPath))
            {
                // A missing key and a non-string Path value both give null, which triggers the
                // 32-bit lookup.
                string? sNavisInstallFolder = key?.GetValue("Path") as string;
                if (sNavisInstallFolder == null)
                {
                    // try 32bit
                    using (RegistryKey? key32 = Registry.LocalMachine.OpenSubKey(navis32bitRegPath))
                    {
                        sNavisInstallFolder = key32?.GetValue("Path") as string;
                    }
                }
                // When neither key has a Path value the install folder is an empty string rather
                // than null.
                NavisInstallFolder = sNavisInstallFolder ?? string.Empty;
            }

            SherlockCommonAppDataFolder = Path.Combine(roamingPath, @"BelnoTro\Sherlock");

            //plugin folder locations
            SherlockBundleFolder = Path.Combine(NavisPluginsFolder, @"BelnoTro.Sherlock.bundle");
            // Older installs used this year-specific folder under the roaming profile;
            // RemoveOldAppDataBasedPluginFolderIfExists deletes it.
            OldAppDataBasedPluginFolderPath = Path.Combine(roamingPath, "Autodesk Navisworks Manage " + NavisYear, @"Plugins\BelnoTro.Sherlock");
            SherlockBundleContentsFolder = Path.Combine(SherlockBundleFolder, @"Contents");
            // Each version gets its own subfolder under Contents, such as Contents\v18 for 2021,
            // so installs for several years can share one bundle folder.
            SherlockPluginsFolder = Path.Combine(SherlockBundleContentsFolder, $@"v{NavisVersionNumber}");

            //temp folder locations
            SherlockTempFolderDesignation = @"BelnoTroSherlock" + NavisYear;
            // CleanOldTempFolders looks for directories directly under this root whose names
            // contain SherlockTempFolderDesignation.
            SherlockTempFolderRoot = Path.GetTempPath();

            SherlockHkcuCommonRegistryKeyPath = Path.Combine("SOFTWARE", "BelnoTro", "Sherlock");
            // The year-specific key is the one Finalizer writes and the registry-backed properties
            // below read; the common key has no year suffix and is shared across years.
            SherlockHkcuYearSpecificRegistryKeyPath = Path.Combine("SOFTWARE", "BelnoTro", "Sherlock" + NavisYear);

            //Directory.CreateDirectory should be idempotent, if it exists then do nothing, no exception will be thrown.
            Directory.CreateDirectory(SherlockCommonAppDataFolder);
            Directory.CreateDirectory(SherlockYearSpecificAppDataFolder);
        }

        /// <summary>
        /// Created in the constructor and held by this instance; disposing it when done flushes
        /// pending events from the async and batching sinks.
        /// </summary>
        public Serilog.Core.Logger Logger { get; }
        public string NavisYear { get; }
        public int NavisVersionNumber { get; }
        public string NavisVersionNumberString { get; }
        public string SherlockHkcuCommonRegistryKeyPath { get; }
        public string SherlockHkcuYearSpecificRegistryKeyPath { get; }
        public string SherlockCommonAppDataFolder { get; }
        public string SherlockYearSpecificAppDataFolder { get; }
        public string NavisPluginsFolder { get; }
        public string NavisInstallFolder { get; }
        public string SherlockBundleFolder { get; }
        public string OldAppDataBasedPluginFolderPath { get; }
        public string SherlockBundleContentsFolder { get; }
        public string SherlockPluginsFolder { get; }
        public string SherlockTempFolderDesignation { get; }
        public string SherlockTempFolderRoot { get; }
        public string SherlockProductName { get; }
        public string SherlockAssemblyVersion { get; }
        /// <summary>
        /// Returns null when the year-specific InstallFolder value is missing or blank; otherwise,
        /// if a vNext folder exists beside the registered folder, that folder is returned instead.
        /// </summary>
        public string? SherlockInstallFolder
        {
            get
            {
                //gleans where Sherlock is installed from registry
                var sInstallFolder = string.Empty;
                using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(SherlockHkcuYearSpecificRegistryKeyPath))
                {
                    sInstallFolder = key?.GetValue("InstallFolder") as string ?? string.Empty;
                }

                if (string.IsNullOrWhiteSpace(sInstallFolder))
                {
                    Logger.Debug("Could not get registry value of {Key} located at {KeyPath}", SherlockHkcuYearSpecificRegistryKeyPath, "InstallFolder");
                    return null;
                }

                // Goes up one level from the registered folder: an InstallFolder ending in
                // app-1.2.3 resolves to a sibling named vNext.
                var sTempSherlockInstallFolder = Path.GetFullPath(Path.Combine(sInstallFolder, "..\\vNext")) ?? string.Empty;

                if (Directory.Exists(sTempSherlockInstallFolder))
                {
                    sInstallFolder = sTempSherlockInstallFolder;
                }

                return sInstallFolder;
            }
        }

        /// <summary>
        /// Reads CurrentVersion from the year-specific key on every access; the result is empty
        /// when the key or value is absent or not a string.
        /// </summary>
        public string SherlockRegistryVersion
        {
            get
            {
                //gleans the installed version of Sherlock from registry
                using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(SherlockHkcuYearSpecificRegistryKeyPath))
                {
                    return key?.GetValue("CurrentVersion") as string ?? string.Empty;
                }
            }
        }

        /// <summary>
        /// Chooses the update source. A file URI to an existing folder is returned as is, ignoring
        /// UpdateTrack. Otherwise the configured or stable address gets the track appended and is
        /// used only if its RELEASES file answers with HTTP 200.
        /// </summary>
        public string ReleaseLocation
        {
            get
            {
                string? sConfigReleaseLocationURI, sConfigsUpdateTrack;
                using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(SherlockHkcuYearSpecificRegistryKeyPath))
                {
                    sConfigReleaseLocationURI = key?.GetValue("ReleaseLocation") as string;
                    sConfigsUpdateTrack = key?.GetValue("UpdateTrack") as string;
                }


                // A file URI to a missing folder is cleared so the stable address is used; an
                // absolute non-file URI, such as an http address, is kept and goes on to the track
                // check.
                if (Uri.TryCreate(sConfigReleaseLocationURI, UriKind.Absolute, out var releaseUri) && releaseUri.IsFile)
                {
                    if (Directory.Exists(releaseUri.LocalPath))
                    {
                        Logger.Information("Release URI is pointing to a local folder {uri}", sConfigReleaseLocationURI);
                        return sConfigReleaseLocationURI;
                    }
                    else
                    {
                        Logger.Information("Release URI is pointing to a non-existent local folder {uri}", sConfigReleaseLocationURI);
                        sConfigReleaseLocationURI = string.Empty;
                    }
                }

                // Built from NavisYear on every call; it is the fallback both when no location is
                // configured and when the track check fails.
                var stableUri = $"https://releases.vendor.example/sherlock/releases/Sherlock" + NavisYear + "/";

                //Stable releases are always used if no update track is explicitly present in the config
                if (string.IsNullOrWhiteSpace(sConfigReleaseLocationURI))
                {
                    sConfigReleaseLocationURI = stableUri;
                    Logger.Information("Falling back to default release URI {uri}", sConfigReleaseLocationURI);
                }

                var builder = new UriBuilder(sConfigReleaseLocationURI);

                //see if there is an update track appended onto the URI
                if (!string.IsNullOrWhiteSpace(sConfigsUpdateTrack) && sConfigsUpdateTrack != "Stable")
                {
                    builder.Path = builder.Path.TrimEnd('/') + "/" + sConfigsUpdateTrack.ToLower();
                }
                var finalUri = builder.Uri;

                // Each access of this property makes a network request; a failure or non-200
                // answer falls back to the stable address, which is returned without being
                // checked.
                if (CheckForReleasesFile(finalUri))
                {
                    Logger.Information("Validated update track URI {uri}", finalUri.AbsoluteUri);
                    return finalUri.AbsoluteUri;
                }
                else
                {
                    Logger.Information("Falling back to stable URI {uri}", stableUri);
                    return stableUri;
                }
            }
        }

        /// <summary>
        /// Deletes each directory under the temp root whose name contains the year's designation. A
        /// directory that cannot be deleted is logged at Debug level, which the Information minimum
        /// drops.
        /// </summary>
        public void CleanOldTempFolders()
        {
            //only can proceed if there is at most one Navisworks process open
            var countOfNavisProcesses = GetRunningNavisworksProcesses().Count;
            // Zero or one matching host process lets cleanup proceed; two or more return without
            // touching anything.
            if (countOfNavisProcesses > 1)
            {
                return;
            }

            //clean out any temp Sherlock folders possibly lingering after this install

            DirectoryInfo di = new(SherlockTempFolderRoot);

            // Only direct children of the temp root are examined; an error listing the root itself
            // is not caught here.
            foreach (DirectoryInfo d in di.GetDirectories())
            {
                // Contains, not equality, so suffixed folders such as "BelnoTroSherlock2020abc"
                // are matched too.
                if (d.Name.Contains(SherlockTempFolderDesignation))
                {
                    try
                    {
                        // The recursive delete removes the folder with its contents; if it throws,
                        // the loop moves on to the next folder.
                        Directory.Delete(d.FullName, true);
                        Logger.Information("Deleted directory {Directory}", d.FullName);
                    }
                    catch (Exception ex)
                    {
                        Logger.Debug(ex, "Failed to delete directory {Directory}", d.FullName);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the older year-specific plugin folder and everything in it; any failure is
        /// logged and swallowed, so install, update and uninstall continue.
        /// </summary>
        public void RemoveOldAppDataBasedPluginFolderIfExists()
        {
            try
            {
                if (Directory.Exists(OldAppDataBasedPluginFolderPath))
                {
                    Directory.Delete(OldAppDataBasedPluginFolderPath, true);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to delete old appdata based plugin folder");
            }
        }

        /// <summary>
        /// Manifest path inside the bundle folder; both registration methods read and save this
        /// file.
        /// </summary>
        private string PathToBundlePackageContents
        {
            get
            {
                return Path.Combine(SherlockBundleFolder, @"PackageContents.xml");
            }
        }

        /// <summary>
        /// Identifies this year's Components entry in the manifest, such as "2021 parts", so each
        /// year has its own entry.
        /// </summary>
        private string PackageContentsNodeDescription
        {
            get
            {
                return $"{NavisYear} parts";
            }
        }

        /// <summary>
        /// Removes only this year's Components entry and leaves other years' entries; returns
        /// quietly when the manifest or the entry is absent.
        /// </summary>
        public void DeregisterFromPackageContents()
        {
            if (!File.Exists(PathToBundlePackageContents))
            {
                return;
            }

            try
            {
                //search for components node with default description and remove it.
                XmlDocument doc = new XmlDocument() { PreserveWhitespace = true };
                // PreserveWhitespace keeps the file's existing layout when it is saved back.
                doc.Load(PathToBundlePackageContents);

                var xPathString = $"/ApplicationPackage/Components[@Description='{PackageContentsNodeDescription}']";
                var node = doc.DocumentElement.SelectSingleNode(xPathString);

                if (node == null)
                {
                    return;
                }

                // The XPath selects a direct child of the root element, which RemoveChild on
                // DocumentElement requires.
                doc.DocumentElement.RemoveChild(node);
                doc.Save(PathToBundlePackageContents);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to remove entry from PackageContents");
            }
        }

        /// <summary>
        /// Points this year's Components entry in the bundle manifest at this year's plugin DLL. It
        /// creates the entry, or replaces the contents of the first existing one, and saves the
        /// result to the bundle folder.
        /// </summary>
        public void RegisterWithPackageContents()
        {
            try
            {
                //Load PackageContents template for this version of Navisworks
                //search for components node with default description and point it at our dll.
                XmlDocument doc = new XmlDocument() { PreserveWhitespace = true };
                // A manifest missing from the bundle folder is read from the install folder
                // instead, so the first install starts from the copy shipped there; later runs
                // update the bundle copy.
                try
                {
                    //try load from bundle folder
                    doc.Load(PathToBundlePackageContents);
                }
                catch (FileNotFoundException)
                {
                    //otherwise load the file from the install folder.
                    doc.Load(Path.Combine(SherlockInstallFolder, "PackageContents.xml"));
                }

                // The fragment sets the minimum and maximum series to the same value, such as Nw18
                // for 2021, and gives a module path under Contents\v18 that matches
                // SherlockPluginsFolder; the CRLF and spaces fit the layout kept by preserved
                // whitespace.
                string xmlStr = "\r\n  " +
                  $@"<RuntimeRequirements OS=""Win64"" Platform=""NAVMAN"" SeriesMin=""Nw{NavisVersionNumber}"" SeriesMax=""Nw{NavisVersionNumber}"" />" + "\r\n" +
                  $@"  <ComponentEntry AppType=""ManagedPlugin"" ModuleName=""./Contents/v{NavisVersionNumber}/BelnoTro.Sherlock.dll"" />" + "\r\n";

                var xPathString = $"/ApplicationPackage/Components[@Description='{PackageContentsNodeDescription}']";
                var node = doc.DocumentElement.SelectSingleNode(xPathString);
                // With no entry for this year, a new Components element is appended to the root;
                // otherwise only its children are replaced and its Description attribute stays.
                if (node == null)
                {
                    var nodeApp = doc.DocumentElement.SelectSingleNode("/ApplicationPackage");
                    XmlElement child = doc.CreateElement("Components");
                    child.SetAttribute("Description", PackageContentsNodeDescription);
                    child.InnerXml = xmlStr;
                    nodeApp.AppendChild(child);
                }
                else
                {
                    node.InnerXml = xmlStr;
                }

                // The result is saved to the bundle path even when it was loaded from the install
                // folder; only XmlException is caught here, and other save errors reach the outer
                // handler.
                try
                {
                    //write file somewhere where it at least has a chance to be written.
                    doc.Save(PathToBundlePackageContents);
                }
                catch (XmlException ex)
                {
                    Logger.Error(ex, "Failed to write PackageContents.xml");
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed for some reason.");
            }
        }

        /// <summary>
        /// Copies a fixed list of files, the plugin DLL and its logging, AWS and JSON dependencies,
        /// from SherlockInstallFolder into SherlockPluginsFolder, overwriting existing copies. Each
        /// file is tried on its own, so one failed copy does not stop the rest.
        /// </summary>
        public void CopyFilesToNavisworksPluginFolder()
        {
            //copy files from Squirrel install folder to navisworks folder in appsdata
            try
            {
                // A failure to create the folder is logged and the copies are still attempted;
                // each of them then fails and is logged separately.
                Directory.CreateDirectory(SherlockPluginsFolder);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to create Sherlock plugin folder at {Directory}", SherlockPluginsFolder);
            }

            // Copy each file to the destination directory

            var filesToCopy = new[]
            {
                "BelnoTro.Sherlock.dll",
                "Serilog.dll",
                "Serilog.Sinks.Async.dll",
                "Serilog.Sinks.File.dll",
                "Serilog.Sinks.PeriodicBatching.dll",
                "Serilog.Sinks.RollingFile.dll",
                "AWSSDK.Core.dll",
                "AWSSDK.CloudWatchLogs.dll",
                "Serilog.Sinks.AwsCloudWatch.dll",
                "Newtonsoft.Json.dll"
            };
            foreach (var fileToCopy in filesToCopy)
            {
                try
                {
                    // SherlockInstallFolder is read from the registry again on each iteration, so
                    // the source is the vNext folder whenever one exists.
                    File.Copy(
                  Path.Combine(SherlockInstallFolder, fileToCopy),
                  Path.Combine(SherlockPluginsFolder, fileToCopy),
                  true);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Failed to copy {FileName} from {Directory} to Sherlock plugin folder", fileToCopy, SherlockInstallFolder);
                }
            }
        }

        /// <summary>
        /// Returns running processes named roamer whose main module's file major version equals
        /// NavisVersionNumber, such as 18 for 2021; host processes for other years are left out.
        /// </summary>
        public List<Process> GetRunningNavisworksProcesses()
        {
            Process[] processCollection = Process.GetProcessesByName("roamer");
            //list to store running navisworks processes that have the matching version number associated with this installer
            List<Process> listNavisworksProcesses = new List<Process>();

            for (int i = 0; i < processCollection.Length; i++)
            {
                try
                {
                    if (processCollection[i].MainModule.FileVersionInfo.FileMajorPart == NavisVersionNumber)
                    {
                        listNavisworksProcesses.Add(processCollection[i]);
                    }
                }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception || ex is InvalidOperationException)
                {
                    // A process that has exited, or whose modules can't be read, is not counted.
                }
            }

            return listNavisworksProcesses;
        }

        /// <summary>
        /// Appends RELEASES to the path, so .../beta becomes .../beta/RELEASES, and returns true
        /// only for HTTP 200. A non-success status makes GetResponse throw, which is logged and
        /// returns false.
        /// </summary>
        private bool CheckForReleasesFile(Uri uriToCheck)
        {
            //request the RELEASES file
            var builder = new UriBuilder(uriToCheck);
            builder.Path = builder.Path.TrimEnd('/') + @"/RELEASES";

            // The system proxy uses the logged-in user's credentials so authenticating corporate
            // proxies are passed.
            var checkReq = (HttpWebRequest)WebRequest.Create(builder.Uri);
            var proxy = WebRequest.GetSystemWebProxy();
            proxy.Credentials = CredentialCache.DefaultCredentials;
            checkReq.Proxy = proxy;
            try
            {
                using (var response = (HttpWebResponse)checkReq.GetResponse())
                    return response.StatusCode == HttpStatusCode.OK;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to get response from update server at URI {uri}", checkReq.RequestUri);
            }

            return false;
        }


        /// <summary>
        /// Maps a four-digit year to its version string; years not listed give an empty string,
        /// which the constructor treats as fatal.
        /// </summary>
        private string GetNavisVersionFromYear(string year)
        {
            switch (year)
            {
                case "2015": return "12.0";
                case "2016": return "13.0";
                case "2017": return "14.0";
                case "2018": return "15.0";
                case "2019": return "16.0";
                case "2020": return "17.0";
                case "2021": return "18.0";
                case "2022": return "19.0";
                case "2023": return "20.0";
                default: return string.Empty;
            }
        }
    }
}
