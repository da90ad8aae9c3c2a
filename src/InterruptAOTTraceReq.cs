/*
 * Request to interrupt the AoT trace, naming a mutex to wait on.
 */
namespace Telemetry
{
    public class InterruptAOTTraceReq
    {
        public string MutexName;
    }
}
