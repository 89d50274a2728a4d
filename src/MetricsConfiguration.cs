using System;
using System.Runtime.InteropServices;

namespace Box.Metrics.Wrappers.CSharp
{
    /// <summary>
    /// Sequential layout is marshaled field by field in declaration order. Reordering, adding or
    /// removing fields changes the native struct the collector reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MetricsConfiguration
    {
        /// <summary>
        /// LPStr marshals strings as null-terminated ANSI char pointers, not UTF-16.
        /// </summary>
        [MarshalAs(UnmanagedType.LPStr)]
        public string DeviceID;
        [MarshalAs(UnmanagedType.LPStr)]
        public string ApplicationID;
        [MarshalAs(UnmanagedType.LPStr)]
        public string ApplicationName;
        [MarshalAs(UnmanagedType.LPStr)]
        public string ApplicationVersion;
        [MarshalAs(UnmanagedType.LPStr)]
        public string MetricCollectionURL;
        [MarshalAs(UnmanagedType.LPStr)]
        public string MetricDataPath;

        /// <summary>
        /// Marshaled as raw function pointers. The delegates must stay referenced on the managed
        /// side for as long as the collector may call them.
        /// </summary>
        [MarshalAs(UnmanagedType.FunctionPtr)]
        public BoxMetrics.PostCallback PostCallback;
        [MarshalAs(UnmanagedType.FunctionPtr)]
        public BoxMetrics.LogCallback LogCallback;

        public IntPtr Context;

        public int PostIntervalInSeconds;
        public int InitialPostDelaySeconds;
        // Set these settings to 0 as we want the Metrics collector to POST
        // as metrics are recorded
        public int PostMaxRecords;
        public int DBMaxRecords;
        // Disable sender so that a separate thread is not used to
        // POST to the endpoint, instead the PostCallback should be
        // used.
        public int DisableSender;
    }
}
