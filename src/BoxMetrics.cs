using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Bgp;
using Box.Utilities;

namespace Box.Metrics.Wrappers.CSharp
{
    /// <summary>
    /// Static facade over one lazily created instance. The instance owns the HTTP client and the
    /// two callback delegates, so they stay reachable for as long as the class is loaded.
    /// </summary>
    public sealed class BoxMetrics
    {
        /// <summary>
        /// Delegate prototype for passing a post callback to the Metrics Collector
        /// </summary>
        /// <param name="context">Context for callback (C++ pointer)</param>
        /// <param name="url">url endpoint to post data to</param>
        /// <param name="payload">The serialized object (JSON, Protobuf, etc)</param>
        /// <param name="headers">An array of headers</param>
        /// <returns>The response code from the endpoint (200, 400, 500, etc), 0 for generic failure</returns>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int PostCallback(
            IntPtr context,
            string url,
            string payload,
            KeyValuePair[] headers
        );

        /// <summary>
        /// Delegate prototype for passing a log callback to the Metrics Collector
        /// </summary>
        /// <param name="context">Context for callback (C++ pointer)</param>
        /// <param name="logLevel">The level for logging: Trace, Debug, Info, Warning, Error</param>
        /// <param name="message">The string to be logged</param>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void LogCallback(IntPtr context, int logLevel, string message);

        /// <summary>
        /// Passed to the collector as (int)metricType, so Count is 0 and Timer is 1. Reordering or
        /// inserting members changes what the collector receives.
        /// </summary>
        public enum MetricType
        {
            Count,
            Timer
        }

        private const string installationIdStr = "installation_id";

        private bool initialized;

        private string installationId;

        private BoxMetrics() { }

        // Used by Record in order to forward to the native adapter which handles deferring to the correct underlying native wrapper
        public static IBoxMetricsNativeAdapter BoxMetricsNativeAdapter = new BoxMetricsNativeAdapter();

        private readonly HttpClient httpClient = new HttpClient();

        /// <summary>
        /// Kept in a field of the static instance so the marshaled function pointer handed to
        /// native code stays valid. A delegate that only lived in a local could be collected while
        /// the collector still calls it.
        /// </summary>
        private PostCallback postCallback = new PostCallback(PostCallbackImpl);

        private LogCallback logCallback = new LogCallback(LogCallbackImpl);

        private static BoxMetrics instance = null;

        private static BoxMetrics Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new BoxMetrics();
                }
                return instance;
            }
        }

        public static bool Initialized
        {
            get => Instance.initialized;
            set => Instance.initialized = value;
        }

        public static string InstallationId
        {
            get => Instance.installationId;
            private set => Instance.installationId = value;
        }

        /// <summary>
        /// Attaches the exception text to the metric
        /// </summary>
        /// <param name="metrics">Metric to attach exception to</param>
        /// <param name="ex">Exception to be attached</param>
        public static void AddException(Dictionary<string, string> metrics, Exception ex)
        {
            metrics["exception"] = ex.ToString();
        }

        /// <summary>
        /// Initializes the Metrics Collector with any required settings
        /// </summary>
        /// <param name="configuration">The configuration object containg settings to update in the Metrics Collector</param>
        public static void Init(MetricsConfiguration configuration)
        {
            Logging.Info("Initializing the metrics collector");

            // configuration is a struct passed by value, so these assignments change only this
            // copy. The caller's MetricsConfiguration is left as it was.
            configuration.MetricCollectionURL = configuration.MetricCollectionURL ?? Constants.MetricsEndpoint;
            // A caller-supplied callback replaces the instance delegate, and the caller must then
            // keep that delegate alive itself.
            configuration.PostCallback = configuration.PostCallback ?? Instance.postCallback;
            configuration.LogCallback = configuration.LogCallback ?? Instance.logCallback;
            // These settings always override whatever the caller set. Zero limits make the
            // collector post as records arrive, and DisableSender = 1 routes every post through
            // PostCallback.
            configuration.Context = IntPtr.Zero;
            configuration.PostMaxRecords = 0;
            configuration.DBMaxRecords = 0;
            configuration.DisableSender = 1;

            int ret = BoxMetricsNativeAdapter.InitializeMetricsCollector(configuration);
            // Set whether or not initialization succeeded, so Record stamps this ID even after a
            // failed Init.
            InstallationId = configuration.DeviceID;

            if (ret != 0)
            {
                Logging.Error($"Failed to initialized metrics collector - error: {ret}");
            }
            else
            {
                // Only a zero return code marks the collector as initialized.
                Initialized = true;
            }
        }

        /// <summary>
        /// Records metric with a Count metric type
        /// </summary>
        /// <param name="metricName">Name of metric to record</param>
        /// <returns>True if metric succeeds, false if not</returns>
        public static bool Record(
            string metricName,
            [CallerFilePath] string callerFilePath = null)
        {
            // A plain count records a value of 1 with no tags.
            return Record(metricName, MetricType.Count, 1, callerFilePath);
        }

        /// <summary>
        /// Records metric with a Count metric type
        /// </summary>
        /// <param name="metricName">Name of metric to record</param>
        /// <param name="keyValuePairs">Metric tags</param>
        /// <returns>True if metric succeeds, false if not</returns>
        public static bool Record(
            string metricName,
            Dictionary<string, string> keyValuePairs,
            [CallerFilePath] string callerFilePath = null)
        {
            return Record(
                metricName,
                MetricType.Count,
                1,
                keyValuePairs,
                new Dictionary<string, string>(),
                callerFilePath);
        }

        /// <summary>
        /// Records metric with specified metric type and metric value
        /// </summary>
        /// <param name="metricName">Name of metric to record</param>
        /// <param name="metricType">Type of the metric (Count, Timer)</param>
        /// <param name="metricValue">Value of the metric</param>
        /// <returns>True if metric succeeds, false if not</returns>
        public static bool Record(
            string metricName,
            MetricType metricType,
            int metricValue,
            [CallerFilePath] string callerFilePath = null)
        {
            return Record(
                metricName,
                metricType,
                metricValue,
                new Dictionary<string, string>(),
                callerFilePath);
        }

        /// <summary>
        /// Records metric with specified metric type and metric value
        /// </summary>
        /// <param name="metricName">Name of metric to record</param>
        /// <param name="metricType">Type of the metric (Count, Timer)</param>
        /// <param name="metricValue">Value of the metric</param>
        /// <param name="keyValuePairs">Metric tags</param>
        /// <returns>True if metric succeeds, false if not</returns>
        public static bool Record(
            string metricName,
            MetricType metricType,
            int metricValue,
            Dictionary<string, string> keyValuePairs,
            [CallerFilePath] string callerFilePath = null)
        {
            return Record(
                metricName,
                metricType,
                metricValue,
                keyValuePairs,
                new Dictionary<string, string>(),
                callerFilePath);
        }

        /// <summary>
        /// Flushes any metrics currently being held in memory by the Metrics Collector
        /// </summary>
        public static void Flush()
        {
            BoxMetricsNativeAdapter.FlushMetrics();
        }

        /// <summary>
        /// Records metric with specified metric type and metric value
        /// </summary>
        /// <param name="metricName">Name of metric to record</param>
        /// <param name="metricType">Type of the metric (Count, Timer)</param>
        /// <param name="metricValue">Value of the metric</param>
        /// <param name="keyValuePairs">Metric tags</param>
        /// <param name="tags">Additional tags passed to the collector</param>
        /// <returns>True if metric succeeds, false if not</returns>
        public static bool Record(
            string metricName,
            MetricType metricType,
            int metricValue,
            Dictionary<string, string> keyValuePairs,
            Dictionary<string, string> tags,
            [CallerFilePath] string callerFilePath = null)
        {
            Logging.Info($"Recording metric - name: {metricName}");

            // This adds installation_id to the caller's own dictionary, not to a copy, so the key
            // is still there after Record returns. A null dictionary throws here.
            AddInstallationIdToMetric(ref keyValuePairs);

            // Call the native method
            var parsedKeyValuePairs = DictionaryToKVPArray(keyValuePairs);
            var parsedTags = DictionaryToKVPArray(tags);

            // callerFilePath is filled in by the compiler at the call site. For example,
            // "C:\src\App\Sync.cs" gives the module name "Sync".
            string callerModuleName = Path.GetFileNameWithoutExtension(callerFilePath);

            int ret = BoxMetricsNativeAdapter.RecordMetric(
                callerModuleName,
                metricName,
                (int)metricType,
                metricValue,
                parsedKeyValuePairs,
                parsedTags
            );

            // The collector reports success as 0. Any other code is logged and turned into false.
            if (ret != 0)
            {
                Logging.Error($"Failed to send metrics - error: {ret}");
                return false;
            }
            else
            {
                return true;
            }
        }

        public static void AddInstallationIdToMetric(ref Dictionary<string, string> data)
        {
#pragma warning disable IDE0007 // Use implicit type
            // TryGetValue leaves currentInstallationId null when the key is absent.
            data.TryGetValue(installationIdStr, out string currentInstallationId);
#pragma warning restore IDE0007 // Use implicit type
            // An existing non-empty installation_id is kept. A missing or empty one is replaced
            // with the ID captured by Init.
            if (string.IsNullOrEmpty(currentInstallationId))
            {
                Logging.Debug($"{installationIdStr} not present in metric, adding it", false);
                data[installationIdStr] = InstallationId;
            }
        }

        /// <summary>
        /// Shutsdown the Metrics Collector
        /// </summary>
        public static void Shutdown()
        {
            Logging.Info("Shutting down the metrics collector");
            int ret = BoxMetricsNativeAdapter.ShutdownMetricsCollector();
            if (ret != 0)
            {
                Logging.Error($"Failed to shutdown metrics collector - error: {ret}");
            }
            else
            {
                Initialized = false;
            }
        }

        /// <summary>
        /// Callback function used by the Metric Collector to send metric data.
        /// Posting done via HttpClient.
        /// </summary>
        /// <param name="context">Context for callback (C++ pointer)</param>
        /// <param name="url">url endpoint to post data to</param>
        /// <param name="payload">The serialized object (JSON, Protobuf, etc)</param>
        /// <param name="headers">An array of headers</param>
        /// <returns>The response code from the endpoint (200, 400, 500, etc), 0 for generic failure</returns>
        public static int PostCallbackImpl(
            IntPtr context,
            string url,
            string payload,
            KeyValuePair[] headers)
        {
            Logging.Info("Posting metric");
            Logging.Debug($"URL: {url}");

            try
            {
                using (var request = new HttpRequestMessage())
                {
                    request.RequestUri = new Uri(url);
                    request.Method = HttpMethod.Post;

                    var content = new StringContent(payload, Encoding.UTF8);
                    foreach (var header in headers)
                    {
                        // StringContent already sets Content-Type. Adding a second value for a
                        // single-valued header throws, so an existing entry is removed first and the
                        // collector's value wins. Only content headers are accepted on
                        // content.Headers, and others throw here and are caught below.
                        if (content.Headers.Contains(header.Key))
                        {
                            content.Headers.Remove(header.Key);
                        }
                        content.Headers.Add(header.Key, header.Value);
                    }
                    request.Content = content;

                    // Blocks until the response arrives and returns the numeric status, e.g. 200 or
                    // 500. Exceptions from the send are caught below and reported as 0.
                    using (var response = Instance.httpClient.SendAsync(request).Result)
                    {
                        return (int)response.StatusCode;
                    }
                }
            }
            catch (Exception e)
            {
                // The collector treats 0 as a generic failure; an exception must not reach it.
                Logging.Error($"Failed to post metrics - error: {e.Message}");
                return 0;
            }
        }

        /// <summary>
        /// Callback function used by the Metric Collector to log. Logging
        /// handled by the Logging library.
        /// </summary>
        /// <param name="context">Context for callback (C++ pointer)</param>
        /// <param name="logLevel">The level for logging: Trace, Debug, Info, Warning, Error</param>
        /// <param name="message">The string to be logged</param>
        private static void LogCallbackImpl(IntPtr context, int logLevel, string message)
        {
            // Collector levels 0 to 4 map to Debug, Info, Warning, Error and Alert. Any other
            // value is logged as Info.
            switch (logLevel)
            {
                case 0:
                    Logging.Debug(message);
                    break;
                case 1:
                    Logging.Info(message);
                    break;
                case 2:
                    Logging.Warning(message);
                    break;
                case 3:
                    Logging.Error(message);
                    break;
                case 4:
                    Logging.Log(message, Logging.LogLevel.Alert, "no context");
                    break;
                default:
                    Logging.Info(message);
                    break;
            }
        }

        /// <summary>
        /// Converts C# Dictionary to KVP[]
        /// </summary>
        /// <param name="keyValuePairs">Dictionary of key-values to convert</param>
        /// <returns>KVP array</returns>
        private static KeyValuePair[] DictionaryToKVPArray(Dictionary<string, string> keyValuePairs)
        {
            var kvpList = new List<KeyValuePair>();

            foreach (var kvp in keyValuePairs)
            {
                kvpList.Add(new KeyValuePair()
                {
                    Key = kvp.Key,
                    Value = kvp.Value
                });
            }

            // Appends an entry with null Key and Value. Only a pointer reaches native code, so
            // this empty entry marks the end of the array. Two tags therefore produce an array of
            // three.
            kvpList.Add(new KeyValuePair());

            return kvpList.ToArray();
        }
    }
}
