/*
 * Shows the failure window. It keeps the error text and binds an email field to its own Email
 * property. On the send action it emails the error lines and that address through a Postmark
 * template, then closes. Any failure while sending opens a SendingLogsFailed window with the
 * stored error followed by the extra detail.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PostmarkDotNet;

namespace BelnoTro.Sherlock
{
    /// <summary>
    /// Interaction logic for InstallFailed.xaml
    /// </summary>
    public partial class InstallFailed : Window
    {
        private readonly string error;
        public string Email { get; set; }
        /// <summary>
        /// Creat instance of install failed window
        /// </summary>
        public InstallFailed(string error)
        {
            this.error = error;
            Email = "";
            // DataContext is set to the window before InitializeComponent so the XAML bindings to
            // Email resolve against this instance.
            DataContext = this;
            InitializeComponent();
            text.Content = "BelnoTro Sherlock failed to install";
        }

        /// <summary>
        /// A blank email keeps the window open with a prompt; otherwise the finally block closes
        /// the window whether the send succeeded, failed or threw.
        /// </summary>
        private async void SendLogs(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(Email))
            {
                MessageBox.Show("Please fill in an email address so we can contact you with a solution", "Email Address");
                return;
            }
            try
            {
                PostmarkResponse response = await SendEmail();
                // A null response means SendEmail already caught and reported an exception, so
                // only a non-success status from a real response is reported here.
                if (response != null && response.Status != PostmarkDotNet.PostmarkStatus.Success)
                {
                    showErrorToUser(response.Status.ToString());
                }
            }
            catch (Exception ex)
            {
                showErrorToUser(ex.ToString());
            }
            finally
            {
                Close();
            }
        }

        private void CloseWindow(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private async Task<PostmarkResponse> SendEmail()
        {
            try
            {
                // The process-wide default proxy is the system proxy with the user's credentials so
                // the Postmark client goes through an authenticating proxy.
                System.Net.WebRequest.DefaultWebProxy = System.Net.WebRequest.GetSystemWebProxy();
                System.Net.WebRequest.DefaultWebProxy.Credentials = System.Net.CredentialCache.DefaultCredentials;

                var client = new PostmarkClient("POSTMARK_SERVER_TOKEN");

                var pm = new TemplatedPostmarkMessage
                {
                    To = "support@vendor.example",
                    From = "support@vendor.example",
                    TemplateId = 3136661,
                    TemplateModel = new System.Collections.Generic.Dictionary<string, object>
                    {
                        { "body_lines" , BreakStringIntoLines(error) },
                        { "user_name" , Email },
                        { "user_company" , "Unknown" },
                        { "timestamp" , DateTime.Now.ToString("yyyy MM dd") },

                    }
                };

                // Any exception from building or sending the message is reported here and turned
                // into a null result for the caller.
                return await client.SendMessageAsync(pm);
            }
            catch (Exception ex)
            {
                showErrorToUser(ex.ToString());
            }
            return null;
        }

        /// <summary>
        /// Splits only on CRLF pairs: "a\r\nb" gives two lines, while a lone \n stays inside its
        /// line.
        /// </summary>
        public static string[] BreakStringIntoLines(string message)
        {
            return Regex.Split(message, "\r\n");
        }

        /// <summary>
        /// The extra detail is appended directly after the stored error, with no separator.
        /// </summary>
        private void showErrorToUser(string extraError)
        {
            var window = new SendingLogsFailed(error + extraError);
            window.ShowDialog();
        }
    }
}
