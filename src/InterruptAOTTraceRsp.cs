/*
 * Reply to an interrupt, telling whether the session was flushed; the empty constructor lets
 * XmlSerializer build it.
 */
namespace Telemetry
{
    public class InterruptAOTTraceRsp
    {
        public InterruptAOTTraceRsp()
        {
        }

        public InterruptAOTTraceRsp(bool isFlushed)
        {
            IsFlushed = isFlushed;
        }

        public bool IsFlushed;
    }
}
