/*
 * Shows the combined error text through XAML bound to an ErrorViewModel, and closes with a true
 * dialog result.
 */
using System.Windows;
using Label = System.Windows.Controls.Label;

namespace BelnoTro.Sherlock
{
    /// <summary>
    /// Interaction logic for SendingLogsFailed.xaml
    /// </summary>
    public partial class SendingLogsFailed : Window
    {
        public SendingLogsFailed(string error)
        {
            // The view model is set before InitializeComponent so the bindings to Error resolve
            // when the window loads.
            DataContext = new ErrorViewModel(error);
            InitializeComponent();
        }
        private void CloseWindow(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }

    public class ErrorViewModel
    {
        public ErrorViewModel(string error)
        {
            Error = error;
        }

        public string Error { get; }
    }
}
