/*
 * Runs as the Squirrel-aware entry point. It builds Config, routes install, update and uninstall
 * events to a new Finalizer, and shows a success window only on the first run. A failure while
 * handling events shows the failure window; a failure in the Config constructor shows it without
 * any logging.
 */
using System;
using Squirrel;

namespace BelnoTro.Sherlock.Installer
{
    public class Program
    {
        // Only ONE program should manage registrations in the registry
        // The program is a Squirrel-Aware executable here.
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                var config = new Config();
                bool firstRun = false;
                try
                {
                    using UpdateManager mgr = new(string.Empty);
                    SquirrelAwareApp.HandleEvents(
                       onInitialInstall: v => new Finalizer(v, mgr, config).Install(),
                       onAppUpdate: v => new Finalizer(v, mgr, config).Update(),
                       onAppUninstall: v => new Finalizer(v, mgr, config).Uninstall(),
                       onFirstRun: () => firstRun = true
                    );
                }
                catch (Exception ex)
                {
                    config.Logger.Fatal(ex, "Failed to execute installation finalizer");
                    ShowFailedWindow(ex.ToString());
                }

                //only show installed window on the first install
                try
                {
                    // firstRun is set only by the onFirstRun callback during HandleEvents above.
                    if (firstRun)
                    {
                        config.Logger.Information("Install success window shown");
                        ShowInstalledWindow(config);
                    }
                }
                catch (Exception ex)
                {
                    config.Logger.Error(ex, "Failed to show installed window");
                }

                // Disposing the logger flushes queued events from the async and batching sinks
                // before the process ends.
                config.Logger.Dispose();
            }
            catch (Exception e)
            {
                ShowFailedWindow(e.ToString());
            }
        }

        private static void ShowInstalledWindow(Config config)
        {
            InstallSuccessfull win = new(config);
            win.ShowDialog();
        }

        private static void ShowFailedWindow(string error)
        {
            InstallFailed win = new(error);
            win.ShowDialog();
        }
    }
}
