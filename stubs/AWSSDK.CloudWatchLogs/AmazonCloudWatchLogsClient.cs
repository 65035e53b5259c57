/*
 * Stand-in for the AWSSDK.CloudWatchLogs client: sends the three requests the CloudWatch sink
 * makes as the service's JSON protocol over HTTP, without request signing. The environment
 * variable AWS_ENDPOINT_URL_CLOUDWATCH_LOGS, when set, replaces the region's endpoint.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Amazon.CloudWatchLogs.Model;
using Amazon.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Amazon.CloudWatchLogs
{
    public class AmazonCloudWatchLogsClient
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private readonly HttpClient http = new HttpClient();
        private readonly Uri endpoint;

        /// <summary>
        /// Both keys are ignored in this stub, whereas the SDK client uses them to sign each
        /// request.
        /// </summary>
        public AmazonCloudWatchLogsClient(string awsAccessKeyId, string awsSecretAccessKey, RegionEndpoint region)
        {
            var configured = Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL_CLOUDWATCH_LOGS");
            endpoint = new Uri(string.IsNullOrWhiteSpace(configured)
                ? "https://" + region.GetEndpointForService("logs").Hostname
                : configured);
        }

        public Task CreateLogGroupAsync(CreateLogGroupRequest request) =>
            SendAsync("CreateLogGroup", new {logGroupName = request.LogGroupName});

        public Task CreateLogStreamAsync(CreateLogStreamRequest request) =>
            SendAsync("CreateLogStream", new {logGroupName = request.LogGroupName, logStreamName = request.LogStreamName});

        public Task PutLogEventsAsync(PutLogEventsRequest request) =>
            SendAsync("PutLogEvents", new
            {
                logGroupName = request.LogGroupName,
                logStreamName = request.LogStreamName,
                logEvents = request.LogEvents.Select(e => new
                {
                    timestamp = (long) (e.Timestamp.ToUniversalTime() - Epoch).TotalMilliseconds,
                    message = e.Message
                })
            });

        private async Task SendAsync(string action, object body)
        {
            var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8);
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-amz-json-1.1");
            var message = new HttpRequestMessage(HttpMethod.Post, endpoint) {Content = content};
            message.Headers.Add("X-Amz-Target", "Logs_20140328." + action);

            using (var response = await http.SendAsync(message).ConfigureAwait(false))
            {
                if (response.IsSuccessStatusCode) return;
                var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                string errorType;
                try
                {
                    errorType = (string) JObject.Parse(text)["__type"] ?? string.Empty;
                }
                catch (JsonException)
                {
                    errorType = string.Empty;
                }

                // Only this error type gets its own exception in this stub; the SDK client also
                // throws specific subclasses for other service errors, such as
                // ResourceNotFoundException.
                if (errorType.EndsWith("ResourceAlreadyExistsException"))
                    throw new ResourceAlreadyExistsException(text);
                throw new AmazonServiceException($"{action} failed with {(int) response.StatusCode}: {text}");
            }
        }
    }
}
