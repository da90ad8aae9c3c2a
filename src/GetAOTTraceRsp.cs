/*
 * Reply to a trace request carrying events, metadata and files; the empty constructor lets
 * XmlSerializer build it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Telemetry.Tracing;

namespace Telemetry
{
    public class GetAOTTraceRsp
    {
        public GetAOTTraceRsp()
        {
        }

        public GetAOTTraceRsp(List<TraceItem> events, List<TraceItem> metaData, FileInfo[] traceFiles)
        {
            Events = events;
            MetaData = metaData;
            // A null file array leaves Files null.
            Files = traceFiles?.Select(file => new OneTraceFile(file)).ToArray();
        }

        public List<TraceItem> Events;

        public List<TraceItem> MetaData;

        public OneTraceFile[] Files;
    }
}
