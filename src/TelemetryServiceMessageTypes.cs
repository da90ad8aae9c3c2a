/*
 * Message type numbers on the pipe; each reply's number is its request's number plus one.
 */
namespace Telemetry
{
    public enum TelemetryServiceMessageTypes
    {
        MsgTypeGetAOTTraceReq = 0,
        MsgTypeGetAOTTraceRsp = 1,
        MsgTypeInterruptAOTTraceReq = 2,
        MsgTypeInterruptAOTTraceRsp = 3,
        MsgTypeResumeAOTTraceReq = 4,
        MsgTypeResumeAOTTraceRsp = 5
    }
}
