/*
 * Bit flags of an ETW event header's Flags field; TraceItem exposes a record's flags as this type,
 * read from header bytes 4 and 5.
 */
using System;

namespace Telemetry.Tracing
{
    // EVENT_HEADER_FLAG_*
    [Flags]
    public enum EventHeaderFlags : ushort
    {
        ExtendedInfo = 0x0001,
        PrivateSession = 0x0002,
        StringOnly = 0x0004,
        TraceMessage = 0x0008,
        NoCpuTime = 0x0010,
        Header32Bit = 0x0020,
        Header64Bit = 0x0040,
        DecodeGuid = 0x0080,
        ClassicHeader = 0x0100,
        ProcessorIndex = 0x0200
    }
}
