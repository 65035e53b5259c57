/*
 * Runs the install, update and uninstall steps for one release, using Squirrel's root directory
 * and the version to find the release folder app-x.y.z. Install and Update differ only in the
 * extra registry flag they write. Both write the per-user registry values first, so
 * Config.SherlockInstallFolder already points at the new release folder when files are copied and
 * the manifest entry is written. Uninstall removes the registry key, the manifest entry and the
 * versioned plug-in folder. It deletes the bundle folder only when no other version's content
 * remains.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using Microsoft.Win32;
using Squirrel;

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

            InstallFolder = Path.Combine(RootAppDirectory, "app-" + CurrentVersion.ToString(3));
        }

        public string InstallFolder { get; private set; }

        public void Install()
        {
            var additionalKeys = new Dictionary<string, string>
            {
                {"AcceptedLicense", "0"}
            };
            // The registry is written first because Config.SherlockInstallFolder reads
            // InstallFolder from it during the copy and manifest steps below.
            UpdateRegistryKeys(additionalKeys);

            Config.RemoveOldAppDataBasedPluginFolderIfExists();
            // Copying runs before RegisterWithPackageContents because it creates the bundle folder
            // that the manifest save needs.
            Config.CopyFilesToNavisworksPluginFolder();

            Config.RegisterWithPackageContents();
        }

        public void Update()
        {
            var additionalKeys = new Dictionary<string, string>
            {
                {"ShowUpdateBanner", "1"}
            };
            UpdateRegistryKeys(additionalKeys);

            Config.RemoveOldAppDataBasedPluginFolderIfExists();
            Config.CopyFilesToNavisworksPluginFolder();

            Config.RegisterWithPackageContents();
        }

        public void Uninstall()
        {
            // Uninstall has no catch, so an exception here or in a later Directory call stops
            // every remaining step.
            Registry.CurrentUser.DeleteSubKeyTree(Config.SherlockHkcuYearSpecificRegistryKeyPath);

            Config.DeregisterFromPackageContents();

            Directory.Delete(Config.SherlockPluginsFolder, true);

            // if there are no files left, delete the rest of the bundle
            if (!Directory.EnumerateFileSystemEntries(Config.SherlockBundleContentsFolder).Any())
            {
                // Contents is empty only when no other host year still has its vN folder there, so
                // the shared bundle and its manifest go only with the last year.
                Directory.Delete(Config.SherlockBundleFolder, true);
            }

            Config.RemoveOldAppDataBasedPluginFolderIfExists();

            // Remove any Sherlock temp dirs
            Config.CleanOldTempFolders();
        }

        /// <summary>
        /// CreateSubKey opens the key if it already exists, so repeated installs overwrite the
        /// values. Failures are logged as fatal and not rethrown, so the caller's remaining steps
        /// still run.
        /// </summary>
        private void UpdateRegistryKeys(Dictionary<string, string> additionalKeys)
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(Config.SherlockHkcuYearSpecificRegistryKeyPath))
                {
                    key.SetValue("RootAppFolder", RootAppDirectory);
                    key.SetValue("InstallFolder", InstallFolder);
                    key.SetValue("CurrentVersion", CurrentVersion.ToString(3));

                    foreach (var additionalKey in additionalKeys)
                    {
                        key.SetValue(additionalKey.Key, additionalKey.Value);
                    }
                }
            }
            catch (SecurityException e)
            {
                Config.Logger.Fatal(e, "Insufficient permissions to create Sherlock registry key");
            }
            catch (System.Exception e)
            {
                Config.Logger.Fatal(e, "Failed To create sherlock registry key");
            }
        }
    }
}
