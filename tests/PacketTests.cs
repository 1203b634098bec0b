/*
 * Round-trips four packet types through ToBytes and the reading constructors, checking total
 * lengths, header bytes, field values and ToString text. Id, AssertHeader and Reply give the tests
 * distinct ids, a shared header check and one prepared ScriptRunningReply. Other tests append acks
 * after the body, read a header first and pass it to the body reader, feed zero-coded input built
 * by the local ZeroEncode, and cut input short to get MalformedDataException.
 */
using libsecondlife;
using libsecondlife.Packets;
using System;
using System.Collections.Generic;
using System.Text;
using Xunit;

public class PacketTests
{
    // An id whose 16 bytes are first, first + 1, ... in wire order.
    static LLUUID Id(byte first)
    {
        // Id(1), Id(20), Id(40) and Id(60) have no byte in common, and none of them holds a zero
        // byte, so each field can be told apart and passes through zero-coding unchanged.
        byte[] bytes = new byte[16];
        for (int k = 0; k < 16; k++) bytes[k] = (byte)(first + k);
        LLUUID id = new LLUUID();
        id.FromBytes(bytes, 0);
        return id;
    }

    static void AssertHeader(byte[] bytes, int length, byte id)
    {
        Assert.Equal(length, bytes.Length);
        // 0x40 is the Reliable flag alone: no zero-coding and no acks. Bytes 1 to 5 are the zeroed
        // sequence number and extra header length.
        Assert.Equal(0x40, bytes[0]);
        // The message number is big-endian after the 0xFF 0xFF marker, so a number below 256 shows
        // as 0x00 and then the number.
        Assert.Equal(new byte[] { 0xFF, 0xFF, 0x00, id }, bytes[6..10]);
    }

    static ScriptRunningReplyPacket Reply()
    {
        ScriptRunningReplyPacket packet = new ScriptRunningReplyPacket();
        packet.Script.ObjectID = Id(1);
        packet.Script.ItemID = Id(40);
        packet.Script.Running = true;
        return packet;
    }

    [Fact]
    public void ScriptResetRoundTrip()
    {
        ScriptResetPacket packet = new ScriptResetPacket();
        packet.AgentData.AgentID = Id(1);
        packet.AgentData.SessionID = Id(20);
        packet.Script.ObjectID = Id(40);
        packet.Script.ItemID = Id(60);
        byte[] bytes = packet.ToBytes();
        // 74 is the 10-byte header plus four 16-byte ids.
        AssertHeader(bytes, 74, 246);

        int i = 0;
        ScriptResetPacket back = new ScriptResetPacket(bytes, ref i);
        // i ends on the packet's length, so the whole packet was read.
        Assert.Equal(74, i);
        Assert.Equal(PacketType.ScriptReset, back.Type);
        Assert.Equal(246, back.Header.ID);
        Assert.True(back.Header.Reliable);
        Assert.Equal(Id(1), back.AgentData.AgentID);
        Assert.Equal(Id(20), back.AgentData.SessionID);
        Assert.Equal(Id(40), back.Script.ObjectID);
        Assert.Equal(Id(60), back.Script.ItemID);
        string text = back.ToString();
        Assert.StartsWith("--- ScriptReset ---", text);
        // The id prints its bytes in wire order, so Id(1) gives 01 through 10 in hex.
        Assert.Contains("AgentID: 01020304-0506-0708-090a-0b0c0d0e0f10", text);
        Assert.Contains("ItemID: " + Id(60), text);
    }

    [Fact]
    public void ScriptRunningReplyRoundTrip()
    {
        byte[] bytes = Reply().ToBytes();
        // 43 is the 10-byte header, two 16-byte ids and one byte for Running.
        AssertHeader(bytes, 43, 244);

        int i = 0;
        ScriptRunningReplyPacket back = new ScriptRunningReplyPacket(bytes, ref i);
        Assert.Equal(Id(1), back.Script.ObjectID);
        Assert.Equal(Id(40), back.Script.ItemID);
        Assert.True(back.Script.Running);
        Assert.Contains("Running: True", back.ToString());
    }

    [Fact]
    public void SetScriptRunningRoundTrip()
    {
        SetScriptRunningPacket packet = new SetScriptRunningPacket();
        packet.AgentData.AgentID = Id(1);
        packet.Script.ItemID = Id(60);
        packet.Script.Running = true;
        byte[] bytes = packet.ToBytes();
        // 75 is the 10-byte header and a 65-byte body, although only two fields were set.
        AssertHeader(bytes, 75, 245);

        int i = 0;
        SetScriptRunningPacket back = new SetScriptRunningPacket(bytes, ref i);
        Assert.Equal(Id(1), back.AgentData.AgentID);
        Assert.Equal(Id(60), back.Script.ItemID);
        Assert.True(back.Script.Running);
        Assert.Contains("--- SetScriptRunning ---", back.ToString());
    }

    [Fact]
    public void ScriptSensorRequestRoundTrip()
    {
        ScriptSensorRequestPacket packet = new ScriptSensorRequestPacket();
        Assert.Contains("SearchName: " + Environment.NewLine, packet.ToString());
        // A name never set goes out as an empty one.
        int j = 0;
        Assert.Empty(new ScriptSensorRequestPacket(packet.ToBytes(), ref j).Requester.SearchName);
        // With an empty name the body is 94 bytes.
        Assert.Equal(10 + 94, j);
        ScriptSensorRequestPacket.RequesterBlock r = packet.Requester;
        r.SourceID = Id(1);
        r.SearchPos = new LLVector3 { X = 1.5f, Y = -2f, Z = 300f };
        // W is not sent: a negative W comes back as the same rotation negated.
        r.SearchDir = new LLQuaternion { X = 0f, Y = 0f, Z = 0.6f, W = -0.8f };
        r.SearchName = Encoding.UTF8.GetBytes("Door\0");
        r.Type = -2;
        r.Range = 96f;
        r.Arc = 3.1415927f;
        r.RegionHandle = 0xFEDCBA9876543210;
        r.SearchRegions = 3;
        byte[] bytes = packet.ToBytes();
        // "Door\0" adds its 5 bytes to the 94-byte body.
        AssertHeader(bytes, 10 + 94 + 5, 247);

        int i = 0;
        ScriptSensorRequestPacket back = new ScriptSensorRequestPacket(bytes, ref i);
        ScriptSensorRequestPacket.RequesterBlock b = back.Requester;
        Assert.Equal(Id(1), b.SourceID);
        Assert.Equal(r.SearchPos, b.SearchPos);
        // X=0, Y=0, Z=0.6 and W=-0.8 go out negated as Z=-0.6, and W is rebuilt as sqrt(1 - 0.36)
        // = 0.8. The float square root makes a 5-digit comparison necessary.
        Assert.Equal(-0.6f, b.SearchDir.Z, 5);
        Assert.Equal(0.8f, b.SearchDir.W, 5);
        Assert.Equal(r.SearchName, b.SearchName);
        Assert.Equal(-2, b.Type);
        Assert.Equal(96f, b.Range);
        Assert.Equal(3.1415927f, b.Arc);
        Assert.Equal(0xFEDCBA9876543210, b.RegionHandle);
        Assert.Equal(3, b.SearchRegions);
        // The trailing zero byte is trimmed from the printed name.
        Assert.Contains("SearchName: Door" + Environment.NewLine, back.ToString());

        // A 256-byte name does not fit, as its length has to fit in one byte (0 to 255).
        Assert.Throws<OverflowException>(() => r.SearchName = new byte[256]);
    }

    [Fact]
    public void AcksAreAppendedAndTakenOff()
    {
        ScriptRunningReplyPacket packet = Reply();
        packet.Header.AckList = new uint[] { 7, 0x01020304 };
        byte[] bytes = packet.ToBytes();
        Assert.Equal(43 + 9, bytes.Length);
        // 0x50 is Reliable (0x40) with the ack flag (0x10).
        Assert.Equal(0x50, bytes[0]);
        // Each ack is written as 4 big-endian bytes, and the count 2 goes last.
        Assert.Equal(new byte[] { 0, 0, 0, 7, 1, 2, 3, 4, 2 }, bytes[43..]);

        // packetEnd starts on the last byte, 51. Taking off 2 acks moves it back by 2*4+1 to 42,
        // the body's last byte. The buffer passed is null because this input is not zero-coded.
        int i = 0, packetEnd = bytes.Length - 1;
        ScriptRunningReplyPacket back = new ScriptRunningReplyPacket();
        back.FromBytes(bytes, ref i, ref packetEnd, null);
        Assert.Equal(packet.Header.AckList, back.Header.AckList);
        Assert.Equal(42, packetEnd);
        Assert.Equal(Id(40), back.Script.ItemID);
        Assert.True(back.Script.Running);
    }

    [Fact]
    public void BodyIsReadAfterAHeaderReadFirst()
    {
        byte[] bytes = Reply().ToBytes();
        int i = 0, packetEnd = bytes.Length - 1;
        Header header = new LowHeader();
        header.FromBytes(bytes, ref i, ref packetEnd);
        Assert.Equal(244, header.ID);
        // After the header has been read, i is on the body's first byte.
        Assert.Equal(10, i);

        ScriptRunningReplyPacket back = new ScriptRunningReplyPacket(header, bytes, ref i);
        Assert.Same(header, back.Header);
        Assert.Equal(Id(1), back.Script.ObjectID);
        Assert.True(back.Script.Running);
        Assert.Equal(43, i);
    }

    // Zero-codes all after the first 6 bytes: each run of zeros as 0x00 and the run's length.
    static byte[] ZeroEncode(byte[] raw)
    {
        List<byte> coded = new List<byte>(raw[..6]);
        for (int k = 6; k < raw.Length; k++)
        {
            if (raw[k] != 0) { coded.Add(raw[k]); continue; }
            byte run = 0;
            // The run is capped at 255 so that its length fits in one byte. A longer run is split.
            while (k < raw.Length && raw[k] == 0 && run < 255) { run++; k++; }
            // The k-- undoes the loop's last step, so the for loop's k++ lands on the byte after
            // the run.
            coded.Add(0); coded.Add(run); k--;
        }
        return coded.ToArray();
    }

    [Fact]
    public void ZeroCodedInputIsDecoded()
    {
        ScriptRunningReplyPacket packet = Reply();
        packet.Script.ObjectID = new LLUUID();
        packet.Header.Zerocoded = true;
        packet.Header.AckList = new uint[] { 9 };
        byte[] raw = packet.ToBytes();
        // 0xD0 is zero-coded (0x80), Reliable (0x40) and acks (0x10).
        Assert.Equal(0xD0, raw[0]);
        // The acks stay as they are after the coded part.
        byte[] bytes = [.. ZeroEncode(raw[..43]), .. raw[43..]];
        // The message number's high zero becomes 00 01, and the 16 zeros of ObjectID become 00 16.
        // ItemID's first byte, 40, comes right after.
        Assert.Equal(new byte[] { 0xFF, 0xFF, 0x00, 0x01, 244, 0x00, 16, 40 }, bytes[6..14]);

        int i = 0, packetEnd = bytes.Length - 1;
        ScriptRunningReplyPacket back = new ScriptRunningReplyPacket();
        // The 256-byte buffer takes the decoded packet.
        back.FromBytes(bytes, ref i, ref packetEnd, new byte[256]);
        Assert.Equal(244, back.Header.ID);
        Assert.Equal(new uint[] { 9 }, back.Header.AckList);
        // packetEnd and i end up as positions in the 43 decoded bytes, not in the shorter coded
        // input.
        Assert.Equal(42, packetEnd);
        Assert.Equal(43, i);
        Assert.Equal(new LLUUID(), back.Script.ObjectID);
        Assert.Equal(Id(40), back.Script.ItemID);
        Assert.True(back.Script.Running);

        i = 0; packetEnd = bytes.Length - 1;
        // Reading the header first and then the body from the same coded bytes gives the same
        // fields.
        Header header = new LowHeader();
        header.FromBytes(bytes, ref i, ref packetEnd);
        back = new ScriptRunningReplyPacket();
        back.FromBytes(header, bytes, ref i, ref packetEnd, new byte[256]);
        Assert.Equal(Id(40), back.Script.ItemID);
        Assert.True(back.Script.Running);
    }

    [Fact]
    public void ShortInputIsMalformed()
    {
        byte[] bytes = Reply().ToBytes();
        int i = 0;
        // 42 bytes leave out the Running byte, and 5 bytes end inside the header.
        Assert.Throws<MalformedDataException>(() => new ScriptRunningReplyPacket(bytes[..42], ref i));
        i = 0;
        Assert.Throws<MalformedDataException>(() => new ScriptRunningReplyPacket(bytes[..5], ref i));

        ScriptSensorRequestPacket sensor = new ScriptSensorRequestPacket();
        // Body offset 72 holds the name's length, so setting it to 200 asks for more bytes than
        // the 3-byte name and what comes after it.
        sensor.Requester.SearchName = new byte[3];
        bytes = sensor.ToBytes();
        bytes[10 + 72] = 200; // a name longer than what follows
        i = 0;
        Assert.Throws<MalformedDataException>(() => new ScriptSensorRequestPacket(bytes, ref i));
    }
}
