/*
 * Decides whether a named listener is enabled by reading ListenerParameters from the configuration
 * each time it is called.
 */
using System;
using System.Linq;

namespace Telemetry.Collection
{
    public static class ListenerParameterParser
    {
        // ListenerParameters is a list such as "trace=true;counters=false".
        public static bool IsListenerEnabled(string name)
        {
            // An entry that has no '=' or more than one is ignored, and an absent name gives
            // false; "Trace=TRUE" enables "trace".
            return Configuration.Current.ListenerParameters
                .Split(';')
                .Select(entry => entry.Split('='))
                .Any(pair => pair.Length == 2
                    && string.Equals(pair[0].Trim(), name, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(pair[1].Trim(), "true", StringComparison.OrdinalIgnoreCase));
        }
    }
}
