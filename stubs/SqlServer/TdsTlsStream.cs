// Part of the stand-in for Microsoft SQL Server (see Program.cs): under SslStream, carries the TLS handshake inside
// TDS PRELOGIN packets (TDS 7.x) while Handshake is set, then passes the TLS records through unchanged.
namespace SqlServerStandIn;

sealed class TdsTlsStream(Stream inner) : Stream
{
    public bool Handshake = true;
    readonly byte[] Header = new byte[8];
    int Left;

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancel = default)
    {
        if (!Handshake)
            return await inner.ReadAsync(buffer, cancel);
        if (Left == 0)
        {
            await inner.ReadExactlyAsync(Header, cancel);
            Left = (Header[2] << 8 | Header[3]) - 8;
        }
        int n = await inner.ReadAsync(buffer[..Math.Min(Left, buffer.Length)], cancel);
        Left -= n;
        return n;
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancel = default)
    {
        if (!Handshake)
        {
            await inner.WriteAsync(buffer, cancel);
            return;
        }
        // Each handshake write becomes one PRELOGIN packet (type 0x12, status 1 = end of message)
        // whose big-endian length in bytes 2–3 counts the 8-byte header. SPID, packet id and
        // window stay 0, and a write is never split over several packets.
        var packet = new byte[buffer.Length + 8];
        packet[0] = 0x12;
        packet[1] = 1;
        packet[2] = (byte)(packet.Length >> 8);
        packet[3] = (byte)packet.Length;
        buffer.CopyTo(packet.AsMemory(8));
        await inner.WriteAsync(packet, cancel);
    }

    public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancel) => ReadAsync(buffer.AsMemory(offset, count), cancel).AsTask();
    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancel) => WriteAsync(buffer.AsMemory(offset, count), cancel).AsTask();
    public override void Flush() { }
    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}
