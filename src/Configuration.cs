using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Telemetry.Tracing;

namespace Telemetry
{
    public class Configuration
    {
        // Read afresh at each access, so that an edited Telemetry.json is seen at the next Interrupt().
        public static Configuration Current =>
            JsonConvert.DeserializeObject<Configuration>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Telemetry.json")));

        public string AotProcessNamedPipeName { get; set; }

        public string ListenerParameters { get; set; }

        public string AotTraceLocation { get; set; }

        public uint MaxAotTraceSizeInMB { get; set; }

        public int MaxAotTraceFiles { get; set; }

        public List<string> AotTraceAcl { get; set; }

        public List<ProviderWhiteList.Provider> Providers { get; set; }
    }
}
