using libsecondlife;
using libsecondlife.Packets;
using System;

// Builds a reply saying that one script is running, writes it to bytes and reads it back.
byte[] id = new byte[16];
Random.Shared.NextBytes(id);
ScriptRunningReplyPacket packet = new ScriptRunningReplyPacket();
packet.Script.ObjectID.FromBytes(id, 0);
packet.Script.Running = true;

byte[] bytes = packet.ToBytes();
Console.WriteLine(Convert.ToHexString(bytes));

int i = 0;
Console.Write(new ScriptRunningReplyPacket(bytes, ref i));
