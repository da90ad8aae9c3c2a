/*
 * Manages the folder of AoT trace files; SetConfiguration must run before the other calls, because
 * they read the folder, size cap and file limit it loads from the configuration. Names are
 * timestamps that sort in creation order, so CleanTraceFiles can trim by name, while
 * GetTraceFilesByTime selects by last write time.
 */
using System;
using System.IO;
using System.Linq;

namespace Telemetry.Tracing
{
    // Where the AoT trace files go, how many of them stay, and which are handed out.
    public class AotTraceCache
    {
        private const string AotFilePattern = "AoT_*.etl";

        private DateTime _lastFileTime = DateTime.MinValue;

        private int _maxAotTraceFiles;

        public string TraceLocation { get; private set; }

        public uint MaxAotTraceSizeInMB { get; private set; }

        public void SetConfiguration()
        {
            var configuration = Configuration.Current;
            // Path.Combine keeps an absolute configured path as it is and places a relative one
            // under the program's base directory.
            TraceLocation = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, configuration.AotTraceLocation);
            Directory.CreateDirectory(TraceLocation);
            MaxAotTraceSizeInMB = configuration.MaxAotTraceSizeInMB;
            _maxAotTraceFiles = configuration.MaxAotTraceFiles;
        }

        public string GetNewAotFileName()
        {
            var now = DateTime.UtcNow;
            // Each name is at least 1 ms after the previous one: two calls within the same
            // millisecond at .005 give .005 and .006.
            _lastFileTime = now > _lastFileTime.AddMilliseconds(1) ? now : _lastFileTime.AddMilliseconds(1);
            return $"AoT_{_lastFileTime:yyyyMMddHHmmssfff}.etl";
        }

        // Keeps the newest files, leaving room for the one that the next session writes.
        public void CleanTraceFiles()
        {
            // With MaxAotTraceFiles 3 the two newest files stay; a limit of 0 or 1 deletes every
            // AoT file. Files that don't match the pattern are left alone.
            foreach (var file in AotTraceFiles().OrderByDescending(f => f.Name).Skip(Math.Max(_maxAotTraceFiles - 1, 0)))
            {
                file.Delete();
            }
        }

        public FileInfo[] GetTraceFilesByTime(int traceDuration)
        {
            var since = DateTime.UtcNow.AddSeconds(-traceDuration);
            return AotTraceFiles().Where(f => f.LastWriteTimeUtc >= since).OrderBy(f => f.LastWriteTimeUtc).ToArray();
        }

        private FileInfo[] AotTraceFiles()
        {
            return new DirectoryInfo(TraceLocation).GetFiles(AotFilePattern);
        }
    }
}
