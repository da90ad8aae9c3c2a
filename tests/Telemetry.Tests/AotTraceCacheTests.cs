/*
 * Tests the trace cache against a fresh temporary folder set in the configuration file with a
 * limit of three files; Dispose deletes the folder and restores the file.
 */
using System;
using System.IO;
using System.Linq;
using Telemetry.Tracing;
using Xunit;

namespace Telemetry.Tests
{
    public sealed class AotTraceCacheTests : IDisposable
    {
        private readonly ConfigurationFile _configuration = new ConfigurationFile();
        private readonly string _location = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly AotTraceCache _cache = new AotTraceCache();

        public AotTraceCacheTests()
        {
            _configuration.Set("AotTraceLocation", _location);
            _configuration.Set("MaxAotTraceFiles", 3);
            // The settings are read only here, so they must be written before this call.
            _cache.SetConfiguration();
        }

        public void Dispose()
        {
            Directory.Delete(_location, true);
            _configuration.Dispose();
        }

        [Fact]
        public void CleanTraceFilesKeepsTheNewestAndLeavesOtherFilesAlone()
        {
            // Four names in sequence; a limit of three keeps only the last two, since one place is
            // left for the next session's file.
            var names = Enumerable.Range(0, 4).Select(i => _cache.GetNewAotFileName()).ToList();
            foreach (var name in names.Concat(new[] { "notes.txt" }))
            {
                File.WriteAllText(Path.Combine(_location, name), name);
            }

            _cache.CleanTraceFiles();

            // notes.txt survives, and the sorted comparison works because the names order by time.
            Assert.Equal(names.Skip(2).Concat(new[] { "notes.txt" }), Directory.GetFiles(_location).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public void GetTraceFilesByTimeLeavesOutFilesWrittenBeforeTheWindow()
        {
            var old = Path.Combine(_location, _cache.GetNewAotFileName());
            var recent = Path.Combine(_location, _cache.GetNewAotFileName());
            File.WriteAllText(old, "old");
            File.WriteAllText(recent, "recent");
            // Ten minutes back puts the older file outside a 60-second window.
            File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddMinutes(-10));

            Assert.Equal(new[] { recent }, _cache.GetTraceFilesByTime(60).Select(file => file.FullName));
        }
    }
}
