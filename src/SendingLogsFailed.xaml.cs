/*
 * Shows the error text in a modal window through a small view model whose Error property the XAML
 * binds to.
 */
using System.Windows;

namespace BelnoTro.Sherlock
{
    public partial class SendingLogsFailed
    {
        public SendingLogsFailed(string error)
        {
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
