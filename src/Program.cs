using System;
using System.Diagnostics;

namespace Telemetry
{
    public static class Program
    {
        public static void Main()
        {
            Trace.Listeners.Add(new ConsoleTraceListener());

            var listener = new Tracing.TraceListener();
            listener.Start();

            // Each line read means the configuration was edited: re-read it.
            while (Console.ReadLine() != null)
            {
                listener.Interrupt();
            }

            listener.Stop();
        }
    }
}
