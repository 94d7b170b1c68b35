/*
 * Reads and writes a message as six UInt32 fields followed by the data bytes, using BinaryReader
 * and BinaryWriter, which are little-endian. The data length is carried as the fifth field and is
 * taken from Data rather than stored. Read failures raise JError with code 0x0A.
 */
using System;
using System.IO;

internal sealed class WireMessage
{
    internal UInt32 Protocol;
    internal UInt32 Status;
    internal UInt32 Flags;
    internal UInt32 Timestamp;
    internal UInt32 Extra;
    internal Byte[] Data;

    internal static WireMessage Read(BinaryReader r)
    {
        var m = new WireMessage();
        m.Protocol = r.ReadUInt32(); m.Status = r.ReadUInt32(); m.Flags = r.ReadUInt32(); m.Timestamp = r.ReadUInt32();
        var length = r.ReadUInt32(); m.Extra = r.ReadUInt32();
        // Checked before ReadBytes, so an oversized length never causes a large allocation; Extra
        // may not exceed the data length.
        if (length > 4128 || m.Extra > length) {
            throw new JError(0x0A, "Message too long");
        }

        m.Data = r.ReadBytes((Int32)length);
        // ReadBytes returns a shorter array at end of stream instead of throwing, so a short
        // result means the message was truncated.
        if (m.Data.Length != length) {
            throw new JError(0x0A, "Truncated message");
        }

        return m;
    }

    internal void Write(BinaryWriter w)
    {
        w.Write(this.Protocol); w.Write(this.Status); w.Write(this.Flags); w.Write(this.Timestamp);
        w.Write((UInt32)this.Data.Length); w.Write(this.Extra); w.Write(this.Data);
    }
}

internal sealed class JError : Exception
{
    internal readonly UInt32 Code;
    internal JError(UInt32 code, String text) : base(text) { this.Code = code; }
}
