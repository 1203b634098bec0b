using System;

namespace libsecondlife.Packets
{
    /// <summary>
    /// The packets this library reads and writes.
    /// </summary>
    public enum PacketType
    {
        ScriptRunningReply,
        SetScriptRunning,
        ScriptReset,
        ScriptSensorRequest
    }

    /// <summary>
    /// Thrown when a packet's bytes end before all its fields were read.
    /// </summary>
    public class MalformedDataException : Exception
    {
    }

    /// <summary>
    /// Base of every packet: a header and a body that are written to and read from bytes.
    /// </summary>
    public abstract class Packet
    {
        public abstract Header Header { get; set; }
        public abstract PacketType Type { get; }

        public abstract void FromBytes(byte[] bytes, ref int i, ref int packetEnd, byte[] zeroBuffer);
        public abstract void FromBytes(Header header, byte[] bytes, ref int i, ref int packetEnd, byte[] zeroBuffer);
        public abstract byte[] ToBytes();
    }
}
