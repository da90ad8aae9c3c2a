using System;
using System.Collections.Generic;

namespace Telemetry.Tracing
{
    public static class ProviderWhiteList
    {
        public class Provider
        {
            public Guid guid;
            public byte traceLevel;
            public ulong classFlags;
        }

        // The providers that the AoT session enables, as the configuration names them.
        public static List<Provider> Providers => Configuration.Current.Providers;
    }
}
