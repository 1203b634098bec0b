/*
 * Builds and parses a reliable packet that carries an object id and an item id along with the
 * sender's agent and session ids. The packet holds two fixed blocks of 32 bytes each, AgentData
 * then Script. ToBytes writes the header, both blocks in that order and any pending acks. Both
 * FromBytes overloads read the blocks back in the same order once the header is dealt with, either
 * read from the bytes or passed in. Each block copies its ids in and out of the buffer at a
 * running offset i, which it leaves just past itself for the next block.
 */
using libsecondlife;
using System;
using System.Text;

namespace libsecondlife.Packets
{


    public class ScriptResetPacket : Packet
    {
        #region Block Definitions
        /// <summary>
        /// Two 16-byte ids back to back, hence a fixed Length of 32.
        /// </summary>
        public class AgentDataBlock
        {
            public LLUUID AgentID;
            public LLUUID SessionID;

            public int Length
            {
                get
                {
                    return 32;
                }
            }

            public AgentDataBlock()
            {
            }
            public AgentDataBlock(byte[] bytes, ref int i)
            {
                FromBytes(bytes, ref i);
            }
            /// <summary>
            /// Reads from offset i and leaves i just past the block. Any exception, such as running
            /// off the end of a short buffer, becomes MalformedDataException, and by then i may
            /// already have moved on by 16.
            /// </summary>
            public void FromBytes(byte[] bytes, ref int i)
            {
                try
                {
                    AgentID.FromBytes(bytes, i); i += 16;
                    SessionID.FromBytes(bytes, i); i += 16;

                }
                catch (Exception)
                {
                    throw new MalformedDataException();
                }
            }

            /// <summary>
            /// The caller must size the array so that 32 bytes fit at i; the packet's ToBytes does
            /// this through Length.
            /// </summary>
            public void ToBytes(byte[] bytes, ref int i)
            {
                Buffer.BlockCopy(AgentID.GetBytes(), 0, bytes, i, 16); i += 16;
                Buffer.BlockCopy(SessionID.GetBytes(), 0, bytes, i, 16); i += 16;
            }

            public override string ToString()
            {
                StringBuilder output = new StringBuilder();
                output.AppendLine("-- AgentData --");
                output.AppendLine(String.Format("AgentID: {0}", AgentID));
                // Append rather than AppendLine, so the packet's ToString decides the newline
                // after the last field.
                output.Append(String.Format("SessionID: {0}", SessionID));

                return output.ToString();
            }
        }

        public class ScriptBlock
        {
            public LLUUID ObjectID;
            public LLUUID ItemID;

            public int Length
            {
                get
                {
                    return 32;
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
            }

            public override string ToString()
            {
                StringBuilder output = new StringBuilder();
                output.AppendLine("-- Script --");
                output.AppendLine(String.Format("ObjectID: {0}", ObjectID));
                output.Append(String.Format("ItemID: {0}", ItemID));

                return output.ToString();
            }
        }
        #endregion Block Definitions

        #region Packet Fields
        private Header header;
        public override Header Header { get { return header; } set { header = value; } }
        public override PacketType Type { get { return PacketType.ScriptReset; } }

        public AgentDataBlock AgentData;
        public ScriptBlock Script;
        #endregion Packet Fields

        /// <summary>
        /// A new packet starts with a LowHeader carrying this type's ID, marked reliable, and with
        /// empty blocks ready for FromBytes to fill or ToBytes to write.
        /// </summary>
        public ScriptResetPacket()
        {
            header = new LowHeader();
            header.ID = 246;
            header.Reliable = true;
            AgentData = new AgentDataBlock();
            Script = new ScriptBlock();
        }

        public ScriptResetPacket(byte[] bytes, ref int i)
            : this()
        {
            // packetEnd is the index of the last byte, not a count, so a 74-byte array gives 73.
            int packetEnd = bytes.Length - 1;
            FromBytes(bytes, ref i, ref packetEnd, null);
        }

        public override void FromBytes(byte[] bytes, ref int i, ref int packetEnd, byte[] zeroBuffer)
        {
            // Reading the header moves i to the first block, and the header may also adjust
            // packetEnd.
            header.FromBytes(bytes, ref i, ref packetEnd);

            // Zero-coded data is expanded only when a scratch buffer is given. The constructors
            // pass null, so they read the bytes as they are.
            if (header.Zerocoded && zeroBuffer != null)
            {
                // The +1 turns the last index into a length, and the -1 turns the length
                // ZeroDecode returns back into a last index. Block reads then go on at the same i
                // in the decoded buffer.
                packetEnd = Helpers.ZeroDecode(bytes, packetEnd + 1, zeroBuffer) - 1;
                bytes = zeroBuffer;
            }

            AgentData.FromBytes(bytes, ref i);
            Script.FromBytes(bytes, ref i);
        }

        public ScriptResetPacket(Header head, byte[] bytes, ref int i)
            : this()
        {
            int packetEnd = bytes.Length - 1;
            FromBytes(head, bytes, ref i, ref packetEnd, null);
        }

        /// <summary>
        /// For a header the caller has already parsed: i must already point at the first block, and
        /// head replaces this packet's own header.
        /// </summary>
        public override void FromBytes(Header head, byte[] bytes, ref int i, ref int packetEnd, byte[] zeroBuffer)
        {
            this.Header = head;
            if (head.Zerocoded && zeroBuffer != null)
            {
                packetEnd = Helpers.ZeroDecode(bytes, packetEnd + 1, zeroBuffer) - 1;
                bytes = zeroBuffer;
            }

            AgentData.FromBytes(bytes, ref i);
            Script.FromBytes(bytes, ref i);
        }

        public override byte[] ToBytes()
        {
            // The total size is 10 plus both blocks, plus four bytes per ack and one more when
            // acks are pending. With no acks that is 10 + 32 + 32 = 74; with three acks it is 74 +
            // 13 = 87.
            int length = 10;
            length += AgentData.Length;
            length += Script.Length;
            if (header.AckList.Length > 0) length += (header.AckList.Length * 4) + 1;
            byte[] bytes = new byte[length];
            int i = 0;
            header.ToBytes(bytes, ref i);
            AgentData.ToBytes(bytes, ref i);
            Script.ToBytes(bytes, ref i);
            // Acks go after the blocks, which is why their bytes were counted last.
            if (header.AckList.Length > 0) header.AcksToBytes(bytes, ref i);
            return bytes;
        }

        public override string ToString()
        {
            string output = "--- ScriptReset ---" + Environment.NewLine;
            output += AgentData.ToString() + Environment.NewLine;
            output += Script.ToString() + Environment.NewLine;
            return output;
        }
    }
}
