// Stand-in for Box.Utilities, an outside library that can't be had here. MetricsEndpoint is a
// setting: the environment variable METRICS_ENDPOINT, read on each access, else a localhost URL.
using System;

namespace Box.Utilities
{
    public static class Constants
    {
        public static string MetricsEndpoint => Environment.GetEnvironmentVariable("METRICS_ENDPOINT") ?? "http://127.0.0.1:8080/";
    }
}
