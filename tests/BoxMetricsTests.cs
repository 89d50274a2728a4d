/*
 * Drives BoxMetrics end to end against a TestEndpoint on a free local port, checking the JSON it
 * posts, the errors it writes to standard error, and its handling of bad configuration, failed
 * posts and an unreachable endpoint. xUnit builds a new instance per test, so each test has its
 * own endpoint and log. The constructor redirects Console.Error into the log, and Dispose shuts
 * BoxMetrics down, restores standard error and closes the endpoint, so no static state carries
 * into the next test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace Box.Metrics.Wrappers.CSharp.Tests
{
    /// <summary>
    /// Runs BoxMetrics through the real adapter and the collector stand-in built beside the tests.
    /// </summary>
    public class BoxMetricsTests : IDisposable
    {
        private readonly TestEndpoint endpoint = new TestEndpoint();

        private readonly StringWriter log = new StringWriter();

        /// <summary>
        /// Captured before the constructor redirects standard error, so Dispose can put the real
        /// stream back.
        /// </summary>
        private readonly TextWriter standardError = Console.Error;

        public BoxMetricsTests()
        {
            Console.SetError(log);
        }

        public void Dispose()
        {
            // Runs even when a test fails partway, so the next test starts with BoxMetrics
            // uninitialized.
            BoxMetrics.Shutdown();
            Console.SetError(standardError);
            endpoint.Dispose();
        }

        private MetricsConfiguration Configuration(string deviceId)
        {
            return new MetricsConfiguration
            {
                DeviceID = deviceId,
                ApplicationID = "app-id",
                ApplicationName = "Tests",
                ApplicationVersion = "1.0",
                MetricCollectionURL = endpoint.Url
            };
        }

        /// <summary>
        /// Each post body is parsed as a JSON array, and all arrays are flattened into one list in
        /// post order.
        /// </summary>
        private List<JsonElement> PostedRecords()
        {
            return endpoint.Posts.SelectMany(post => JsonDocument.Parse(post.Body).RootElement.EnumerateArray()).ToList();
        }

        [Fact]
        public void EveryRecordOverloadPostsItsMetricAsJson()
        {
            BoxMetrics.Init(Configuration("device-1"));
            Assert.True(BoxMetrics.Initialized);

            Assert.True(BoxMetrics.Record("plain"));
            Assert.True(BoxMetrics.Record("with-values", new Dictionary<string, string> { ["k1"] = "v\"1" }));
            Assert.True(BoxMetrics.Record("timer", BoxMetrics.MetricType.Timer, 42));
            Assert.True(BoxMetrics.Record("timer-values", BoxMetrics.MetricType.Timer, 7, new Dictionary<string, string> { ["k2"] = "v2" }));
            Assert.True(BoxMetrics.Record("tagged", BoxMetrics.MetricType.Count, 3,
                new Dictionary<string, string> { ["k3"] = "v3" }, new Dictionary<string, string> { ["t"] = "tag" }));
            BoxMetrics.Flush();
            BoxMetrics.Shutdown();
            Assert.False(BoxMetrics.Initialized);

            Assert.All(endpoint.Posts, post => Assert.Equal("application/json", post.ContentType));
            var records = PostedRecords();
            Assert.Equal(new[] { "plain", "with-values", "timer", "timer-values", "tagged" },
                records.Select(r => r.GetProperty("name").GetString()));
            // Count records carry type 0 and timer records type 1; overloads without a value post
            // 1.
            Assert.Equal(new[] { 0, 0, 1, 1, 0 }, records.Select(r => r.GetProperty("type").GetInt32()));
            Assert.Equal(new[] { 1, 1, 42, 7, 3 }, records.Select(r => r.GetProperty("value").GetInt32()));
            Assert.All(records, r =>
            {
                // Each record is expected to name the calling class as its module and to hold the
                // configured device ID as installation_id.
                Assert.Equal("BoxMetricsTests", r.GetProperty("module").GetString());
                Assert.Equal("device-1", r.GetProperty("key_values").GetProperty("installation_id").GetString());
            });
            // The embedded quote must survive JSON escaping and read back unchanged.
            Assert.Equal("v\"1", records[1].GetProperty("key_values").GetProperty("k1").GetString());
            Assert.Equal("v2", records[3].GetProperty("key_values").GetProperty("k2").GetString());
            Assert.Equal("v3", records[4].GetProperty("key_values").GetProperty("k3").GetString());
            Assert.Equal("tag", records[4].GetProperty("tags").GetProperty("t").GetString());
        }

        [Fact]
        public void InitWithoutUrlPostsToConfiguredEndpoint()
        {
            var configuration = Configuration("device-2");
            // With no URL, Init falls back to METRICS_ENDPOINT; the finally block clears the
            // variable so later tests never inherit it.
            configuration.MetricCollectionURL = null;
            Environment.SetEnvironmentVariable("METRICS_ENDPOINT", endpoint.Url);
            try
            {
                BoxMetrics.Init(configuration);
                Assert.True(BoxMetrics.Record("configured"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("METRICS_ENDPOINT", null);
            }

            Assert.Equal("configured", Assert.Single(PostedRecords()).GetProperty("name").GetString());
        }

        [Fact]
        public void InitWithEmptyDeviceIdFailsAndRecordReturnsFalse()
        {
            // An empty device ID makes Init fail and log an error; Record then returns false and
            // nothing reaches the endpoint.
            BoxMetrics.Init(Configuration(""));

            Assert.False(BoxMetrics.Initialized);
            Assert.Contains("[Error] Failed to initialized metrics collector", log.ToString());
            Assert.False(BoxMetrics.Record("dropped"));
            Assert.Empty(endpoint.Posts);
        }

        [Fact]
        public void FailedPostIsLoggedAndRecordIsDeliveredByFlush()
        {
            BoxMetrics.Init(Configuration("device-3"));
            // The queued 500 answers only the first post, so Record still returns true and logs
            // the failure, while Flush's second post gets 200 and holds just that record.
            endpoint.Statuses.Enqueue(500);

            Assert.True(BoxMetrics.Record("retried"));
            Assert.Contains("[Error] Posting metrics failed with status 500", log.ToString());

            BoxMetrics.Flush();
            Assert.Equal(2, endpoint.Posts.Count);
            Assert.Equal("retried", Assert.Single(JsonDocument.Parse(endpoint.Posts[1].Body).RootElement.EnumerateArray())
                .GetProperty("name").GetString());
        }

        [Fact]
        public void UnreachableEndpointIsLoggedAsFailedPost()
        {
            BoxMetrics.Init(Configuration("device-4"));
            // The listener is closed before recording, so the post cannot connect and the log
            // shows status 0.
            endpoint.Dispose();

            Assert.True(BoxMetrics.Record("unsent"));
            Assert.Contains("[Error] Posting metrics failed with status 0", log.ToString());
        }
    }
}
