/*
 * Four native collector operations, each returning an int status; BoxMetrics treats zero as
 * success and holds a replaceable static instance.
 */
namespace Box.Metrics.Wrappers.CSharp
{
    public interface IBoxMetricsNativeAdapter
    {
        int InitializeMetricsCollector(MetricsConfiguration configuration);

        int RecordMetric(string moduleName, string metricName, int metricType, int metricValue, KeyValuePair[] keyValuePairs, KeyValuePair[] tags);

        int ShutdownMetricsCollector();

        int FlushMetrics();
    }
}
