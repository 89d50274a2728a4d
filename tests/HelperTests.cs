/*
 * Checks two static BoxMetrics helpers without an endpoint. AddInstallationIdToMetric writes
 * BoxMetrics.InstallationId into installation_id when the key is missing or empty, and keeps a
 * non-empty value. AddException stores the exception's full ToString text under the key exception.
 */
using System;
using System.Collections.Generic;
using Xunit;

// BoxMetrics is static, so no two tests may touch it at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Box.Metrics.Wrappers.CSharp.Tests
{
    public class HelperTests
    {
        [Fact]
        public void AddInstallationIdToMetricFillsMissingOrEmptyIdAndKeepsExistingOne()
        {
            var missing = new Dictionary<string, string>();
            var empty = new Dictionary<string, string> { ["installation_id"] = "" };
            var existing = new Dictionary<string, string> { ["installation_id"] = "kept" };

            // The three dictionaries cover the missing, empty and existing cases, each passed by
            // reference.
            BoxMetrics.AddInstallationIdToMetric(ref missing);
            BoxMetrics.AddInstallationIdToMetric(ref empty);
            BoxMetrics.AddInstallationIdToMetric(ref existing);

            Assert.True(missing.ContainsKey("installation_id"));
            Assert.Equal(BoxMetrics.InstallationId, missing["installation_id"]);
            Assert.Equal(BoxMetrics.InstallationId, empty["installation_id"]);
            Assert.Equal("kept", existing["installation_id"]);
        }

        [Fact]
        public void AddExceptionStoresExceptionText()
        {
            var metrics = new Dictionary<string, string>();
            var ex = new InvalidOperationException("sync failed");

            BoxMetrics.AddException(metrics, ex);

            Assert.Equal(ex.ToString(), metrics["exception"]);
        }
    }
}
