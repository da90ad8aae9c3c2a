/*
 * Empty request body asking for the AoT session to resume.
 */
namespace Telemetry
{
    public class ResumeAOTTraceReq
    {
    }
}
