/*
 * Checks that TraceStream yields the same UTF-8 JSON text whether it is read in large chunks or
 * one byte at a time.
 */
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Telemetry.Tracing;
using Xunit;

namespace Telemetry.Tests
{
    public class TraceStreamTests
    {
        [Fact]
        public void EveryReadSizeGivesTheSameWholeArray()
        {
            var files = new[] { "{\"file\":1}", "{\"file\":2}" }.Select(text =>
            {
                var path = Path.GetTempFileName();
                File.WriteAllText(path, text);
                return new OneTraceFile { FullName = path };
            }).ToArray();

            string ReadAll(int bufferSize)
            {
                // The items are built inside ReadAll because each stream consumes its enumerator.
                var items = Enumerable.Range(1, 3).Select(i => new TraceItem { EventRecordContents = new byte[88], UserDataContents = new[] { (byte)i } });
                var stream = new TraceStream(items.GetEnumerator(), null, files);
                var text = new MemoryStream();
                var buffer = new byte[bufferSize];
                int count;
                while ((count = stream.Read(buffer, 0, bufferSize)) > 0)
                {
                    text.Write(buffer, 0, count);
                }
                return Encoding.UTF8.GetString(text.ToArray());
            }

            var whole = ReadAll(1 << 16);
            // Three items and two files make five array elements.
            Assert.Equal(5, JArray.Parse(whole).Count);
            // A one-byte buffer forces a stop after every byte, so equal text shows that each read
            // resumes where the previous one ended.
            Assert.Equal(whole, ReadAll(1));

            foreach (var file in files)
            {
                File.Delete(file.FullName);
            }
        }
    }
}
