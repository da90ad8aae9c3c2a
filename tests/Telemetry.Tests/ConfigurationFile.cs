using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telemetry.Tests
{
    // Edits the Telemetry.json beside the tests, as a user edits the program's, and puts it back at the end.
    public sealed class ConfigurationFile : IDisposable
    {
        public const string Name = "Telemetry.json";

        private static readonly string Path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Name);

        private readonly string _shipped = File.ReadAllText(Path);

        public void Set(string key, JToken value)
        {
            var configuration = JObject.Parse(File.ReadAllText(Path));
            configuration[key] = value;
            File.WriteAllText(Path, configuration.ToString());
        }

        public void Dispose()
        {
            File.WriteAllText(Path, _shipped);
        }
    }
}
