/*
 * Shows the install-success window for the configured year. It can launch Roamer.exe from the
 * host's install folder, or just close, and both buttons set DialogResult to true.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace BelnoTro.Sherlock
{
    /// <summary>
    /// Interaction logic for InstallSuccessfull.xaml
    /// </summary>
    public partial class InstallSuccessfull
    {
        private readonly Config config;

        public InstallSuccessfull(Config config)
        {
            this.config = config;
            InitializeComponent();
            text.Content = "BelnoTro Sherlock " + config.NavisYear + " has been sucessfully installed!";
        }

        private void StartNavisworks(object sender, RoutedEventArgs e)
        {
            // When NavisInstallFolder is empty, Path.Combine leaves only the file name
            // "Roamer.exe".
            Process.Start(Path.Combine(config.NavisInstallFolder, "Roamer.exe"));
            DialogResult = true;
            Close();
        }

        private void CloseWindow(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
