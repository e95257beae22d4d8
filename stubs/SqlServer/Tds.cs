// SQL Server stand-in for tests/dev: TDS packets, the PRELOGIN wrapping of the TLS handshake, token writing and reading.
using System.Buffers.Binary;
using System.Text;

namespace Stubs.SqlServer;

sealed record Message(byte Type, byte Status, byte[] Data);

/// <summary>Splits messages into TDS packets (8-byte header) and joins them back.</summary>
sealed class PacketIO(Stream stream, int spid)
{
    public Stream Stream { get; set; } = stream;
    public int PacketSize { get; set; } = 4096;
    byte packetId;

    /// <summary>Reads packets up to the one with END OF MESSAGE; null when the client has gone.</summary>
    public async Task<Message?> ReadAsync(CancellationToken ct)
    {
        var header = new byte[8];
        var data = new MemoryStream();
        byte type = 0, status = 0;
        for (bool first = true; ; first = false) // status: the bits of all its packets
        {
            try { await Stream.ReadExactlyAsync(header, ct); }
            catch (EndOfStreamException) { return null; }
            if (first) type = header[0];
            status |= header[1];
            int length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));
            if (length < 8) throw new InvalidDataException("bad TDS packet length");
            var body = new byte[length - 8];
            await Stream.ReadExactlyAsync(body, ct);
            data.Write(body);
            if ((header[1] & 0x01) != 0) return new Message(type, status, data.ToArray());
        }
    }

    public async Task SendAsync(byte type, byte[] data, CancellationToken ct)
    {
        var output = new MemoryStream();
        int max = PacketSize - 8, offset = 0;
        do
        {
            int n = Math.Min(max, data.Length - offset);
            bool last = offset + n == data.Length;
            output.Write([type, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), (byte)(spid >> 8), (byte)spid, ++packetId, 0]);
            output.Write(data, offset, n);
            offset += n;
        } while (offset < data.Length);
        await Stream.WriteAsync(output.GetBuffer().AsMemory(0, (int)output.Length), ct);
        await Stream.FlushAsync(ct);
    }
}

/// <summary>
/// Sits under SslStream. In TDS 7.x the TLS handshake travels inside PRELOGIN (0x12) packets: while
/// <see cref="Wrapping"/> is on, reads strip packet headers and writes add them; afterwards TLS records go bare.
/// </summary>
sealed class HandshakeStream(Stream inner) : Stream
{
    public bool Wrapping { get; set; } = true;
    int left; // payload bytes left in the current packet

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
    {
        if (!Wrapping) return await inner.ReadAsync(buffer, ct);
        var header = new byte[8];
        while (left == 0)
        {
            await inner.ReadExactlyAsync(header, ct);
            left = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8;
        }
        int n = await inner.ReadAsync(buffer[..Math.Min(left, buffer.Length)], ct);
        left -= n;
        return n;
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken ct = default)
    {
        if (!Wrapping) { await inner.WriteAsync(data, ct); return; }
        for (int offset = 0; offset < data.Length; offset += 4088)
        {
            int n = Math.Min(4088, data.Length - offset);
            var packet = new byte[n + 8];
            packet[0] = 0x12;
            // Every wrapped packet is marked end of message, even when a long write is split over
            // several packets. In TDS, only the last packet of a message carries that bit.
            packet[1] = 0x01;
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)(n + 8));
            data.Slice(offset, n).CopyTo(packet.AsMemory(8));
            await inner.WriteAsync(packet, ct);
        }
    }

    public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) => ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();
    public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct) => WriteAsync(buffer.AsMemory(offset, count), ct).AsTask();
    public override void Flush() => inner.Flush();
    public override Task FlushAsync(CancellationToken ct) => inner.FlushAsync(ct);
    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}

/// <summary>Builds a token stream (little-endian, text as UTF-16).</summary>
sealed class TokenWriter
{
    // SQL_Latin1_General_CP1_CI_AS
    public static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];

    readonly MemoryStream ms = new();

    public byte[] ToArray() => ms.ToArray();
    public void Byte(byte b) => ms.WriteByte(b);
    public void Bytes(ReadOnlySpan<byte> b) => ms.Write(b);
    public void U16(int v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)v); ms.Write(b); }
    public void I32(int v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, v); ms.Write(b); }
    public void I64(long v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(b, v); ms.Write(b); }
    public void F64(double v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteDoubleLittleEndian(b, v); ms.Write(b); }
    public void BVarChar(string s) { Byte((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public void UsVarChar(string s) { U16(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

    /// <summary>PLP_BODY: total length, one chunk, terminator; null as PLP_NULL.</summary>
    public void Plp(byte[]? data)
    {
        if (data == null) { I64(-1); return; }
        I64(data.Length);
        if (data.Length > 0) { I32(data.Length); Bytes(data); }
        I32(0);
    }

    /// <summary>A token whose USHORT length precedes its body.</summary>
    public void Sized(byte token, Action<TokenWriter> body)
    {
        var inner = new TokenWriter();
        body(inner);
        var bytes = inner.ToArray();
        Byte(token);
        U16(bytes.Length);
        Bytes(bytes);
    }

    /// <summary>DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF).</summary>
    public void Done(byte token, int status, int command, long rows)
    {
        Byte(token);
        U16(status);
        U16(command);
        I64(rows);
    }

    public void Error(int number, byte severity, string message, string server) => Sized(0xAA, w =>
    {
        // State and line number are always 1 and the procedure name is empty, whereas SQL Server
        // reports the real state and the line within the batch.
        w.I32(number);
        w.Byte(1); // state
        w.Byte(severity);
        w.UsVarChar(message.Length > 4000 ? message[..4000] : message);
        w.BVarChar(server);
        w.BVarChar(""); // procedure
        w.I32(1); // line
    });

    public void EnvChange(byte type, string newValue, string oldValue) =>
        Sized(0xE3, w => { w.Byte(type); w.BVarChar(newValue); w.BVarChar(oldValue); });
}

/// <summary>Reads a request payload front to back.</summary>
sealed class PayloadReader(byte[] data, int position)
{
    int pos = position;

    public bool AtEnd => pos >= data.Length;
    public byte Peek() => data[pos];
    public byte Byte() => data[pos++];
    public int U16() { var v = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(pos)); pos += 2; return v; }
    public uint U32() { var v = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(pos)); pos += 4; return v; }
    public ulong U64() { var v = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(pos)); pos += 8; return v; }
    public byte[] Bytes(int n) { var v = data.AsSpan(pos, n).ToArray(); pos += n; return v; }
    public string Text(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));

    /// <summary>PLP_BODY: chunks up to a zero terminator; null for PLP_NULL.</summary>
    public byte[]? Plp()
    {
        if (U64() == ulong.MaxValue) return null;
        var ms = new MemoryStream();
        for (uint n; (n = U32()) != 0;) ms.Write(Bytes((int)n));
        return ms.ToArray();
    }
}
