/*
 * Builds one lazily created settings object whose values all come from the assembly's product
 * name, whose last four characters give the host release year. The constructor sets up a Serilog
 * logger that writes to a daily rolling file and to CloudWatch. It maps the year to a host
 * version, reads the host's install folder from the machine registry, and derives the bundle,
 * plug-in, temp and registry paths. The install-time members then use those paths to copy plug-in
 * files into the versioned bundle folder, add or remove this year's entry in the bundle manifest,
 * clear temp and old plug-in folders, and work out the update feed from per-user registry values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Xml;
using Amazon;
using Amazon.CloudWatchLogs;
using Microsoft.Win32;
using Serilog.Sinks.AwsCloudWatch;
using BelnoTro.Sherlock.Properties;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Json;

namespace BelnoTro.Sherlock
{
    // ReSharper disable once InconsistentNaming
    public sealed class Config
    {
        /// <summary>
        /// The default Lazy mode runs the constructor at most once, even when several threads touch
        /// Instance first. If the constructor throws, the exception is cached and rethrown on every
        /// later read of Instance.
        /// </summary>
        private static readonly Lazy<Config> lazy =
            new Lazy<Config>(() => new Config());

        public static Config Instance { get { return lazy.Value; } }

        private Config()
        {
            var codeBaseAssembly = Assembly.GetExecutingAssembly();
            var productAttribute =
                (AssemblyProductAttribute)
                Attribute.GetCustomAttribute(codeBaseAssembly, typeof(AssemblyProductAttribute), false);
            SherlockProductName = productAttribute.Product;
            SherlockAssemblyVersion = codeBaseAssembly.GetName().Version.ToString();
            // A product name ending in "2023" gives NavisYear "2023". The name must be at least
            // four characters long, or Substring throws.
            NavisYear = SherlockProductName.Substring(SherlockProductName.Length - 4, 4);

            // SpecialFolder.ApplicationData is the current user's roaming folder, so every folder
            // built from it here is per user.
            var roamingAppDataFolder =
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            SherlockYearSpecificAppDataFolder = Path.Combine(roamingAppDataFolder, "BelnoTro", "Sherlock" + NavisYear);

            // With Information as the minimum level, the Logger.Debug calls in
            // GetSherlockInstallFolder and CleanOldTempFolders never reach any sink.
            var loggerConfig = new LoggerConfiguration()
                .MinimumLevel.Information();
            loggerConfig
                .Enrich.WithProperty("SherlockVersion", SherlockAssemblyVersion)
                .Enrich.WithProperty("NavisworksYear", NavisYear)
                .Enrich.WithProperty("OsVersion", Environment.OSVersion)
                .Enrich.WithProperty("MachineName", Environment.MachineName)
                .Enrich.WithProperty("MachineUser", Environment.UserName)
                .Enrich.FromLogContext();

            // A sink setup error is held until the logger exists. It can then be logged through
            // any sink added before the failure, and construction goes on.
            Exception loggingSetupException = null;
            try
            {
                // The Async wrapper moves file writes to a background thread. With shared:true,
                // several processes can append to the same file, and {Date} starts a new file each
                // day.
                loggerConfig.WriteTo.Async(
                    a => a.RollingFile(Path.Combine(SherlockYearSpecificAppDataFolder, "log-{Date}.txt"),
                        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level}] {Message}{NewLine}{Exception}",
                        shared: true));

                {
                    var logGroup = "/sherlock/ga/logs";
                    loggerConfig.Enrich.WithProperty("Environment", "ga");

                    // Events are sent in batches of up to 100 every 10 seconds, with at most
                    // 10,000 waiting in the queue and 5 retries. The log group is created if it is
                    // missing.
                    var cwOptions = new CloudWatchSinkOptions();
                    cwOptions.LogGroupName = logGroup;
                    cwOptions.TextFormatter = new JsonFormatter();
                    cwOptions.MinimumLogEventLevel = LogEventLevel.Information;
                    cwOptions.BatchSizeLimit = 100;
                    cwOptions.QueueSizeLimit = 10000;
                    cwOptions.Period = TimeSpan.FromSeconds(10);
                    cwOptions.CreateLogGroup = true;
                    cwOptions.LogStreamNameProvider = new DefaultLogStreamProvider();
                    cwOptions.RetryAttempts = 5;

                    // The client takes its keys from the env resource class and sends to the US
                    // East (Ohio) region.
                    var client = new AmazonCloudWatchLogsClient(env.aws_logging_access_key,
                        env.aws_logging_secret_key, RegionEndpoint.USEast2);

                    loggerConfig.WriteTo.AmazonCloudWatch(cwOptions, client);
                }
            }
            catch (Exception e)
            {
                loggingSetupException = e;
            }

            // If a sink step threw, the logger still holds every sink registered before the
            // exception.
            Logger = loggerConfig.CreateLogger();

            if (loggingSetupException != null)
                Logger.Error(loggingSetupException, "Failed to create a logger sink");

            // An unknown year is logged as fatal, and the logger is disposed so the buffered sinks
            // flush before the throw. The exception reaches whoever first reads Instance.
            NavisVersionNumberString = GetNavisVersionFromYear(NavisYear);
            if (string.IsNullOrWhiteSpace(NavisVersionNumberString))
            {
                Logger.Fatal("Unknown Navisworks version number");
                Logger.Dispose();
                throw new ArgumentException("Unknown Navisworks version number");
            }

            // For "2023" the string is "20.0" and the number is 20. The number names the plug-in
            // subfolder (v20), the manifest series (Nw20) and the process major version checked in
            // GetRunningNavisworksProcesses.
            NavisVersionNumber = GetNavisVersionNumberFromYear(NavisYear);
            if (NavisVersionNumber == 0)
            {
                throw new ArgumentException("Failed to parse Navis version number: " + NavisVersionNumberString);
            } 
            
            
            NavisPluginsFolder = Path.Combine(roamingAppDataFolder, "Autodesk", "ApplicationPlugins");

            // Path.Combine is used here only to join registry subkey names with backslashes.
            var x64NavisRegPath = Path.Combine("SOFTWARE", "Autodesk", "Navisworks Manage x64", NavisVersionNumberString,
                "Location");
            var x32NavisRegPath = Path.Combine("SOFTWARE", "Autodesk", "Navisworks Manage", NavisVersionNumberString,
                "Location");

            
            // The x64 product key is tried first and the 32-bit one second. If neither key gives a
            // Path value, NavisInstallFolder ends up as an empty string, not null.
            using (var navisLocKey = Registry.LocalMachine.OpenSubKey(x64NavisRegPath))
            {
                var navisInstallFolder = navisLocKey?.GetValue("Path") as string;
                if (navisInstallFolder == null)
                {
                    using (var navisLocKey32 = Registry.LocalMachine.OpenSubKey(x32NavisRegPath))
                    {
                        navisInstallFolder = navisLocKey32?.GetValue("Path") as string;
                    }
                }

                NavisInstallFolder = navisInstallFolder ?? string.Empty;
            }

            SherlockCommonAppDataFolder = Path.Combine(roamingAppDataFolder, "BelnoTro", "Sherlock");
            SherlockBundleFolder = Path.Combine(NavisPluginsFolder, "BelnoTro.Sherlock.bundle");
            OldAppDataBasedPluginFolderPath = Path.Combine(roamingAppDataFolder, "Autodesk Navisworks Manage " + NavisYear,
                "Plugins", "BelnoTro.Sherlock");

            SherlockBundleContentsFolder = Path.Combine(SherlockBundleFolder, "Contents");
            // For version 20 this gives ...\BelnoTro.Sherlock.bundle\Contents\v20, one subfolder
            // per host version inside the shared bundle.
            SherlockPluginsFolder =
                Path.Combine(SherlockBundleContentsFolder, $"v{NavisVersionNumber}");

            // CleanOldTempFolders deletes temp subfolders whose names contain this designation,
            // for example any name containing "BelnoTroSherlock2023".
            SherlockTempFolderDesignation = "BelnoTroSherlock" + NavisYear;
            SherlockTempFolderRoot = Path.GetTempPath();

            SherlockHkcuCommonRegistryKeyPath = Path.Combine("SOFTWARE", "BelnoTro", "Sherlock");
            SherlockHkcuYearSpecificRegistryKeyPath = Path.Combine("SOFTWARE", "BelnoTro", "Sherlock" + NavisYear);

            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(SherlockCommonAppDataFolder);
            Directory.CreateDirectory(SherlockYearSpecificAppDataFolder);
        }

        public Logger Logger { get; }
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
        /// These three properties read the registry again on every access, so values written by
        /// Finalizer.UpdateRegistryKeys take effect at once. ReleaseLocation also makes a network
        /// request on each read.
        /// </summary>
        public string SherlockInstallFolder => GetSherlockInstallFolder();
        public string SherlockRegistryVersion => GetSherlockVersionNumberString();
        public string ReleaseLocation => GetReleaseLocationUrl();

        /// <summary>
        /// Returns null when the per-user InstallFolder value is missing or blank. Otherwise it
        /// returns the registry folder, unless a sibling folder named vNext exists, in which case
        /// it returns that. For example, ...\app-1.2.3 is swapped for ...\vNext when that folder
        /// exists. Callers pass the result to Path.Combine, which throws on null; their catch
        /// blocks log the error.
        /// </summary>
        private string GetSherlockInstallFolder()
        {
            var sherlockInstallFolder = string.Empty;
            using (var sherlockInstallFolderKey = Registry.CurrentUser.OpenSubKey(SherlockHkcuYearSpecificRegistryKeyPath))
            {
                sherlockInstallFolder = sherlockInstallFolderKey?.GetValue("InstallFolder") as string ?? string.Empty;
            }

            if (string.IsNullOrWhiteSpace(sherlockInstallFolder))
            {
                Logger.Debug("Could not get registry value of {Key} located at {KeyPath}", SherlockHkcuYearSpecificRegistryKeyPath,
                    "InstallFolder");
                return null;
            }

            var devFolder = Path.GetFullPath(Path.Combine(sherlockInstallFolder, "..\\vNext")) ?? string.Empty;
            if (Directory.Exists(devFolder))
            {
                // it's a dev install
                sherlockInstallFolder = devFolder;
            }

            return sherlockInstallFolder;
        }

        /// <summary>
        /// Returns an empty string when either the key or the CurrentVersion value is missing.
        /// </summary>
        private string GetSherlockVersionNumberString()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(SherlockHkcuYearSpecificRegistryKeyPath))
            {
                return key?.GetValue("CurrentVersion") as string ?? string.Empty;
            }
        }

        /// <summary>
        /// A ReleaseLocation value that is an absolute file URI to an existing folder is returned
        /// as it is, with no track suffix and no RELEASES check. In every other case the registry
        /// value or the default base is used. The lowercased UpdateTrack is appended as an extra
        /// path segment unless it is blank or "Stable". That location is used only if its RELEASES
        /// file answers OK; otherwise the default base is returned, even when the registry named
        /// another web location.
        /// </summary>
        private string GetReleaseLocationUrl()
        {
            // Check the registry to see if the user has changed where to look for the releases file
            var releaseLocationFromRegistry = string.Empty;
            var updateTrack = string.Empty;
            using (var key = Registry.CurrentUser.OpenSubKey(SherlockHkcuYearSpecificRegistryKeyPath))
            {
                releaseLocationFromRegistry = key?.GetValue("ReleaseLocation") as string;
                updateTrack = key?.GetValue("UpdateTrack") as string;
            }

            // Uri.TryCreate returns false for null, so a missing registry value skips this block.
            if (Uri.TryCreate(releaseLocationFromRegistry, UriKind.Absolute, out var uri) && uri.IsFile)
            {
                if (Directory.Exists(uri.LocalPath))
                {
                    Logger.Information("Release URI is pointing to a local folder {uri}", releaseLocationFromRegistry);
                    return releaseLocationFromRegistry;
                }

                Logger.Information("Release URI is pointing to a non-existent local folder {uri}",
                    releaseLocationFromRegistry);
                releaseLocationFromRegistry = string.Empty;
            }

            // If there is no release location specified in the registry, fall back to the default release location
            var releaseBaseLocation = "https://releases.example/sherlock/releases/BelnoTroSherlock" + NavisYear + "/";
            if (string.IsNullOrWhiteSpace(releaseLocationFromRegistry))
            {
                releaseLocationFromRegistry = releaseBaseLocation;
                Logger.Information("Falling back to default release URI {uri}", releaseLocationFromRegistry);
            }

            var uriWithUpdateTrack = new UriBuilder(releaseLocationFromRegistry);
            // For example, an UpdateTrack of "Beta" adds a "beta" segment to the path, while
            // "Stable" leaves the base unchanged.
            if (!string.IsNullOrWhiteSpace(updateTrack) && updateTrack != "Stable") uriWithUpdateTrack.Path = uriWithUpdateTrack.Path.TrimEnd('/') + $"/{updateTrack.ToLower()}";
            var updateTrackReleaseLocation = uriWithUpdateTrack.Uri;

            if (CheckForReleasesFile(updateTrackReleaseLocation))
            {
                Logger.Information("Validated update track URI {uri}", updateTrackReleaseLocation.AbsoluteUri);
                return updateTrackReleaseLocation.AbsoluteUri;
            }

            Logger.Information("Falling back to stable URI {uri}", releaseBaseLocation);
            return releaseBaseLocation;
        }

        /// <summary>
        /// The process count covers only instances of this host version. Folder deletion failures
        /// are logged at Debug level, which the Information minimum drops.
        /// </summary>
        public void CleanOldTempFolders()
        {
            // only delete the directories when at most one Navisworks instance is running
            if (GetRunningNavisworksProcesses().Count <= 1)
            {
                var tempDirInfo = new DirectoryInfo(SherlockTempFolderRoot);
                foreach (var dir in tempDirInfo.GetDirectories())
                {
                    if (!dir.Name.Contains(SherlockTempFolderDesignation)) continue;
                    try
                    {
                        // the arg is recursive:true
                        Directory.Delete(dir.FullName, true);
                        Logger.Information("Deleted directory {Directory}", dir.FullName);
                    }
                    catch (Exception e)
                    {
                        Logger.Debug(e, "Failed to delete directory {Directory}", dir.FullName);
                    }
                }
            }
        }

        /// <summary>
        /// A failure is logged and not rethrown, so install, update and uninstall carry on.
        /// </summary>
        public void RemoveOldAppDataBasedPluginFolderIfExists()
        {
            try
            {
                if (Directory.Exists(OldAppDataBasedPluginFolderPath))
                    Directory.Delete(OldAppDataBasedPluginFolderPath, true);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to delete old appdata based plugin folder");
            }
        }

        private string PathToBundlePackageContents => Path.Combine(SherlockBundleFolder, "PackageContents.xml");

        /// <summary>
        /// For 2023 this is "2023 parts". Each year owns one Components element, which lets several
        /// host years share one bundle manifest.
        /// </summary>
        private string PackageContentsNodeDescription => NavisYear + " parts";

        /// <summary>
        /// Returns silently when the manifest or this year's entry is missing. RemoveChild on the
        /// root works because the XPath only matches Components elements that are direct children
        /// of ApplicationPackage.
        /// </summary>
        public void DeregisterFromPackageContents()
        {
            if (!File.Exists(PathToBundlePackageContents))
                return;

            try
            {
                // open the package contents file
                var doc = new XmlDocument {PreserveWhitespace = true};
                // PreserveWhitespace keeps the manifest's existing layout when it is saved back.
                doc.Load(PathToBundlePackageContents);

                // get our entry
                var node = doc.DocumentElement.SelectSingleNode($"/ApplicationPackage/Components[@Description='{PackageContentsNodeDescription}']");
                if (node == null) return;

                // remove the entry            
                doc.DocumentElement.RemoveChild(node);

                // save it back
                doc.Save(PathToBundlePackageContents);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to remove entry from PackageContents");
            }
        }

        /// <summary>
        /// Loads the bundle manifest if it exists, or the template PackageContents.xml from the
        /// install folder if not. It then replaces or adds this year's Components element and saves
        /// to the bundle path. Saving needs the bundle folder to exist, which
        /// CopyFilesToNavisworksPluginFolder creates, so Finalizer calls that method first. An
        /// XmlException on save is logged by the inner catch; any other failure is logged by the
        /// outer one.
        /// </summary>
        public void RegisterWithPackageContents()
        {
            try
            {
                // open the package contents file
                var doc = new XmlDocument {PreserveWhitespace = true};
                try
                {
                    // load our file if it already exists
                    doc.Load(PathToBundlePackageContents);
                }
                catch (FileNotFoundException)
                {
                    // otherwise load the external file
                    doc.Load(Path.Combine(SherlockInstallFolder, "PackageContents.xml"));
                }

                // For version 20 this pins SeriesMin and SeriesMax to "Nw20" and points ModuleName
                // at ./Contents/v20/BelnoTro.Sherlock.dll, matching SherlockPluginsFolder.
                var innerText =
                    $"\r\n" +
                    $"  <RuntimeRequirements OS=\"Win64\" Platform=\"NAVMAN\" SeriesMin=\"Nw{NavisVersionNumber}\" SeriesMax=\"Nw{NavisVersionNumber}\" />\r\n" +
                    $"  <ComponentEntry AppType=\"ManagedPlugin\" ModuleName=\"./Contents/v{NavisVersionNumber}/BelnoTro.Sherlock.dll\" />\r\n";

                var node = doc.DocumentElement
                    .SelectSingleNode($"/ApplicationPackage/Components[@Description='{PackageContentsNodeDescription}']");
                if (node == null)
                {
                    // get the application node
                    var appNode = doc.DocumentElement.SelectSingleNode("/ApplicationPackage");

                    // create a new node
                    var newNode = doc.CreateElement("Components");
                    newNode.SetAttribute("Description", PackageContentsNodeDescription);
                    newNode.InnerXml = innerText;

                    // add the new node
                    appNode.AppendChild(newNode);
                }
                else
                {
                    // update the node
                    node.InnerXml = innerText;
                }

                try
                {
                    // save it back
                    doc.Save(PathToBundlePackageContents);
                }
                catch (XmlException e)
                {
                    Logger.Error(e, "Failed to write PackageContents.xml");
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed for some reason.");
            }
        }

        /// <summary>
        /// Copies a fixed list of assemblies from the install folder into the versioned plug-in
        /// folder, overwriting existing files. Each failure is logged and the loop continues, so
        /// one missing file does not stop the others from being copied.
        /// </summary>
        public void CopyFilesToNavisworksPluginFolder()
        {
            try
            {
                Directory.CreateDirectory(SherlockPluginsFolder);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to create Sherlock plugin folder at {Directory}", SherlockPluginsFolder);
            }

            var filesToCopy = new[]
            {
                "BelnoTro.Sherlock.dll"
                , "Serilog.dll"
                , "Serilog.Sinks.Async.dll"
                , "Serilog.Sinks.File.dll"
                , "Serilog.Sinks.PeriodicBatching.dll"
                , "Serilog.Sinks.RollingFile.dll"
                , "AWSSDK.Core.dll"
                , "AWSSDK.CloudWatchLogs.dll"
                , "Serilog.Sinks.AwsCloudWatch.dll"
                , "Newtonsoft.Json.dll"
            };

            foreach (var fileName in filesToCopy)
            {
                try
                {
                    File.Copy(Path.Combine(SherlockInstallFolder, fileName), Path.Combine(SherlockPluginsFolder, fileName), true);
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Failed to copy {FileName} from {Directory} to Sherlock plugin folder", fileName, SherlockInstallFolder);
                }
            }
        }

        /// <summary>
        /// Only processes named "roamer" whose main module's file major version equals
        /// NavisVersionNumber are counted, so instances of other host years are ignored.
        /// </summary>
        public List<Process> GetRunningNavisworksProcesses()
        {
            var namedRoamersProcessList = Process.GetProcessesByName("roamer");
            var processList = new List<Process>();

            for (var i = 0; i < namedRoamersProcessList.Length; i++)
            {
                try
                {
                    if (namedRoamersProcessList[i].MainModule.FileVersionInfo.FileMajorPart == NavisVersionNumber)
                    {
                        processList.Add(namedRoamersProcessList[i]);
                    }
                }
                catch (Exception e) when (e is System.ComponentModel.Win32Exception || e is InvalidOperationException)
                {
                    // A process that has exited, or whose modules can't be read, is not counted.
                }
            }

            return processList;
        }

        /// <summary>
        /// Appends a RELEASES segment and requests it through the system proxy with the default
        /// credentials. A status other than OK, or any exception, gives false; GetResponse throws
        /// for error statuses, and that exception is logged.
        /// </summary>
        private bool CheckForReleasesFile(Uri uriToCheck)
        {
            var uriBuilder = new UriBuilder(uriToCheck);
            uriBuilder.Path = uriBuilder.Path.TrimEnd('/') + "/RELEASES";

            var request = (HttpWebRequest) WebRequest.Create(uriBuilder.Uri);
            var proxy = WebRequest.GetSystemWebProxy();
            proxy.Credentials = CredentialCache.DefaultCredentials;
            request.Proxy = proxy;
            try
            {
                using (var response = (HttpWebResponse) request.GetResponse())
                    return response.StatusCode == HttpStatusCode.OK;
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to get response from update server at URI {uri}", request.RequestUri);
            }

            return false;
        }

        /// <summary>
        /// This table and GetNavisVersionNumberFromYear must list the same years. An unknown year
        /// returns an empty string.
        /// </summary>
        private string GetNavisVersionFromYear(string year)
        {
            switch (year)
            {
                case "2015":
                    return "12.0";
                case "2016":
                    return "13.0";
                case "2017":
                    return "14.0";
                case "2018":
                    return "15.0";
                case "2019":
                    return "16.0";
                case "2020":
                    return "17.0";
                case "2021":
                    return "18.0";
                case "2022":
                    return "19.0";
                case "2023":
                    return "20.0";
                case "2024":
                    return "21.0";
                case "2025":
                    return "22.0";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// An unknown year returns 0.
        /// </summary>
        private int GetNavisVersionNumberFromYear(string year)
        {
            switch (year)
            {
                case "2015":
                    return 12;
                case "2016":
                    return 13;
                case "2017":
                    return 14;
                case "2018":
                    return 15;
                case "2019":
                    return 16;
                case "2020":
                    return 17;
                case "2021":
                    return 18;
                case "2022":
                    return 19;
                case "2023":
                    return 20;
                case "2024":
                    return 21;
                case "2025":
                    return 22;
                default:
                    return 0;
            }
        }
    }
}
