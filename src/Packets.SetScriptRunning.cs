/*
 * Builds and parses a reliable packet that sets a running flag for one object id and item id, sent
 * with the agent and session ids. The AgentData block (32 bytes) comes before the Script block
 * (two ids and a flag byte, 33 bytes). ToBytes writes the header, AgentData, Script and any acks
 * in that order. Both FromBytes overloads read the blocks in the same order once the header is
 * dealt with. Each block reads and writes at a shared offset i, which it leaves just past itself
 * for the next block.
 */
using libsecondlife;
using System;
using System.Text;

namespace libsecondlife.Packets
{


    public class SetScriptRunningPacket : Packet
    {
        #region Block Definitions
        /// <summary>
        /// Two 16-byte ids, 32 bytes in all.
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
            /// Any exception while reading, such as a buffer shorter than i + 32, becomes
            /// MalformedDataException; i may already be 16 further on.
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
                // Append leaves the trailing newline for the packet's ToString to add.
                output.Append(String.Format("SessionID: {0}", SessionID));

                return output.ToString();
            }
        }

        /// <summary>
        /// The same two ids as AgentData plus a one-byte flag, hence 33.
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
                    // Any nonzero byte reads as true; ToBytes writes the flag back only as 1 or 0.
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
        public override PacketType Type { get { return PacketType.SetScriptRunning; } }

        public AgentDataBlock AgentData;
        public ScriptBlock Script;
        #endregion Packet Fields

        /// <summary>
        /// Starts with a LowHeader holding this type's ID, marked reliable, and two empty blocks
        /// for reading into or writing from.
        /// </summary>
        public SetScriptRunningPacket()
        {
            header = new LowHeader();
            header.ID = 245;
            header.Reliable = true;
            AgentData = new AgentDataBlock();
            Script = new ScriptBlock();
        }

        public SetScriptRunningPacket(byte[] bytes, ref int i)
            : this()
        {
            // The inclusive last index of the array.
            int packetEnd = bytes.Length - 1;
            FromBytes(bytes, ref i, ref packetEnd, null);
        }

        public override void FromBytes(byte[] bytes, ref int i, ref int packetEnd, byte[] zeroBuffer)
        {
            // Reads the header at i and leaves i at AgentData.
            header.FromBytes(bytes, ref i, ref packetEnd);

            // Zero-coded data is expanded only when a scratch buffer is given. The constructors
            // pass none, so they read the bytes unchanged.
            if (header.Zerocoded && zeroBuffer != null)
            {
                // The +1 gives ZeroDecode a length, and the -1 turns its returned length back into
                // a last index. Reading goes on at the same i in the decoded buffer.
                packetEnd = Helpers.ZeroDecode(bytes, packetEnd + 1, zeroBuffer) - 1;
                bytes = zeroBuffer;
            }

            AgentData.FromBytes(bytes, ref i);
            Script.FromBytes(bytes, ref i);
        }

        public SetScriptRunningPacket(Header head, byte[] bytes, ref int i)
            : this()
        {
            int packetEnd = bytes.Length - 1;
            FromBytes(head, bytes, ref i, ref packetEnd, null);
        }

        /// <summary>
        /// The caller's already-parsed header replaces this packet's own; i must already point at
        /// AgentData.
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
            // 10 + 32 + 33 = 75 bytes with no acks; one ack adds 4 + 1 = 5, giving 80.
            int length = 10;
            length += AgentData.Length;
            length += Script.Length;
            if (header.AckList.Length > 0) length += (header.AckList.Length * 4) + 1;
            byte[] bytes = new byte[length];
            int i = 0;
            header.ToBytes(bytes, ref i);
            AgentData.ToBytes(bytes, ref i);
            Script.ToBytes(bytes, ref i);
            // Acks come last, after both blocks, matching the order their size was added.
            if (header.AckList.Length > 0) header.AcksToBytes(bytes, ref i);
            return bytes;
        }

        public override string ToString()
        {
            string output = "--- SetScriptRunning ---" + Environment.NewLine;
            output += AgentData.ToString() + Environment.NewLine;
            output += Script.ToString() + Environment.NewLine;
            return output;
        }
    }
}
