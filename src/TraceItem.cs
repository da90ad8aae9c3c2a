/*
 * Holds one captured trace event as two byte arrays: an 88-byte fixed header and an optional
 * user-data block. The internal constructor copies both out of a native record.
 * GetNativeStructPointer rebuilds such a record in unmanaged memory, and FreeNativeStructPointer
 * must later release it. Each read-only property decodes a header field at a fixed offset on
 * demand, so EventRecordContents must be set before any of them is read. JSON carries only the two
 * arrays, as uppercase hex strings under "R" and "U".
 */
using System;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Telemetry.Tracing
{
    public class TraceItem
    {
        [JsonConstructor]
        public TraceItem()
        {
        }

        /// <summary>
        /// The header must be copied first, because UserDataLength is read from the copied bytes.
        /// The user data is not inline: its address sits in the second pointer-sized slot after the
        /// header, at offset 88 + IntPtr.Size (96 in a 64-bit process). UserDataLength bytes are
        /// copied from there, and when the length is zero UserDataContents stays null.
        /// </summary>
        internal TraceItem(IntPtr rawData)
        {
            // Copy header
            EventRecordContents = new byte[88];
            Marshal.Copy(rawData, EventRecordContents, 0, EventRecordContents.Length);

            // Copy data
            if (UserDataLength > 0)
            {
                UserDataContents = new byte[UserDataLength];
                Marshal.Copy(
                    Marshal.ReadIntPtr(rawData, 88 + IntPtr.Size), 
                    UserDataContents, 
                    0, 
                    UserDataLength);
            }
        }

        /// <summary>
        /// Lays out the 88 header bytes followed by three pointer-sized slots, all zeroed so unused
        /// slots hold null pointers. User data gets its own HGlobal block, whose address goes into
        /// the same second slot the constructor reads. The caller owns both blocks and must hand
        /// the result to FreeNativeStructPointer.
        /// </summary>
        public IntPtr GetNativeStructPointer()
        {
            int numBytes = 88 + 3 * IntPtr.Size;
            IntPtr rawData = Marshal.AllocHGlobal(numBytes);

            TraceEventNativeMethods.FillMemory(rawData, (uint)numBytes, 0);

            // Copy Header
            Marshal.Copy(EventRecordContents, 0, rawData, 88);

            // Copy Data
            if (UserDataLength > 0)
            {
                IntPtr userDataPointer = Marshal.AllocHGlobal(UserDataLength);
                TraceEventNativeMethods.FillMemory(userDataPointer, UserDataLength, 0);
                Marshal.Copy(UserDataContents, 0, userDataPointer, UserDataLength);
                Marshal.WriteIntPtr(rawData, 88 + IntPtr.Size, userDataPointer);
            }

            return rawData;
        }

        /// <summary>
        /// The zero-fill in GetNativeStructPointer makes this slot IntPtr.Zero when there was no
        /// user data, so in that case only the outer block is freed.
        /// </summary>
        public void FreeNativeStructPointer(IntPtr rawData)
        {
            IntPtr userDataPointer = Marshal.ReadIntPtr(rawData, 88 + IntPtr.Size);
            if (userDataPointer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(userDataPointer);
            }
            Marshal.FreeHGlobal(rawData);
        }

        /// <summary>
        /// Fields are decoded with BitConverter, so multi-byte values use the running machine's
        /// byte order.
        /// </summary>
        [JsonIgnore]
        public UInt16 Size => BitConverter.ToUInt16(EventRecordContents, 0);

        [JsonIgnore]
        public UInt16 HeaderType => BitConverter.ToUInt16(EventRecordContents, 2);

        [JsonIgnore]
        public EventHeaderFlags Flags => (EventHeaderFlags)BitConverter.ToUInt16(EventRecordContents, 4);

        [JsonIgnore]
        public EventPropertyFlags EventProperty => (EventPropertyFlags)BitConverter.ToUInt16(EventRecordContents, 6);

        [JsonIgnore]
        public Int32 ThreadId => BitConverter.ToInt32(EventRecordContents, 8);

        [JsonIgnore]
        public Int32 ProcessId => BitConverter.ToInt32(EventRecordContents, 12);

        [JsonIgnore]
        public Int64 TimeStamp => BitConverter.ToInt64(EventRecordContents, 16);

        [JsonIgnore]
        public Guid ProviderGuid => GuidFromByteArray(EventRecordContents, 24);

        [JsonIgnore]
        public UInt16 MessageId => BitConverter.ToUInt16(EventRecordContents, 40);

        [JsonIgnore]
        public byte Version => EventRecordContents[42];

        [JsonIgnore]
        public byte Channel => EventRecordContents[43];

        [JsonIgnore]
        public byte Level => EventRecordContents[44];

        [JsonIgnore]
        public byte Opcode => EventRecordContents[45];

        [JsonIgnore]
        public UInt16 Task => BitConverter.ToUInt16(EventRecordContents, 46);

        [JsonIgnore]
        public UInt64 Keyword => BitConverter.ToUInt64(EventRecordContents, 48);

        [JsonIgnore]
        public Int32 KernelTime => BitConverter.ToInt32(EventRecordContents, 56);

        [JsonIgnore]
        public Int32 UserTime => BitConverter.ToInt32(EventRecordContents, 60);

        /// <summary>
        /// Covers the same eight bytes as KernelTime and UserTime together, as a second view of one
        /// storage area.
        /// </summary>
        [JsonIgnore]
        public UInt64 ProcessorTime => BitConverter.ToUInt64(EventRecordContents, 56);

        [JsonIgnore]
        public Guid ActivityId => GuidFromByteArray(EventRecordContents, 64);

        [JsonIgnore]
        public byte ProcessorNumber => EventRecordContents[80];

        [JsonIgnore]
        public byte Alignment => EventRecordContents[81];

        /// <summary>
        /// Overlaps ProcessorNumber and Alignment at offsets 80 and 81.
        /// </summary>
        [JsonIgnore]
        public UInt16 ProcessorIndex => BitConverter.ToUInt16(EventRecordContents, 80);

        [JsonIgnore]
        public UInt16 LoggerId => BitConverter.ToUInt16(EventRecordContents, 82);

        [JsonIgnore]
        public UInt16 ExtendedDataCount => BitConverter.ToUInt16(EventRecordContents, 84);

        [JsonIgnore]
        public UInt16 UserDataLength => BitConverter.ToUInt16(EventRecordContents, 86);

        /// <summary>
        /// TimeStamp is read as a Windows file time in 100-nanosecond ticks and is returned in UTC.
        /// </summary>
        [JsonIgnore]
        public DateTime Time => DateTime.FromFileTimeUtc(TimeStamp);

        [XmlIgnore]
        [JsonProperty("R")]
        public string EventRecordString
        {
            get => BytesToHex(EventRecordContents);
            set => EventRecordContents = HexToBytes(value);
        }

        [JsonIgnore]
        public byte[] EventRecordContents { get; set; }

        /// <summary>
        /// An empty string reads back as an empty array, not null, so the header's UserDataLength
        /// decides whether user data exists.
        /// </summary>
        [XmlIgnore]
        [JsonProperty("U")]
        public string UserDataString
        {
            get => BytesToHex(UserDataContents);
            set => UserDataContents = HexToBytes(value);
        }

        [JsonIgnore]
        public byte[] UserDataContents { get; set; }

        /// <summary>
        /// Takes a 4-byte field, two 2-byte fields and eight single bytes from startIndex onward,
        /// in that order.
        /// </summary>
        private Guid GuidFromByteArray(byte[] array, int startIndex)
        {
            return new Guid(
                BitConverter.ToInt32(array, startIndex),
                BitConverter.ToInt16(array, startIndex + 4),
                BitConverter.ToInt16(array, startIndex + 6),
                array[startIndex + 8],
                array[startIndex + 9],
                array[startIndex + 10],
                array[startIndex + 11],
                array[startIndex + 12],
                array[startIndex + 13],
                array[startIndex + 14],
                array[startIndex + 15]);
        }

        /// <summary>
        /// Writes two characters per byte, high nibble first: 60 gives 60/16 = 3 and 60%16 = 12, so
        /// "3C". A null array becomes an empty string.
        /// </summary>
        private string BytesToHex(byte[] bytes)
        {
            if (bytes == null)
            {
                return string.Empty;
            }

            var c = new char[bytes.Length * 2];
            for (var i = 0; i < bytes.Length; i++)
            {
                c[i * 2] = GetHexChar(bytes[i] / 16);
                c[i * 2 + 1] = GetHexChar(bytes[i] % 16);
            }
            return new string(c);
        }

        /// <summary>
        /// An odd-length string gets a leading '0', so "ABC" becomes "0ABC" and yields 0x0A and
        /// 0xBC. Each byte is the high digit times 16 plus the low digit.
        /// </summary>
        private byte[] HexToBytes(string hex)
        {
            if (hex.Length % 2 == 1)
            {
                hex = '0' + hex;
            }
            var bytes = new byte[hex.Length / 2];
            for (var i = 0; i < bytes.Length; i++)
            {
                bytes[i] = (byte)((GetByteForHexChar(hex[i * 2]) * 16) + GetByteForHexChar(hex[(i * 2) + 1]));
            }

            return bytes;
        }

        /// <summary>
        /// Only digits and uppercase 'A' to 'F' are recognized; lowercase letters and any other
        /// character map to 0 without an error.
        /// </summary>
        private byte GetByteForHexChar(char p)
        {
            switch (p)
            {
                case '0':
                    return 0;
                case '1':
                    return 1;
                case '2':
                    return 2;
                case '3':
                    return 3;
                case '4':
                    return 4;
                case '5':
                    return 5;
                case '6':
                    return 6;
                case '7':
                    return 7;
                case '8':
                    return 8;
                case '9':
                    return 9;
                case 'A':
                    return 10;
                case 'B':
                    return 11;
                case 'C':
                    return 12;
                case 'D':
                    return 13;
                case 'E':
                    return 14;
                case 'F':
                    return 15;
                default:
                    return 0;
            }
        }

        private static char GetHexChar(int i)
        {
            return (i < 10) ?
                (char)(i + '0') :
                (char)(i - 10 + 'A');
        }
    }
}
