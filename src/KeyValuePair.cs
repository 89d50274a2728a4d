/*
 * Two strings marshaled in field order as ANSI char pointers for the native collector.
 */
using System.Runtime.InteropServices;

namespace Box.Metrics.Wrappers.CSharp
{
    [StructLayout(LayoutKind.Sequential)]
    public struct KeyValuePair
    {
        [MarshalAs(UnmanagedType.LPStr)]
        public string Key;
        [MarshalAs(UnmanagedType.LPStr)]
        public string Value;
    }
}
