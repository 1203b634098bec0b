using libsecondlife;
using System;
using System.Buffers.Binary;

namespace libsecondlife.Packets
{
    /// <summary>
    /// A packet's header: its flags and message number, and the acks appended after the body.
    /// </summary>
    public abstract class Header
    {
        public ushort ID;
        public bool Reliable;
        public bool Zerocoded;
        public uint[] AckList = new uint[0];

        public abstract void FromBytes(byte[] bytes, ref int i, ref int packetEnd);
        public abstract void ToBytes(byte[] bytes, ref int i);

        public void AcksToBytes(byte[] bytes, ref int i)
        {
            // Each ack as 4 bytes big-endian, then their count as the packet's last byte.
            foreach (uint ack in AckList)
            {
                BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(i), ack); i += 4;
            }
            bytes[i++] = (byte)AckList.Length;
        }
    }

    /// <summary>
    /// Header of a low-frequency message: flags, sequence number, extra header length, then 0xFF
    /// 0xFF and the message number, 10 bytes in all.
    /// </summary>
    public class LowHeader : Header
    {
        public override void FromBytes(byte[] bytes, ref int i, ref int packetEnd)
        {
            try
            {
                byte flags = bytes[i];
                Zerocoded = (flags & 0x80) != 0;
                Reliable = (flags & 0x40) != 0;
                if ((flags & 0x10) != 0)
                {
                    // The acks are taken off the end, so packetEnd is left on the body's last byte.
                    AckList = new uint[bytes[packetEnd]];
                    packetEnd -= AckList.Length * 4 + 1;
                    for (int a = 0; a < AckList.Length; a++)
                        AckList[a] = BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(packetEnd + 1 + a * 4));
                }
                // Zero-coding begins after the first 6 bytes, so it may cover the message number;
                // i is left where the body starts in the decoded bytes.
                byte[] head = bytes;
                int start = i;
                if (Zerocoded)
                {
                    Helpers.ZeroDecode(bytes, packetEnd + 1, head = new byte[10]);
                    start = 0;
                }
                ID = BinaryPrimitives.ReadUInt16BigEndian(head.AsSpan(start + 8));
                i += 10;
            }
            catch (Exception)
            {
                throw new MalformedDataException();
            }
        }

        public override void ToBytes(byte[] bytes, ref int i)
        {
            bytes[i++] = (byte)((Zerocoded ? 0x80 : 0) | (Reliable ? 0x40 : 0) | (AckList.Length > 0 ? 0x10 : 0));
            // Sequence number and extra header length are written as 0.
            Array.Clear(bytes, i, 5); i += 5;
            bytes[i++] = 0xFF;
            bytes[i++] = 0xFF;
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(i), ID); i += 2;
        }
    }
}
