/*
 * Checks that names and values match regardless of case, that a false entry disables a listener,
 * and that an absent name counts as disabled.
 */
using Telemetry.Collection;
using Xunit;

namespace Telemetry.Tests
{
    public class ListenerParameterParserTests
    {
        [Fact]
        public void ListenerIsEnabledOnlyWhereItsEntrySaysTrue()
        {
            using (var configuration = new ConfigurationFile())
            {
                configuration.Set("ListenerParameters", "Trace=TRUE;counters=false");

                Assert.True(ListenerParameterParser.IsListenerEnabled("trace"));
                Assert.False(ListenerParameterParser.IsListenerEnabled("counters"));
                Assert.False(ListenerParameterParser.IsListenerEnabled("events"));
            }
        }
    }
}
