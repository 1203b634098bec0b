/*
 * Builds and parses a reliable packet with a single Script block: an object id, an item id and a
 * running flag. The block holds two 16-byte ids and one flag byte, 33 bytes in all. ToBytes writes
 * the header, the block and any pending acks. The FromBytes overloads read the block after a
 * header that is either read from the buffer or supplied by the caller.
 */
using libsecondlife;
using System;
using System.Text;

namespace libsecondlife.Packets
{


    public class ScriptRunningReplyPacket : Packet
    {
        #region Block Definitions
        /// <summary>
        /// The flag adds one byte after the two ids, so Length is 33.
        /// </summary>
        public class ScriptBlock
        {
            public LLUUID ObjectID;
            public LLUUID ItemID;
            public bool Running;

            public int Length
            {
                get
                {
                    return 33;
                }
            }

            public ScriptBlock()
            {
            }
            public ScriptBlock(byte[] bytes, ref int i)
            {
                FromBytes(bytes, ref i);
            }
            public void FromBytes(byte[] bytes, ref int i)
            {
                try
                {
                    ObjectID.FromBytes(bytes, i); i += 16;
                    ItemID.FromBytes(bytes, i); i += 16;
                    // Any nonzero byte reads as true. A buffer too short for the flag ends in
                    // MalformedDataException, with i already moved past the ids.
                    Running = bytes[i++] != 0;

                }
                catch (Exception)
                {
                    throw new MalformedDataException();
                }
            }

            public void ToBytes(byte[] bytes, ref int i)
            {
                Buffer.BlockCopy(ObjectID.GetBytes(), 0, bytes, i, 16); i += 16;
                Buffer.BlockCopy(ItemID.GetBytes(), 0, bytes, i, 16); i += 16;
                // Writes true as 1 and false as 0, so a flag read from a byte such as 7 goes back
                // out as 1.
                bytes[i++] = (Running ? (byte)1 : (byte)0);
            }

            public override string ToString()
            {
                StringBuilder output = new StringBuilder();
                output.AppendLine("-- Script --");
                output.AppendLine(String.Format("ObjectID: {0}", ObjectID));
                output.AppendLine(String.Format("ItemID: {0}", ItemID));
                output.Append(String.Format("Running: {0}", Running));

                return output.ToString();
            }
        }
        #endregion Block Definitions

        #region Packet Fields
        private Header header;
        public override Header Header { get { return header; } set { header = value; } }
        public override PacketType Type { get { return PacketType.ScriptRunningReply; } }

        public ScriptBlock Script;
        #endregion Packet Fields

        /// <summary>
        /// Starts with a LowHeader holding this packet's ID, marked reliable, and an empty block
        /// ready to be filled.
        /// </summary>
        public ScriptRunningReplyPacket()
        {
            header = new LowHeader();
            header.ID = 244;
            header.Reliable = true;
            Script = new ScriptBlock();
        }

        public ScriptRunningReplyPacket(byte[] bytes, ref int i)
            : this()
        {
            // The block is read up to the end of the array, whose last index is Length - 1.
            int packetEnd = bytes.Length - 1;
            FromBytes(bytes, ref i, ref packetEnd, null);
        }

        public override void FromBytes(byte[] bytes, ref int i, ref int packetEnd, byte[] zeroBuffer)
        {
            // Reading the header moves i on to the Script block.
            header.FromBytes(bytes, ref i, ref packetEnd);

            if (header.Zerocoded && zeroBuffer != null)
            {
                // packetEnd is an inclusive last index, hence the +1 before decoding and the -1
                // after. The block is then read from the decoded buffer at the unchanged i.
                packetEnd = Helpers.ZeroDecode(bytes, packetEnd + 1, zeroBuffer) - 1;
                bytes = zeroBuffer;
            }

            Script.FromBytes(bytes, ref i);
        }

        public ScriptRunningReplyPacket(Header head, byte[] bytes, ref int i)
            : this()
        {
            int packetEnd = bytes.Length - 1;
            FromBytes(head, bytes, ref i, ref packetEnd, null);
        }

        /// <summary>
        /// The caller's header replaces this packet's own, and i must already sit at the block.
        /// </summary>
        public override void FromBytes(Header head, byte[] bytes, ref int i, ref int packetEnd, byte[] zeroBuffer)
        {
            this.Header = head;
            if (head.Zerocoded && zeroBuffer != null)
            {
                packetEnd = Helpers.ZeroDecode(bytes, packetEnd + 1, zeroBuffer) - 1;
                bytes = zeroBuffer;
            }

            Script.FromBytes(bytes, ref i);
        }

        public override byte[] ToBytes()
        {
            // With no acks the packet is 10 + 33 = 43 bytes; two acks add 2 * 4 + 1 = 9, giving
            // 52.
            int length = 10;
            length += Script.Length;
            if (header.AckList.Length > 0) length += (header.AckList.Length * 4) + 1;
            byte[] bytes = new byte[length];
            int i = 0;
            header.ToBytes(bytes, ref i);
            Script.ToBytes(bytes, ref i);
            if (header.AckList.Length > 0) header.AcksToBytes(bytes, ref i);
            return bytes;
        }

        public override string ToString()
        {
            string output = "--- ScriptRunningReply ---" + Environment.NewLine;
            output += Script.ToString() + Environment.NewLine;
            return output;
        }
    }
}
