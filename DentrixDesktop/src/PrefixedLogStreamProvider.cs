/*
 * Names CloudWatch log streams as prefix, machine name, OS version and the current UTC time to the
 * second, so runs started in different seconds write to separate streams.
 */
using System;
using Serilog.Sinks.AwsCloudWatch;
using Amazon;
using Amazon.CloudWatchLogs;
using Amazon.Runtime;
using Serilog;
using Serilog.Formatting.Display;
using Serilog.Sinks.File;

public class PrefixedLogStreamProvider : ILogStreamNameProvider
{
    private readonly string _prefix;

    public PrefixedLogStreamProvider(string prefix)
    {
        _prefix = prefix;
    }

    public string GetLogStreamName()
    {
        var machineName = Environment.MachineName;
        var osVersion = Environment.OSVersion.ToString();
        return $"{_prefix}-{machineName}-{osVersion}-{DateTime.UtcNow:yyyy-MM-dd-HH-mm-ss}";
    }
}
