/*
 * Confirms the install for the installed year after a first run and can start the host application
 * from NavisInstallFolder before closing.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Label = System.Windows.Controls.Label;

namespace BelnoTro.Sherlock
{
    /// <summary>
    /// Interaction logic for InstallSuccessfull.xaml
    /// </summary>
    public partial class InstallSuccessfull : Window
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
            // When no install folder was found in the registry, NavisInstallFolder is empty and
            // the combined path is just Roamer.exe.
            System.Diagnostics.Process.Start(Path.Combine(config.NavisInstallFolder, "Roamer.exe"));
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
