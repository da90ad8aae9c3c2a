/*
 * P/Invoke declarations for the ETW session calls in advapi32 and for RtlFillMemory. The ETW calls
 * return a Win32 error code, which is 0 on success.
 */
using System;
using System.Runtime.InteropServices;

namespace Telemetry.Tracing
{
    public static class TraceEventNativeMethods
    {
        /// <summary>
        /// Control codes for ControlTrace; a Query that returns 0 means a session of that name
        /// exists.
        /// </summary>
        public enum EventTraceControl : uint
        {
            Query = 0,
            Stop = 1,
            Update = 2,
            Flush = 3
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int StartTrace(out ulong sessionHandle, string sessionName, IntPtr properties);

        /// <summary>
        /// With a zero handle, ControlTrace finds the session by its name.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int ControlTrace(ulong sessionHandle, string sessionName, IntPtr properties, uint controlCode);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int EnableTraceEx2(ulong sessionHandle, ref Guid providerId, uint controlCode, byte level,
            ulong matchAnyKeyword, ulong matchAllKeyword, uint timeout, IntPtr enableParameters);

        [DllImport("kernel32", EntryPoint = "RtlFillMemory")]
        public static extern void FillMemory(IntPtr destination, uint length, byte fill);
    }
}
