/*
 * Bit flags of an ETW event header's EventProperty field, which can be combined.
 */
using System;

namespace Telemetry.Tracing
{
    // EVENT_HEADER_PROPERTY_*
    [Flags]
    public enum EventPropertyFlags : ushort
    {
        Xml = 0x0001,
        ForwardedXml = 0x0002,
        LegacyEventLog = 0x0004,
        Reloggable = 0x0008
    }
}
