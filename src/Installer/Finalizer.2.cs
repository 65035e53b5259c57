/*
 * Carries out the installer work for one version. It computes the versioned install folder under
 * the app root and writes the year-specific registry values, then has Config copy the plugin files
 * and register the bundle manifest entry; on uninstall it removes these. Install and Update differ
 * only in the extra registry value they set.
 */
using Squirrel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace BelnoTro.Sherlock.Installer
{
    public class Finalizer
    {
        private readonly Config Config;
        private readonly Version CurrentVersion;
        private readonly string RootAppDirectory;
        public Finalizer(Version v, UpdateManager mgr, Config config)
        {
            Config = config;
            CurrentVersion = v;
            RootAppDirectory = mgr.RootAppDirectory;
            // ToString(3) keeps major, minor and build, so version 1.2.3 gives app-1.2.3 under the
            // root directory.
            InstallFolder = Path.Combine(RootAppDirectory, "app-" + CurrentVersion.ToString(3));
        }

        public string InstallFolder { get; private set; }

        public void Install()
        {
            //special keys for install
            var userHasNotAcceptedEula = new Dictionary<string, string>()
            {
                { SherlockYearSpecificRegistryKeyNames.AcceptedLicense, "0" }
            };
            // Registry values come first because the copy and registration steps read
            // SherlockInstallFolder, which returns the InstallFolder value written here.
            UpdateRegistryKeys(userHasNotAcceptedEula);

            //Complete install tasks
            Config.RemoveOldAppDataBasedPluginFolderIfExists();
            // Copying creates the bundle's Contents folder tree before RegisterWithPackageContents
            // loads the manifest from the bundle folder.
            Config.CopyFilesToNavisworksPluginFolder();
            Config.RegisterWithPackageContents();
        }

        public void Update()
        {
            //special keys for update
            var showUpdateBannerOnNextRun = new Dictionary<string, string>()
            {
                { SherlockYearSpecificRegistryKeyNames.ShowUpdateBanner, "1" }
            };
            // The extra value is written as "1" so the banner shows on the next run.
            UpdateRegistryKeys(showUpdateBannerOnNextRun);

            //Complete install tasks
            Config.RemoveOldAppDataBasedPluginFolderIfExists();
            Config.CopyFilesToNavisworksPluginFolder();
            Config.RegisterWithPackageContents();
        }

        public void Uninstall()
        {
            // DeleteSubKeyTree throws when the key does not exist, which stops the remaining
            // uninstall steps.
            Registry.CurrentUser.DeleteSubKeyTree(Config.SherlockHkcuYearSpecificRegistryKeyPath);
            Config.DeregisterFromPackageContents();
            Directory.Delete(Config.SherlockPluginsFolder, true);
            // The bundle folder is removed only when no other year's version folder or any other
            // entry remains under Contents.
            if (!Directory.EnumerateFileSystemEntries(Config.SherlockBundleContentsFolder).Any())
            {
                Directory.Delete(Config.SherlockBundleFolder, true);
            }
            Config.RemoveOldAppDataBasedPluginFolderIfExists();
            Config.CleanOldTempFolders();
        }

        /// <summary>
        /// Always writes the root folder, install folder and version; failures are logged as fatal
        /// but not rethrown, so the caller continues with the file steps.
        /// </summary>
        private void UpdateRegistryKeys(Dictionary<string, string> additionalKeys)
        {
            try
            {
                //create registry key containing install path
                using RegistryKey key = Registry.CurrentUser.CreateSubKey(Config.SherlockHkcuYearSpecificRegistryKeyPath);
                key.SetValue(SherlockYearSpecificRegistryKeyNames.RootAppFolder, RootAppDirectory);
                key.SetValue(SherlockYearSpecificRegistryKeyNames.InstallFolder, InstallFolder);
                key.SetValue(SherlockYearSpecificRegistryKeyNames.CurrentVersion, CurrentVersion.ToString(3));
                foreach (var item in additionalKeys)
                {
                    key.SetValue(item.Key, item.Value);
                }
            }
            catch (System.Security.SecurityException ex)
            {
                Config.Logger.Fatal(ex, "Insufficient permissions to create Sherlock registry key");
            }
            catch (Exception ex)
            {
                Config.Logger.Fatal(ex, "Failed To create sherlock registry key");
            }
        }
    }
}
