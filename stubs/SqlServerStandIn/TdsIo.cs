// Stand-in for SQL Server: TDS packet framing, and readers and writers of the byte layouts inside messages.
using System.Buffers.Binary;
using System.Text;

namespace SqlServerStandIn;

/// <summary>One client message: packet type, status bits of its packets, and the joined payload.</summary>
internal sealed record TdsMessage(byte Type, byte Status, byte[] Data);

/// <summary>Reads a payload front to back in TDS byte order (little-endian unless said otherwise).</summary>
internal sealed class TdsReader(byte[] data, int position = 0)
{
    public int Position { get; set; } = position;
    public int Remaining => data.Length - Position;

    public byte U8() => data[Position++];
    public ushort U16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
    public ushort U16BigEndian() => BinaryPrimitives.ReadUInt16BigEndian(Take(2));
    public int I32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
    public uint U32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
    public ulong U64() => BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
    public byte[] Bytes(int count) => Take(count).ToArray();
    public string Unicode(int chars) => Encoding.Unicode.GetString(Take(chars * 2));
    public string BVarChar() => Unicode(U8());

    private ReadOnlySpan<byte> Take(int count)
    {
        if (count < 0 || Position + count > data.Length) throw new InvalidDataException("The TDS message ended early.");
        var span = data.AsSpan(Position, count);
        Position += count;
        return span;
    }
}

/// <summary>
/// Builds a server message and sends it in packets of the negotiated size. Packets are only cut
/// after whole tokens (<see cref="EndToken"/>), so a token being written can still be patched or undone.
/// </summary>
internal sealed class TdsWriter(Stream stream, int spid)
{
    private byte[] buffer = new byte[16384];
    private byte packetId = 1;

    /// <summary>Bytes written and not yet sent.</summary>
    public int Length { get; private set; }
    public int PacketSize { get; set; } = 4096;

    public void U8(byte v) { Ensure(1); buffer[Length++] = v; }
    public void U16(ushort v) { Ensure(2); BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(Length), v); Length += 2; }
    public void U16BigEndian(ushort v) { Ensure(2); BinaryPrimitives.WriteUInt16BigEndian(buffer.AsSpan(Length), v); Length += 2; }
    public void I32(int v) { Ensure(4); BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(Length), v); Length += 4; }
    public void U32(uint v) { Ensure(4); BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(Length), v); Length += 4; }
    public void U64(ulong v) { Ensure(8); BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(Length), v); Length += 8; }
    public void Bytes(ReadOnlySpan<byte> v) { Ensure(v.Length); v.CopyTo(buffer.AsSpan(Length)); Length += v.Length; }
    public void Unicode(string s) => Bytes(Encoding.Unicode.GetBytes(s));
    public void BVarChar(string s) { U8((byte)s.Length); Unicode(s); }
    public void UsVarChar(string s) { U16((ushort)s.Length); Unicode(s); }

    /// <summary>Writes a ushort at an earlier position (a token's length).</summary>
    public void PatchU16(int position, ushort v) => BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(position), v);

    /// <summary>Drops what was written after a position (a row that could not be written whole).</summary>
    public void Truncate(int position) => Length = position;

    /// <summary>Sends full packets once a whole token has been written.</summary>
    public void EndToken()
    {
        while (Length > PacketSize - 8) Send(PacketSize - 8, false);
    }

    /// <summary>Sends the rest of the message, the last packet marked end-of-message.</summary>
    public void EndMessage()
    {
        EndToken();
        Send(Length, true);
        stream.Flush();
    }

    private void Send(int count, bool last)
    {
        // One write per packet: SqlClient copes badly with packets that arrive in pieces.
        var packet = new byte[count + 8];
        packet[0] = 0x04; // tabular result
        packet[1] = (byte)(last ? 0x01 : 0x00);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)(count + 8));
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(4), (ushort)spid);
        packet[6] = packetId++;
        Buffer.BlockCopy(buffer, 0, packet, 8, count);
        stream.Write(packet);
        Buffer.BlockCopy(buffer, count, buffer, 0, Length - count);
        Length -= count;
    }

    private void Ensure(int extra)
    {
        if (Length + extra > buffer.Length) Array.Resize(ref buffer, Math.Max(buffer.Length * 2, Length + extra));
    }
}

/// <summary>Reads whole client messages from the packet stream.</summary>
internal static class TdsFraming
{
    /// <summary>Reads packets up to the end-of-message one; null when the client closed between messages.</summary>
    public static TdsMessage? ReadMessage(Stream stream)
    {
        var header = new byte[8];
        using var payload = new MemoryStream();
        byte type = 0, status = 0;
        for (var first = true; ; first = false)
        {
            if (stream.ReadAtLeast(header, 8, throwOnEndOfStream: !first) < 8) return null;
            var length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));
            if (length < 8) throw new IOException("Bad TDS packet length.");
            if (first) type = header[0];
            status |= header[1];
            var body = new byte[length - 8];
            stream.ReadExactly(body);
            payload.Write(body);
            if ((header[1] & 0x01) != 0) return new TdsMessage(type, status, payload.ToArray());
        }
    }
}
