/*
 * Stand-in for Serilog.Sinks.AwsCloudWatch's options and log stream naming.
 */
using System;
using Serilog.Events;
using Serilog.Formatting;

namespace Serilog.Sinks.AwsCloudWatch
{
    public class CloudWatchSinkOptions
    {
        public string LogGroupName { get; set; }
        public ITextFormatter TextFormatter { get; set; }
        public LogEventLevel MinimumLogEventLevel { get; set; }
        public int BatchSizeLimit { get; set; }
        public int QueueSizeLimit { get; set; }
        public TimeSpan Period { get; set; }
        public bool CreateLogGroup { get; set; }
        public ILogStreamNameProvider LogStreamNameProvider { get; set; }
        public int RetryAttempts { get; set; }
    }

    public interface ILogStreamNameProvider
    {
        string GetLogStreamName();
    }

    /// <summary>
    /// Names one stream per run: the start time, the machine and a random part.
    /// </summary>
    public class DefaultLogStreamProvider : ILogStreamNameProvider
    {
        private readonly string name =
            $"{DateTime.UtcNow:yyyy-MM-dd-HH-mm-ss}_{Environment.MachineName}_{Guid.NewGuid():N}";

        public string GetLogStreamName() => name;
    }
}
