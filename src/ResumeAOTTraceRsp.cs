/*
 * Reply telling whether the session resumed; the empty constructor lets XmlSerializer build it.
 */
namespace Telemetry
{
    public class ResumeAOTTraceRsp
    {
        public ResumeAOTTraceRsp()
        {
        }

        public ResumeAOTTraceRsp(bool isResumed)
        {
            IsResumed = isResumed;
        }

        public bool IsResumed;
    }
}
