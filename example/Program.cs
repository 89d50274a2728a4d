/*
 * Initializes BoxMetrics with a fixed device and application identity and the collection URL from
 * the first argument, then records a plain count, a timer and a tagged count, printing each Record
 * result. It records a caught exception under its own metric name, then flushes and shuts down,
 * printing Initialized before and after.
 */
using System;
using System.Collections.Generic;
using Box.Metrics.Wrappers.CSharp;

namespace Example
{
    /// <summary>
    /// A calling program: records a few metrics and posts them to the endpoint given as its first
    /// argument.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Reading args[0] throws IndexOutOfRangeException when the program starts without an
            // argument, before anything is initialized or recorded.
            BoxMetrics.Init(new MetricsConfiguration
            {
                DeviceID = "example-device",
                ApplicationID = "example-app",
                ApplicationName = "Example",
                ApplicationVersion = "1.0.0",
                MetricCollectionURL = args[0]
            });
            Console.WriteLine($"Initialized after Init: {BoxMetrics.Initialized}");

            Console.WriteLine($"Record count: {BoxMetrics.Record("app_started")}");
            Console.WriteLine($"Record timer: {BoxMetrics.Record("sync_duration_ms", BoxMetrics.MetricType.Timer, 250,
                new Dictionary<string, string> { ["folder"] = "Documents" })}");
            Console.WriteLine($"Record tagged count: {BoxMetrics.Record("files_uploaded", BoxMetrics.MetricType.Count, 3,
                new Dictionary<string, string> { ["source"] = "drag-and-drop" },
                new Dictionary<string, string> { ["channel"] = "beta" })}");

            // AddException writes the exception text into this dictionary under "exception", and
            // the dictionary is then posted as the values of the upload_failed record.
            var failure = new Dictionary<string, string>();
            try
            {
                throw new InvalidOperationException("upload was interrupted");
            }
            catch (InvalidOperationException ex)
            {
                BoxMetrics.AddException(failure, ex);
            }
            Console.WriteLine($"Record failure: {BoxMetrics.Record("upload_failed", failure)}");

            // Flush runs while BoxMetrics is still initialized; Shutdown then clears Initialized,
            // as the last line prints.
            BoxMetrics.Flush();
            BoxMetrics.Shutdown();
            Console.WriteLine($"Initialized after Shutdown: {BoxMetrics.Initialized}");
        }
    }
}
