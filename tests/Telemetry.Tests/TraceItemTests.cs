/*
 * Round-trips a TraceItem through its native record and through JSON, checking header fields read
 * from the bytes.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Telemetry.Tracing;
using Xunit;

namespace Telemetry.Tests
{
    public class TraceItemTests
    {
        [Fact]
        public void NativeRecordAndJsonKeepTheHeaderAndUserData()
        {
            // 88 bytes fill the fixed part of an EVENT_RECORD; bytes 86 and 87 hold the user data
            // length, set to 3 to match the three user data bytes.
            var header = Enumerable.Range(0, 88).Select(i => (byte)i).ToArray();
            BitConverter.GetBytes((ushort)3).CopyTo(header, 86);
            var item = new TraceItem { EventRecordContents = header, UserDataContents = new byte[] { 0xA1, 0xB2, 0xC3 } };

            var native = item.GetNativeStructPointer();
            var copy = new TraceItem(native);
            // Freeing the native record before the checks shows that the copy holds its own bytes.
            item.FreeNativeStructPointer(native);

            Assert.Equal(header, copy.EventRecordContents);
            Assert.Equal(item.UserDataContents, copy.UserDataContents);
            Assert.Equal(BitConverter.ToInt32(header, 12), copy.ProcessId);
            Assert.Equal(new Guid(header.Skip(24).Take(16).ToArray()), copy.ProviderGuid);
            // Flags come from bytes 4 and 5, which hold 4 and 5, read little-endian as 0x0504.
            Assert.Equal((EventHeaderFlags)0x0504, copy.Flags);

            var json = JsonConvert.SerializeObject(copy);
            Assert.Equal(new[] { "R", "U" }, Newtonsoft.Json.Linq.JObject.Parse(json).Properties().Select(p => p.Name));
            var readBack = JsonConvert.DeserializeObject<TraceItem>(json);
            Assert.Equal(header, readBack.EventRecordContents);
            Assert.Equal(item.UserDataContents, readBack.UserDataContents);
        }
    }
}
