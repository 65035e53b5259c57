/*
 * Stand-in for Serilog.Sinks.AwsCloudWatch's sink: batches events through PeriodicBatching and
 * puts each batch into one stream of the log group, creating both on first use. A batch that
 * still fails after RetryAttempts retries is dropped and reported through SelfLog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Amazon.CloudWatchLogs;
using Amazon.CloudWatchLogs.Model;
using Serilog.Configuration;
using Serilog.Debugging;
using Serilog.Events;
using Serilog.Sinks.PeriodicBatching;

namespace Serilog.Sinks.AwsCloudWatch
{
    public class CloudWatchLogSink : IBatchedLogEventSink
    {
        private readonly AmazonCloudWatchLogsClient client;
        private readonly CloudWatchSinkOptions options;
        private readonly string logStreamName;
        private bool streamReady;

        public CloudWatchLogSink(AmazonCloudWatchLogsClient client, CloudWatchSinkOptions options)
        {
            this.client = client;
            this.options = options;
            logStreamName = options.LogStreamNameProvider.GetLogStreamName();
        }

        public async Task EmitBatchAsync(IEnumerable<LogEvent> batch)
        {
            // The library's sink splits a batch to stay within CloudWatch's limits on events and
            // bytes per request; this stub puts the whole batch in one request.
            var request = new PutLogEventsRequest
            {
                LogGroupName = options.LogGroupName,
                LogStreamName = logStreamName,
                LogEvents = batch.OrderBy(e => e.Timestamp)
                    .Select(e => new InputLogEvent {Timestamp = e.Timestamp.UtcDateTime, Message = Render(e)})
                    .ToList()
            };

            // In this stub the retries follow one another at once, whereas the library's sink
            // waits with a growing backoff between attempts.
            for (var attempt = 0;; attempt++)
            {
                try
                {
                    await EnsureStreamAsync().ConfigureAwait(false);
                    await client.PutLogEventsAsync(request).ConfigureAwait(false);
                    return;
                }
                catch (Exception e)
                {
                    SelfLog.WriteLine("Failed to send {0} events to CloudWatch (attempt {1}): {2}",
                        request.LogEvents.Count, attempt + 1, e);
                    if (attempt >= options.RetryAttempts) return;
                }
            }
        }

        public Task OnEmptyBatchAsync() => Task.FromResult(0);

        private string Render(LogEvent logEvent)
        {
            var writer = new StringWriter();
            options.TextFormatter.Format(logEvent, writer);
            return writer.ToString().TrimEnd();
        }

        private async Task EnsureStreamAsync()
        {
            if (streamReady) return;
            if (options.CreateLogGroup)
                await IgnoreExisting(client.CreateLogGroupAsync(new CreateLogGroupRequest {LogGroupName = options.LogGroupName}));
            await IgnoreExisting(client.CreateLogStreamAsync(new CreateLogStreamRequest
                {LogGroupName = options.LogGroupName, LogStreamName = logStreamName}));
            streamReady = true;
        }

        private static async Task IgnoreExisting(Task request)
        {
            try
            {
                await request.ConfigureAwait(false);
            }
            catch (ResourceAlreadyExistsException)
            {
            }
        }
    }

    public static class AwsCloudWatchConfigurationExtension
    {
        public static LoggerConfiguration AmazonCloudWatch(this LoggerSinkConfiguration loggerConfiguration,
            CloudWatchSinkOptions options, AmazonCloudWatchLogsClient cloudWatchClient)
        {
            var batchingOptions = new PeriodicBatchingSinkOptions
            {
                BatchSizeLimit = options.BatchSizeLimit,
                Period = options.Period,
                QueueLimit = options.QueueSizeLimit
            };
            var sink = new PeriodicBatchingSink(new CloudWatchLogSink(cloudWatchClient, options), batchingOptions);
            return loggerConfiguration.Sink(sink, options.MinimumLogEventLevel);
        }
    }
}
