/*
 * Builds and parses a reliable packet carrying one Requester block. The block holds three ids, a
 * position and a direction, a name, an int Type, Range and Arc floats, a 64-bit region handle and
 * a byte. It is 93 fixed bytes plus a name of up to 255 bytes preceded by a one-byte length, so
 * its Length depends on the name. ToBytes writes the header, the block and any acks in that order.
 * FromBytes must read the fields in exactly the order ToBytes writes them, with multi-byte numbers
 * little-endian on the wire whatever the host's byte order.
 */
using libsecondlife;
using System;
using System.Text;

namespace libsecondlife.Packets
{


    public class ScriptSensorRequestPacket : Packet
    {
        #region Block Definitions
        /// <summary>
        /// The fixed part is 3 × 16 id bytes, 12 for the position, 12 for the direction, 4 each for
        /// Type, Range and Arc, 8 for RegionHandle and 1 for SearchRegions, 93 in all.
        /// </summary>
        public class RequesterBlock
        {
            public LLUUID SourceID;
            public LLUUID RequestID;
            public LLUUID SearchID;
            public LLVector3 SearchPos;
            public LLQuaternion SearchDir;
            private byte[] _searchname;
            /// <summary>
            /// The length travels in one byte, so the setter refuses more than 255 bytes. It stores
            /// its own copy, so later changes to the caller's array do not reach the block; null is
            /// kept as null.
            /// </summary>
            public byte[] SearchName
            {
                get { return _searchname; }
                set
                {
                    if (value == null)
                    {
                        _searchname = null;
                        return;
                    }
                    if (value.Length > 255) throw new OverflowException("Value exceeds 255 characters");
                    _searchname = new byte[value.Length];
                    Buffer.BlockCopy(value, 0, _searchname, 0, value.Length);
                }
            }
            public int Type;
            public float Range;
            public float Arc;
            public ulong RegionHandle;
            public byte SearchRegions;

            public int Length
            {
                get
                {
                    int length = 93;
                    // Adds one length byte plus the name, e.g. a 5-byte name gives 99. A null name
                    // is sent as an empty one, 94.
                    length += 1 + (SearchName == null ? 0 : SearchName.Length);
                    return length;
                }
            }

            public RequesterBlock()
            {
            }
            public RequesterBlock(byte[] bytes, ref int i)
            {
                FromBytes(bytes, ref i);
            }
            public void FromBytes(byte[] bytes, ref int i)
            {
                try
                {
                    SourceID.FromBytes(bytes, i); i += 16;
                    RequestID.FromBytes(bytes, i); i += 16;
                    SearchID.FromBytes(bytes, i); i += 16;
                    SearchPos.FromBytes(bytes, i); i += 12;
                    // The position and the direction take 12 bytes each.
                    SearchDir.FromBytes(bytes, i, true); i += 12;
                    // A length byte, then that many name bytes; a zero length gives an empty
                    // array, not null.
                    int length = bytes[i++];
                    _searchname = new byte[length];
                    Buffer.BlockCopy(bytes, i, _searchname, 0, length); i += length;
                    // Little-endian int: bytes 01 02 00 00 give 513, and FF FF FF FF give -1
                    // because the top byte lands in the sign bit.
                    Type = bytes[i++] + (bytes[i++] << 8) + (bytes[i++] << 16) + (bytes[i++] << 24);
                    // On big-endian hosts the four bytes are reversed in the input array itself
                    // before BitConverter reads them.
                    if (!BitConverter.IsLittleEndian) Array.Reverse(bytes, i, 4);
                    Range = BitConverter.ToSingle(bytes, i); i += 4;
                    if (!BitConverter.IsLittleEndian) Array.Reverse(bytes, i, 4);
                    Arc = BitConverter.ToSingle(bytes, i); i += 4;
                    // Each byte is widened to ulong before shifting; shifts of 32 or more on an
                    // int would wrap round instead of reaching the high bits.
                    RegionHandle = bytes[i++] + ((ulong)bytes[i++] << 8) + ((ulong)bytes[i++] << 16) + ((ulong)bytes[i++] << 24) + ((ulong)bytes[i++] << 32) + ((ulong)bytes[i++] << 40) + ((ulong)bytes[i++] << 48) + ((ulong)bytes[i++] << 56);
                    SearchRegions = bytes[i++];

                }
                catch (Exception)
                {
                    // Any failure, including a name length that runs past the end of the buffer,
                    // becomes MalformedDataException, with i left wherever the read stopped.
                    throw new MalformedDataException();
                }
            }

            /// <summary>
            /// Needs Length bytes free at i. The packet's ToBytes sizes the array with that same
            /// Length, which also counts a null name as empty, so the two agree.
            /// </summary>
            public void ToBytes(byte[] bytes, ref int i)
            {
                Buffer.BlockCopy(SourceID.GetBytes(), 0, bytes, i, 16); i += 16;
                Buffer.BlockCopy(RequestID.GetBytes(), 0, bytes, i, 16); i += 16;
                Buffer.BlockCopy(SearchID.GetBytes(), 0, bytes, i, 16); i += 16;
                Buffer.BlockCopy(SearchPos.GetBytes(), 0, bytes, i, 12); i += 12;
                Buffer.BlockCopy(SearchDir.GetBytes(), 0, bytes, i, 12); i += 12;
                // Logs, then sends a null name as an empty one.
                if (SearchName == null) { Console.WriteLine("Warning: SearchName is null, in " + this.GetType()); }
                byte[] searchName = SearchName ?? new byte[0];
                bytes[i++] = (byte)searchName.Length;
                Buffer.BlockCopy(searchName, 0, bytes, i, searchName.Length); i += searchName.Length;
                // Type is written low byte first, the reverse of how FromBytes assembles it.
                bytes[i++] = (byte)(Type % 256);
                bytes[i++] = (byte)((Type >> 8) % 256);
                bytes[i++] = (byte)((Type >> 16) % 256);
                bytes[i++] = (byte)((Type >> 24) % 256);
                // BitConverter gives host byte order, so the bytes are flipped on big-endian hosts
                // to keep the wire little-endian.
                Byte[] RangeBytes = BitConverter.GetBytes(Range);
                if (!BitConverter.IsLittleEndian) Array.Reverse(RangeBytes, 0, 4); Buffer.BlockCopy(RangeBytes, 0, bytes, i, 4); i += 4;
                Byte[] ArcBytes = BitConverter.GetBytes(Arc);
                if (!BitConverter.IsLittleEndian) Array.Reverse(ArcBytes, 0, 4);
                Buffer.BlockCopy(ArcBytes, 0, bytes, i, 4); i += 4;
                // Eight bytes, low byte first, matching the shifts in FromBytes.
                bytes[i++] = (byte)(RegionHandle % 256);
                bytes[i++] = (byte)((RegionHandle >> 8) % 256);
                bytes[i++] = (byte)((RegionHandle >> 16) % 256);
                bytes[i++] = (byte)((RegionHandle >> 24) % 256);
                bytes[i++] = (byte)((RegionHandle >> 32) % 256);
                bytes[i++] = (byte)((RegionHandle >> 40) % 256);
                bytes[i++] = (byte)((RegionHandle >> 48) % 256);
                bytes[i++] = (byte)((RegionHandle >> 56) % 256);
                bytes[i++] = SearchRegions;
            }

            public override string ToString()
            {
                StringBuilder output = new StringBuilder();
                output.AppendLine("-- Requester --");
                output.AppendLine(String.Format("SourceID: {0}", SourceID));
                output.AppendLine(String.Format("RequestID: {0}", RequestID));
                output.AppendLine(String.Format("SearchID: {0}", SearchID));
                output.AppendLine(String.Format("SearchPos: {0}", SearchPos));
                output.AppendLine(String.Format("SearchDir: {0}", SearchDir));
                Helpers.FieldToString(output, SearchName, "SearchName"); output.Append(Environment.NewLine);
                output.AppendLine(String.Format("Type: {0}", Type));
                output.AppendLine(String.Format("Range: {0}", Range));
                output.AppendLine(String.Format("Arc: {0}", Arc));
                output.AppendLine(String.Format("RegionHandle: {0}", RegionHandle));
                output.Append(String.Format("SearchRegions: {0}", SearchRegions));

                return output.ToString();
            }
        }
        #endregion Block Definitions

        #region Packet Fields
        private Header header;
        public override Header Header { get { return header; } set { header = value; } }
        public override PacketType Type { get { return PacketType.ScriptSensorRequest; } }

        public RequesterBlock Requester;
        #endregion Packet Fields

        /// <summary>
        /// A new packet gets a LowHeader with this type's ID, marked reliable, and an empty
        /// Requester whose name stays null until set.
        /// </summary>
        public ScriptSensorRequestPacket()
        {
            header = new LowHeader();
            header.ID = 247;
            header.Reliable = true;
            Requester = new RequesterBlock();
        }

        public ScriptSensorRequestPacket(byte[] bytes, ref int i)
            : this()
        {
            int packetEnd = bytes.Length - 1;
            FromBytes(bytes, ref i, ref packetEnd, null);
        }

        public override void FromBytes(byte[] bytes, ref int i, ref int packetEnd, byte[] zeroBuffer)
        {
            header.FromBytes(bytes, ref i, ref packetEnd);

            // Zero-coded data is decoded only when a buffer is given; the constructors pass null.
            if (header.Zerocoded && zeroBuffer != null)
            {
                // Converts the inclusive end index to a length for ZeroDecode and converts its
                // result back. The block is then read from the decoded buffer at the same i.
                packetEnd = Helpers.ZeroDecode(bytes, packetEnd + 1, zeroBuffer) - 1;
                bytes = zeroBuffer;
            }

            Requester.FromBytes(bytes, ref i);
        }

        public ScriptSensorRequestPacket(Header head, byte[] bytes, ref int i)
            : this()
        {
            int packetEnd = bytes.Length - 1;
            FromBytes(head, bytes, ref i, ref packetEnd, null);
        }

        /// <summary>
        /// Takes a header the caller has already read; i must point at the Requester block.
        /// </summary>
        public override void FromBytes(Header head, byte[] bytes, ref int i, ref int packetEnd, byte[] zeroBuffer)
        {
            this.Header = head;
            if (head.Zerocoded && zeroBuffer != null)
            {
                packetEnd = Helpers.ZeroDecode(bytes, packetEnd + 1, zeroBuffer) - 1;
                bytes = zeroBuffer;
            }

            Requester.FromBytes(bytes, ref i);
        }

        public override byte[] ToBytes()
        {
            // A 5-byte name gives 10 + 99 = 109 bytes with no acks. Pending acks then add 4 bytes
            // each, plus 1 once.
            int length = 10;
            length += Requester.Length;
            if (header.AckList.Length > 0) length += (header.AckList.Length * 4) + 1;
            byte[] bytes = new byte[length];
            int i = 0;
            header.ToBytes(bytes, ref i);
            Requester.ToBytes(bytes, ref i);
            if (header.AckList.Length > 0) header.AcksToBytes(bytes, ref i);
            return bytes;
        }

        public override string ToString()
        {
            string output = "--- ScriptSensorRequest ---" + Environment.NewLine;
            output += Requester.ToString() + Environment.NewLine;
            return output;
        }
    }
}
