/*
 * Builds the native properties block that StartTrace and ControlTrace take, in unmanaged memory
 * sized for the properties and two names. The constructor writes the fixed header fields, and the
 * setters write the size limit and the names straight into that memory.
 */
using System;
using System.Runtime.InteropServices;

namespace Telemetry.Tracing
{
    // Owns an EVENT_TRACE_PROPERTIES block as Windows lays it out, followed by room for the logger name and the log file name.
    public class EventTracePropertiesWrapper
    {
        /// <summary>
        /// Room for 1024 UTF-16 characters per name, the terminator included, which is 2048 bytes.
        /// </summary>
        private const int MaxNameBytes = 1024 * sizeof(char);

        // Offsets in EVENT_TRACE_PROPERTIES (its Wnode is a WNODE_HEADER); the fields after LoggerThreadId move with IntPtr.Size.
        private const int WnodeBufferSizeOffset = 0;
        private const int WnodeClientContextOffset = 40;
        private const int WnodeFlagsOffset = 44;
        private const int MaximumFileSizeOffset = 60;
        private const int LogFileModeOffset = 64;
        private static readonly int LogFileNameOffsetOffset = 104 + IntPtr.Size;
        private static readonly int LoggerNameOffsetOffset = LogFileNameOffsetOffset + 4;
        private static readonly int PropertiesSize = LoggerNameOffsetOffset + IntPtr.Size;

        private const int WNODE_FLAG_TRACED_GUID = 0x00020000;
        private const int EVENT_TRACE_FILE_MODE_CIRCULAR = 0x00000002;

        /// <summary>
        /// In a 64-bit process the offsets above are 112 and 116 and PropertiesSize is 124, so the
        /// names start at 124 and 2172 and the buffer is 4220 bytes.
        /// </summary>
        private static readonly int LoggerNameOffset = PropertiesSize;
        private static readonly int LogFileNameOffset = PropertiesSize + MaxNameBytes;
        private static readonly int BufferSize = PropertiesSize + 2 * MaxNameBytes;

        public EventTracePropertiesWrapper()
        {
            NativePointer = Marshal.AllocHGlobal(BufferSize);
            // Zeroing leaves every field that isn't written below at 0, and each name empty until
            // it is set.
            TraceEventNativeMethods.FillMemory(NativePointer, (uint)BufferSize, 0);

            Marshal.WriteInt32(NativePointer, WnodeBufferSizeOffset, BufferSize);
            // Windows requires WNODE_FLAG_TRACED_GUID here; a client context of 1 selects the
            // query performance counter clock.
            Marshal.WriteInt32(NativePointer, WnodeFlagsOffset, WNODE_FLAG_TRACED_GUID);
            Marshal.WriteInt32(NativePointer, WnodeClientContextOffset, 1);
            // Both name offsets count from the start of the block and point at the areas that
            // follow the properties.
            Marshal.WriteInt32(NativePointer, LoggerNameOffsetOffset, LoggerNameOffset);
            Marshal.WriteInt32(NativePointer, LogFileNameOffsetOffset, LogFileNameOffset);
        }

        /// <summary>
        /// The memory lasts only until the finalizer runs, so a caller must keep the wrapper
        /// reachable while native code uses NativePointer.
        /// </summary>
        ~EventTracePropertiesWrapper()
        {
            Marshal.FreeHGlobal(NativePointer);
        }

        public IntPtr NativePointer { get; }

        public string LoggerName
        {
            set => WriteString(LoggerNameOffset, value);
        }

        public string LogFileName
        {
            set => WriteString(LogFileNameOffset, value);
        }

        public uint MaximumFileSizeInMB
        {
            set
            {
                Marshal.WriteInt32(NativePointer, MaximumFileSizeOffset, (int)value);
                // Setting a size also sets circular file mode, replacing the whole LogFileMode
                // value.
                Marshal.WriteInt32(NativePointer, LogFileModeOffset, EVENT_TRACE_FILE_MODE_CIRCULAR);
            }
        }

        private void WriteString(int offset, string value)
        {
            var chars = (value + '\0').ToCharArray();
            Marshal.Copy(chars, 0, NativePointer + offset, chars.Length);
        }
    }
}
