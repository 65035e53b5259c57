/*
 * Stand-in for Squirrel's SquirrelAwareApp: reads the event that Squirrel passes on the command
 * line and calls the matching callback. Exceptions from a callback reach the caller, and the
 * process is left running so that the caller can finish.
 */
using System;

namespace Squirrel
{
    public static class SquirrelAwareApp
    {
        public static void HandleEvents(
            Action<Version> onInitialInstall = null,
            Action<Version> onAppUpdate = null,
            Action<Version> onAppUninstall = null,
            Action onFirstRun = null)
        {
            var args = Environment.GetCommandLineArgs();
            if (args.Length < 2) return;

            if (args[1] == "--squirrel-firstrun")
            {
                onFirstRun?.Invoke();
                return;
            }

            if (args.Length < 3) return;
            Action<Version> callback;
            switch (args[1])
            {
                case "--squirrel-install":
                    callback = onInitialInstall;
                    break;
                case "--squirrel-updated":
                    callback = onAppUpdate;
                    break;
                case "--squirrel-uninstall":
                    callback = onAppUninstall;
                    break;
                default:
                    return;
            }

            callback?.Invoke(Version.Parse(args[2]));
        }
    }
}
