/*
 * Runs the finishing step that matches what the installer reports (first install, update or
 * uninstall), then shows a success window on the first run after install. A failure in event
 * handling is logged as fatal and shown in a failure window, and the success window is still tried
 * afterwards. The logger is disposed last.
 */
using BelnoTro.Sherlock.Installer;
using Squirrel;
using System;

namespace BelnoTro.Sherlock.Installer
{
    public class Program
    {
        /// <summary>
        /// WPF windows need a single-threaded apartment thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                bool firstRun = false;

                try
                {
                    using (var mgr = new UpdateManager(string.Empty))
                    {
                        // Each lifecycle callback builds a new Finalizer from the reported
                        // version. The first-run callback only sets a flag, so the success window
                        // opens after the update manager is disposed.
                        SquirrelAwareApp.HandleEvents(
                           onInitialInstall: v => new Finalizer(v, mgr, Config.Instance).Install(),
                           onAppUpdate: v => new Finalizer(v, mgr, Config.Instance).Update(),
                           onAppUninstall: v => new Finalizer(v, mgr, Config.Instance).Uninstall(),
                           onFirstRun: () => firstRun = true);
                    }
                }
                catch (Exception ex)
                {
                    Config.Instance.Logger.Fatal(ex, "Failed to execute installation finalizer");

                    ShowFailedWindow(ex.ToString());
                }

                // This is a separate try block, so a broken success window is only logged as an
                // error and not reported as a failed install.
                try
                {
                    if (firstRun)
                    {
                        Config.Instance.Logger.Information("Install success window shown");

                        ShowInstalledWindow();
                    }
                }
                catch (Exception ex)
                {
                    Config.Instance.Logger.Error(ex, "Failed to show installed window");
                }

                Config.Instance.Logger.Dispose();
            }
            catch (Exception e)
            {
                ShowFailedWindow(e.ToString());
            }
        }

        static void ShowInstalledWindow()
        {
            var win = new InstallSuccessfull(Config.Instance);
            win.ShowDialog();
        }

        static void ShowFailedWindow(string error)
        {
            var win = new InstallFailed(error);
            win.ShowDialog();
        }

    }
}
