/*
 * Stand-in for the Postmark client: posts a templated message as JSON to the templated-email
 * endpoint under the given base address and reads the service's answer. A transport failure
 * throws; any answer that reports an error gives a non-success status.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace PostmarkDotNet
{
    public class PostmarkClient
    {
        private readonly string serverToken;
        private readonly Uri baseUri;
        private readonly TimeSpan timeout;

        public PostmarkClient(string serverToken, string apiBaseUri, int requestTimeoutInSeconds)
        {
            this.serverToken = serverToken;
            baseUri = new Uri(apiBaseUri.TrimEnd('/') + "/");
            timeout = TimeSpan.FromSeconds(requestTimeoutInSeconds);
        }

        public async Task<PostmarkResponse> SendMessageAsync(TemplatedPostmarkMessage message)
        {
            using (var http = new HttpClient {Timeout = timeout})
            using (var request = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUri, "email/withTemplate")))
            {
                request.Headers.Add("Accept", "application/json");
                request.Headers.Add("X-Postmark-Server-Token", serverToken);
                request.Content = new StringContent(JsonConvert.SerializeObject(message), Encoding.UTF8, "application/json");

                using (var answer = await http.SendAsync(request).ConfigureAwait(false))
                {
                    var text = await answer.Content.ReadAsStringAsync().ConfigureAwait(false);
                    PostmarkResponse response;
                    try
                    {
                        response = JsonConvert.DeserializeObject<PostmarkResponse>(text) ?? new PostmarkResponse {ErrorCode = -1};
                    }
                    catch (JsonException)
                    {
                        response = new PostmarkResponse {ErrorCode = -1, Message = text};
                    }

                    response.Status = StatusOf(answer.StatusCode, response.ErrorCode);
                    return response;
                }
            }
        }

        private static PostmarkStatus StatusOf(HttpStatusCode code, int errorCode)
        {
            if (code == HttpStatusCode.OK && errorCode == 0) return PostmarkStatus.Success;
            if (code == HttpStatusCode.Unauthorized) return PostmarkStatus.Unauthenticated;
            if ((int) code == 422 || code == HttpStatusCode.OK) return PostmarkStatus.UserError;
            return (int) code >= 500 ? PostmarkStatus.ServerError : PostmarkStatus.Unknown;
        }
    }

    /// <summary>
    /// The library's message also has fields such as Cc, Bcc and Tag; this stub serializes only
    /// these four.
    /// </summary>
    public class TemplatedPostmarkMessage
    {
        public long TemplateId { get; set; }
        public string To { get; set; }
        public string From { get; set; }
        public object TemplateModel { get; set; }
    }

    /// <summary>
    /// The library's response also reports fields such as the message ID and submission time; this
    /// stub keeps only the error code and message.
    /// </summary>
    public class PostmarkResponse
    {
        [JsonIgnore]
        public PostmarkStatus Status { get; set; }
        public int ErrorCode { get; set; }
        public string Message { get; set; }
    }

    public enum PostmarkStatus
    {
        Unknown,
        Success,
        UserError,
        ServerError,
        Unauthenticated
    }
}
