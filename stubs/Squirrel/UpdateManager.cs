/*
 * Stand-in for Squirrel's UpdateManager: only what the finalizer calls. Squirrel runs the exe from
 * <root>/app-<version>/, so the root is the parent of the folder that holds the running exe.
 */
using System;
using System.IO;
using System.Reflection;

namespace Squirrel
{
    public class UpdateManager : IDisposable
    {
        public UpdateManager(string urlOrPath)
        {
            var exeFolder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            RootAppDirectory = Path.GetDirectoryName(exeFolder);
        }

        public string RootAppDirectory { get; }

        public void Dispose()
        {
        }
    }
}
