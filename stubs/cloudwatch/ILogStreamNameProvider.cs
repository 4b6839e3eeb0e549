// Stand-in for the parts of Serilog.Sinks.AwsCloudWatch and AWSSDK.CloudWatchLogs that
// PrefixedLogStreamProvider names; neither package is served here. It declares the one
// interface member that is called and the namespace that is imported, nothing more.
namespace Serilog.Sinks.AwsCloudWatch
{
    public interface ILogStreamNameProvider
    {
        string GetLogStreamName();
    }
}

namespace Amazon.CloudWatchLogs
{
}
