/*
 * Names one trace file by its full path, in a form XmlSerializer can write and read.
 */
using System.IO;

namespace Telemetry.Tracing
{
    public class OneTraceFile
    {
        public OneTraceFile()
        {
        }

        public OneTraceFile(FileInfo file)
        {
            FullName = file.FullName;
        }

        public string FullName;
    }
}
