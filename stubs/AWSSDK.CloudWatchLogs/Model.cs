/*
 * Stand-in for the AWSSDK.CloudWatchLogs request types that the CloudWatch sink fills in.
 */
using System;
using System.Collections.Generic;
using Amazon.Runtime;

namespace Amazon.CloudWatchLogs.Model
{
    public class CreateLogGroupRequest
    {
        public string LogGroupName { get; set; }
    }

    public class CreateLogStreamRequest
    {
        public string LogGroupName { get; set; }
        public string LogStreamName { get; set; }
    }

    /// <summary>
    /// Unlike the SDK's request, this one has no SequenceToken property.
    /// </summary>
    public class PutLogEventsRequest
    {
        public string LogGroupName { get; set; }
        public string LogStreamName { get; set; }
        public List<InputLogEvent> LogEvents { get; set; }
    }

    public class InputLogEvent
    {
        public DateTime Timestamp { get; set; }
        public string Message { get; set; }
    }

    public class ResourceAlreadyExistsException : AmazonServiceException
    {
        public ResourceAlreadyExistsException(string message) : base(message)
        {
        }
    }
}
