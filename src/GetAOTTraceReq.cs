/*
 * Request for the AoT trace files of a recent time window.
 */
namespace Telemetry
{
    public class GetAOTTraceReq
    {
        // In seconds.
        public int duration;
    }
}
