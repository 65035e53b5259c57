/*
 * Shows the install-failure window and lets the user send the error text to support through a
 * Postmark template. The window is its own data context, so the text box writes straight to Email.
 * SendLogs requires an email, awaits SendEmail, and on a failed status or exception opens
 * SendingLogsFailed with the original error plus the extra detail. The window then closes in every
 * case.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows;
using PostmarkDotNet;

namespace BelnoTro.Sherlock
{
    public partial class InstallFailed
    {
        private readonly string error;
        public string Email { get; set; }

        public InstallFailed(string error)
        {
            this.error = error;
            Email = "";
            // DataContext is set before InitializeComponent so the Email binding resolves against
            // this instance.
            DataContext = this;
            InitializeComponent();
            text.Content = "BelnoTro Sherlock failed to install";
        }

        /// <summary>
        /// This is an async void click handler, so the finally block closes the window whether the
        /// send worked, failed or threw.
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
                var resp = await SendEmail();
                // A null response means SendEmail already showed its own error dialog, so a second
                // one is not opened.
                if (resp != null && resp.Status != PostmarkStatus.Success)
                {
                    showErrorToUser(resp.Status.ToString());
                }
            }
            catch (Exception err)
            {
                showErrorToUser(err.ToString());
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

        private async System.Threading.Tasks.Task<PostmarkResponse> SendEmail()
        {
            try
            {
                // The process-wide default proxy is the system proxy with the user's credentials
                // before the Postmark client sends its request.
                WebRequest.DefaultWebProxy = WebRequest.GetSystemWebProxy();
                WebRequest.DefaultWebProxy.Credentials = CredentialCache.DefaultCredentials;

                var client = new PostmarkClient("POSTMARK_SERVER_TOKEN", 
                    "https://api.postmarkapp.com", 30);

                var message = new TemplatedPostmarkMessage
                {
                    TemplateId = 3136661,
                    To = "support@product-support.example",
                    From = "support@product-support.example",
                    TemplateModel = new Dictionary<string, object>
                    {
                        {"body_lines", BreakStringIntoLines(error)},
                        {"user_name", Email},
                        {"user_company", "Unknown"},
                        {"timestamp", DateTime.Now.ToString("yyyy MM dd")}
                    }
                };

                // The error text goes into the template as an array of lines, and the entered
                // email is sent as the user name.
                return await client.SendMessageAsync(message);

            }
            catch (Exception exception)
            {
                showErrorToUser(exception.ToString());
            }

            return null;
        }

        public static string[] BreakStringIntoLines(string message)
        {
            // Splits only on CRLF, so text that uses bare LF line breaks stays as one line.
            return Regex.Split(message, "\r\n");
        }

        private void showErrorToUser(string extraError)
        {
            // The original error and the extra detail are joined with no separator.
            var se = new SendingLogsFailed(error + extraError);
            se.ShowDialog();
        }
    }
}
