/*
 * Routes each metrics-collector call to one of three native libraries, chosen per call from the
 * running process's architecture. The private nested class declares the same four Cdecl entry
 * points once per library. Every public method switches on RuntimeInformation.ProcessArchitecture
 * to pick the matching import and falls back to the 32-bit library for any other architecture.
 * BoxMetrics reaches these methods through its static IBoxMetricsNativeAdapter field and treats a
 * nonzero result as failure.
 */
using System.Runtime.InteropServices;
using Bgp;

namespace Box.Metrics.Wrappers.CSharp
{
    public class BoxMetricsNativeAdapter : IBoxMetricsNativeAdapter
    {
        /// <summary>
        /// Each import binds its library when it is first called, so only the DLL for the
        /// architecture in use has to be present at run time.
        /// </summary>
        private static class BoxMetricsNativeImpl
        {
            /// <summary>
            /// These are bare file names, so the platform's normal native library search decides
            /// which file gets loaded.
            /// </summary>
            private const string MetricsDLLPath32 = "MetricsCollector32.dll";
            private const string MetricsDLLPath64 = "MetricsCollector64.dll";
            private const string MetricsDLLPathArm64 = "MetricsCollectorArm64.dll";

            /// <summary>
            /// EntryPoint keeps the exported name the same in all three libraries while the managed
            /// name carries the architecture suffix. Cdecl has to match the native exports, or the
            /// stack is left unbalanced on return.
            /// </summary>
            [DllImport(MetricsDLLPath32, EntryPoint = "InitializeMetricsCollector", CallingConvention = CallingConvention.Cdecl)]
            internal static extern int InitializeMetricsCollector_x86(MetricsConfiguration configuration);

            /// <summary>
            /// BoxMetrics builds keyValuePairs and tags so that each array ends with a default
            /// entry whose Key and Value are both null.
            /// </summary>
            [DllImport(MetricsDLLPath32, EntryPoint = "RecordMetric", CallingConvention = CallingConvention.Cdecl)]
            internal static extern int RecordMetric_x86(
                string moduleName,
                string metricName,
                int metricType,
                int metricValue,
                KeyValuePair[] keyValuePairs,
                KeyValuePair[] tags
            );

            [DllImport(MetricsDLLPath32, EntryPoint = "ShutdownMetricsCollector", CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ShutdownMetricsCollector_x86();

            [DllImport(MetricsDLLPath32, EntryPoint = "FlushMetrics", CallingConvention = CallingConvention.Cdecl)]
            internal static extern int FlushMetrics_x86();

            [DllImport(MetricsDLLPath64, EntryPoint = "InitializeMetricsCollector", CallingConvention = CallingConvention.Cdecl)]
            internal static extern int InitializeMetricsCollector_x64(MetricsConfiguration configuration);

            [DllImport(MetricsDLLPath64, EntryPoint = "RecordMetric", CallingConvention = CallingConvention.Cdecl)]
            internal static extern int RecordMetric_x64(
                string moduleName,
                string metricName,
                int metricType,
                int metricValue,
                KeyValuePair[] keyValuePairs,
                KeyValuePair[] tags
            );

            [DllImport(MetricsDLLPath64, EntryPoint = "ShutdownMetricsCollector", CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ShutdownMetricsCollector_x64();

            [DllImport(MetricsDLLPath64, EntryPoint = "FlushMetrics", CallingConvention = CallingConvention.Cdecl)]
            internal static extern int FlushMetrics_x64();

            [DllImport(MetricsDLLPathArm64, EntryPoint = "InitializeMetricsCollector", CallingConvention = CallingConvention.Cdecl)]
            internal static extern int InitializeMetricsCollector_arm64(MetricsConfiguration configuration);

            [DllImport(MetricsDLLPathArm64, EntryPoint = "RecordMetric", CallingConvention = CallingConvention.Cdecl)]
            internal static extern int RecordMetric_arm64(
                string moduleName,
                string metricName,
                int metricType,
                int metricValue,
                KeyValuePair[] keyValuePairs,
                KeyValuePair[] tags
            );

            [DllImport(MetricsDLLPathArm64, EntryPoint = "ShutdownMetricsCollector", CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ShutdownMetricsCollector_arm64();

            [DllImport(MetricsDLLPathArm64, EntryPoint = "FlushMetrics", CallingConvention = CallingConvention.Cdecl)]
            internal static extern int FlushMetrics_arm64();
        }

        /// <summary>
        /// The configuration struct is passed by value, and its PostCallback and LogCallback
        /// delegates are marshaled as function pointers. Those delegates must stay referenced from
        /// managed code for as long as the native side may call them, or the garbage collector can
        /// reclaim them.
        /// </summary>
        public int InitializeMetricsCollector(MetricsConfiguration configuration)
        {
            switch (RuntimeInformation.ProcessArchitecture)
            {
                case Architecture.X86:
                    return BoxMetricsNativeImpl.InitializeMetricsCollector_x86(configuration);
                case Architecture.X64:
                    return BoxMetricsNativeImpl.InitializeMetricsCollector_x64(configuration);
                case Architecture.Arm64:
                    return BoxMetricsNativeImpl.InitializeMetricsCollector_arm64(configuration);
            }
            // Any architecture not matched above, for example 32-bit Arm, falls through to the
            // 32-bit x86 library.
            return BoxMetricsNativeImpl.InitializeMetricsCollector_x86(configuration);
        }

        public int FlushMetrics()
        {
            switch (RuntimeInformation.ProcessArchitecture)
            {
                case Architecture.X86:
                    return BoxMetricsNativeImpl.FlushMetrics_x86();
                case Architecture.X64:
                    return BoxMetricsNativeImpl.FlushMetrics_x64();
                case Architecture.Arm64:
                    return BoxMetricsNativeImpl.FlushMetrics_arm64();
            }
            return BoxMetricsNativeImpl.FlushMetrics_x86();
        }

        /// <summary>
        /// BoxMetrics passes the caller's file name without its extension as moduleName, and the
        /// MetricType enum cast to int, so Count arrives as 0 and Timer as 1.
        /// </summary>
        public int RecordMetric(
            string moduleName,
            string metricName,
            int metricType,
            int metricValue,
            KeyValuePair[] keyValuePairs,
            KeyValuePair[] tags)
        {
            switch (RuntimeInformation.ProcessArchitecture)
            {
                case Architecture.X86:
                    return BoxMetricsNativeImpl.RecordMetric_x86(moduleName, metricName, metricType, metricValue, keyValuePairs, tags);
                case Architecture.X64:
                    return BoxMetricsNativeImpl.RecordMetric_x64(moduleName, metricName, metricType, metricValue, keyValuePairs, tags);
                case Architecture.Arm64:
                    return BoxMetricsNativeImpl.RecordMetric_arm64(moduleName, metricName, metricType, metricValue, keyValuePairs, tags);
            }
            return BoxMetricsNativeImpl.RecordMetric_x86(moduleName, metricName, metricType, metricValue, keyValuePairs, tags);
        }

        /// <summary>
        /// A zero result makes BoxMetrics clear its Initialized flag. Any other value is only
        /// logged, and the flag stays set.
        /// </summary>
        public int ShutdownMetricsCollector()
        {
            switch (RuntimeInformation.ProcessArchitecture)
            {
                case Architecture.X86:
                    return BoxMetricsNativeImpl.ShutdownMetricsCollector_x86();
                case Architecture.X64:
                    return BoxMetricsNativeImpl.ShutdownMetricsCollector_x64();
                case Architecture.Arm64:
                    return BoxMetricsNativeImpl.ShutdownMetricsCollector_arm64();
            }
            return BoxMetricsNativeImpl.ShutdownMetricsCollector_x86();
        }
    }
}
