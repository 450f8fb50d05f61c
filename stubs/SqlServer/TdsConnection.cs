// Part of the stand-in for Microsoft SQL Server (see Program.cs): one client connection: PRELOGIN, TLS, LOGIN7, then
// requests (SQL batch, RPC sp_executesql, transaction manager, attention), over SMP sessions when MARS is on.
using System.Buffers.Binary;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Channels;

namespace SqlServerStandIn;

sealed class TdsConnection(TcpClient client, IQueryEngine engine, X509Certificate2 certificate, Dictionary<string, string> logins)
{
    static int LastSpid = 50;
    static long LastTransaction;
    readonly ushort Spid = (ushort)Interlocked.Increment(ref LastSpid);
    readonly SemaphoreSlim WriteLock = new(1, 1);
    Stream Net = client.GetStream();
    int PacketSize = 4096;
    string Database = "master";

    public async Task RunAsync()
    {
        using var _ = client;
        try
        {
            var plain = Net;
            var prelogin = (await ReadMessageAsync(ReadNet)).Data;
            byte clientEncryption = 2, mars = 0;
            for (int i = 0; prelogin[i] != 0xFF; i += 5)
            {
                int at = BinaryPrimitives.ReadUInt16BigEndian(prelogin.AsSpan(i + 1));
                if (prelogin[i] == 1) clientEncryption = prelogin[at];
                if (prelogin[i] == 4) mars = prelogin[at];
            }
            // Client OFF: only LOGIN7 goes through TLS; NOT_SUP: no TLS; ON/REQ: the whole connection.
            byte encryption = clientEncryption is 0 or 2 ? clientEncryption : (byte)1;
            await SendMessageAsync(Prelogin(encryption, mars), SendNet);
            if (encryption != 2)
            {
                var tls = new TdsTlsStream(Net);
                var ssl = new SslStream(tls);
                await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = certificate, EnabledSslProtocols = SslProtocols.Tls12 });
                tls.Handshake = false;
                Net = ssl;
            }
            var login = (await ReadMessageAsync(ReadNet)).Data;
            if (encryption == 0)
                Net = plain;
            var (session, reply) = Login(login);
            await SendMessageAsync(reply, SendNet);
            if (session == null)
                return;
            if (mars == 1)
                await RunMarsAsync(session);
            else
                await RunSessionAsync(session, ReadNet, SendNet);
        }
        catch (Exception e) when (!Closed(e)) { Console.Error.WriteLine(e); }
        catch { }
    }

    static bool Closed(Exception e) => e is IOException or EndOfStreamException or AuthenticationException or SocketException or ObjectDisposedException or ChannelClosedException;

    ValueTask ReadNet(Memory<byte> buffer) => Net.ReadExactlyAsync(buffer);

    Task SendNet(byte[] packet) => WriteAsync(packet);

    async Task WriteAsync(params byte[][] parts)
    {
        await WriteLock.WaitAsync();
        try
        {
            foreach (var part in parts)
                await Net.WriteAsync(part);
        }
        finally { WriteLock.Release(); }
    }

    static async Task<(byte Type, byte Status, byte[] Data)> ReadMessageAsync(Func<Memory<byte>, ValueTask> read)
    {
        var data = new MemoryStream();
        var header = new byte[8];
        byte status = 0;
        for (int i = 0; i == 0 || (header[1] & 1) == 0; i++)
        {
            await read(header);
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            await read(body);
            data.Write(body);
            if (i == 0)
                status = header[1];
        }
        return (header[0], status, data.ToArray());
    }

    async Task SendMessageAsync(byte[] data, Func<byte[], Task> send, List<int>? cuts = null)
    {
        cuts ??= [];
        int max = PacketSize - 8, cut = 0;
        byte id = 1;
        for (int at = 0, n; ; at += n)
        {
            while (cut < cuts.Count && cuts[cut] <= at)
                cut++;
            n = Math.Min(max, (cut < cuts.Count ? cuts[cut] : data.Length) - at);
            var packet = new byte[n + 8];
            packet[0] = 4;
            packet[1] = (byte)(at + n >= data.Length ? 1 : 0);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(4), Spid);
            packet[6] = id++;
            Array.Copy(data, at, packet, 8, n);
            await send(packet);
            if (packet[1] == 1)
                return;
        }
    }

    static byte[] Prelogin(byte encryption, byte mars)
    {
        // VERSION is always sent as 16.0.1000 and THREADID is left empty, whereas SQL Server
        // reports its own build and thread here.
        byte[][] options = [[16, 0, 0x03, 0xE8, 0, 0], [encryption], [0], [], [mars]]; // VERSION, ENCRYPTION, INSTOPT, THREADID, MARS
        var message = new List<byte>();
        int offset = options.Length * 5 + 1;
        for (byte i = 0; i < options.Length; offset += options[i].Length, i++)
            message.AddRange([i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length]);
        message.Add(0xFF);
        foreach (var option in options)
            message.AddRange(option);
        return [.. message];
    }

    (IEngineSession? Session, byte[] Reply) Login(byte[] m)
    {
        string Text(int at) => Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, at), BitConverter.ToUInt16(m, at + 2) * 2);
        var user = Text(40);
        var password = m.AsSpan(BitConverter.ToUInt16(m, 44), BitConverter.ToUInt16(m, 46) * 2).ToArray();
        for (int i = 0; i < password.Length; i++)
        {
            int b = password[i] ^ 0xA5;
            password[i] = (byte)(b << 4 | b >> 4);
        }
        var w = new TdsWriter();
        try
        {
            if (!logins.TryGetValue(user, out var expected) || expected != Encoding.Unicode.GetString(password))
                throw new SqlServerError(18456, $"Login failed for user '{user}'.", 14);
            Database = Text(68) is { Length: > 0 } database ? database : "master";
            var session = engine.OpenSession(Database);
            PacketSize = BitConverter.ToInt32(m, 8) is >= 512 and <= 32767 and var size ? size : 4096;
            w.EnvChange(1, session.Database, "master");
            w.EnvChange(7, TdsWriter.Collation, []);
            w.EnvChange(2, "us_english", "");
            w.LoginAck();
            w.EnvChange(4, PacketSize.ToString(), "4096");
            w.DoneToken(TdsWriter.Done, 0, 0, 0);
            return (session, w.ToArray());
        }
        catch (SqlServerError e)
        {
            w.Error(e);
            w.DoneToken(TdsWriter.Done, 2, 0, 0);
            return (null, w.ToArray());
        }
    }

    async Task RunSessionAsync(IEngineSession session, Func<Memory<byte>, ValueTask> read, Func<byte[], Task> send)
    {
        try
        {
            while (true)
            {
                var (type, status, data) = await ReadMessageAsync(read);
                var w = new TdsWriter(PacketSize);
                // Both reset flags replace the engine session with a new one on the login
                // database. So even after RESETCONNECTIONSKIPTRAN, when SQL Server keeps the open
                // transaction, the session starts over; the ENVCHANGE 18 reply only confirms the
                // reset.
                if ((status & 0x18) != 0) // RESETCONNECTION / RESETCONNECTIONSKIPTRAN
                {
                    session.Dispose();
                    session = engine.OpenSession(Database);
                    w.EnvChange(18, [], []);
                }
                try { await Task.Factory.StartNew(() => Handle(session, type, data, w), TaskCreationOptions.LongRunning); } // the engine blocks
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                    w = new TdsWriter(PacketSize);
                    w.Error(new SqlServerError(50000, e.Message));
                    w.DoneToken(TdsWriter.Done, 2, 0, 0);
                }
                await SendMessageAsync(w.ToArray(), send, w.Cuts);
            }
        }
        catch (Exception e) when (!Closed(e)) { Console.Error.WriteLine(e); }
        catch { }
        finally { session.Dispose(); }
    }

    static void Handle(IEngineSession session, byte type, byte[] data, TdsWriter w)
    {
        int at = type == 6 ? 0 : BitConverter.ToInt32(data, 0); // after ALL_HEADERS
        switch (type)
        {
            case 1: // SQL batch
                var batch = Execute(session, Encoding.Unicode.GetString(data, at, data.Length - at), []);
                w.Results(batch, TdsWriter.Done);
                w.DoneToken(TdsWriter.Done, (ushort)(batch.Error == null ? 0 : 2), 0, 0);
                break;
            case 3: // RPC
                var result = Rpc(session, data, at);
                w.Results(result, TdsWriter.DoneInProc);
                w.ReturnStatus(0);
                w.DoneToken(TdsWriter.DoneProc, (ushort)(result.Error == null ? 0 : 2), 0, 0);
                break;
            case 14: // transaction manager: the engine runs in autocommit, so only the descriptors are kept
                // Every request draws a fresh descriptor, so the old value sent on commit (7) or
                // rollback (8) is not the one handed out on begin (5), as it would be in SQL
                // Server. Other requests, such as savepoints, get only the DONE token.
                int request = BitConverter.ToUInt16(data, at);
                var descriptor = BitConverter.GetBytes(Interlocked.Increment(ref LastTransaction));
                if (request == 5)
                    w.EnvChange(8, descriptor, []);
                else if (request is 7 or 8)
                    w.EnvChange((byte)(request + 2), [], descriptor);
                w.DoneToken(TdsWriter.Done, 0, 0, 0);
                break;
            // The next message of a session is read only after the previous reply is sent, so an
            // attention finds nothing running and cancels nothing. It just gets the DONE with the
            // attention bit 0x20 that SQL Server sends after cancelling.
            case 6: // attention
                w.DoneToken(TdsWriter.Done, 0x20, 0, 0);
                break;
        }
    }

    static BatchResult Rpc(IEngineSession session, byte[] data, int at)
    {
        int nameLength = BitConverter.ToUInt16(data, at);
        // Only sp_executesql (by name or ProcID 10) runs here; any other procedure, system or not,
        // gets error 2812, where SQL Server would run it.
        string name = nameLength != 0xFFFF ? Encoding.Unicode.GetString(data, at + 2, nameLength * 2) : BitConverter.ToUInt16(data, at + 2) == 10 ? "sp_executesql" : "";
        at += 4 + (nameLength == 0xFFFF ? 2 : nameLength * 2); // name or ProcID, option flags
        var parameters = new List<Parameter>();
        try
        {
            while (at < data.Length && data[at] is not (0xFF or 0x80))
                parameters.Add(TdsParameter.Read(data, ref at));
        }
        catch (SqlServerError e) { return new BatchResult { Error = e }; }
        // The second parameter, the declaration list, is skipped without being parsed, and each
        // value keeps the type from its own TYPE_INFO, whereas SQL Server takes the types declared
        // in that list.
        return name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) && parameters.Count > 0
            ? Execute(session, (string)parameters[0].Value!, parameters.Skip(2).ToList())
            : new BatchResult { Error = new SqlServerError(2812, $"Could not find stored procedure '{name}'.") };
    }

    static BatchResult Execute(IEngineSession session, string sql, IReadOnlyList<Parameter> parameters)
    {
        try { return session.Execute(sql, parameters); }
        catch (SqlServerError e) { return new BatchResult { Error = e }; }
        catch (Exception e)
        {
            Console.Error.WriteLine(e);
            return new BatchResult { Error = new SqlServerError(50000, e.Message) };
        }
    }

    #region MARS (SMP)

    sealed class SmpSession(ushort id)
    {
        public readonly ushort Id = id;
        public readonly Channel<byte[]> Input = Channel.CreateUnbounded<byte[]>();
        public readonly SemaphoreSlim WindowChanged = new(0);
        public uint Received, Sent, Window = 4;
        byte[] Chunk = [];
        int At;

        public async ValueTask ReadAsync(Memory<byte> buffer)
        {
            while (buffer.Length > 0)
            {
                if (At == Chunk.Length)
                    (Chunk, At) = (await Input.Reader.ReadAsync(), 0);
                int n = Math.Min(buffer.Length, Chunk.Length - At);
                Chunk.AsMemory(At, n).CopyTo(buffer);
                (At, buffer) = (At + n, buffer[n..]);
            }
        }
    }

    static byte[] SmpHeader(byte flags, SmpSession s, int length, uint sequence)
    {
        var h = new byte[16];
        h[0] = 0x53;
        h[1] = flags;
        BitConverter.TryWriteBytes(h.AsSpan(2), s.Id);
        BitConverter.TryWriteBytes(h.AsSpan(4), length + 16);
        BitConverter.TryWriteBytes(h.AsSpan(8), sequence);
        BitConverter.TryWriteBytes(h.AsSpan(12), Volatile.Read(ref s.Received) + 4);
        return h;
    }

    async Task SendSmpAsync(SmpSession s, byte[] packet)
    {
        uint sequence = s.Sent + 1;
        while (sequence > Volatile.Read(ref s.Window))
            await s.WindowChanged.WaitAsync();
        await WriteAsync(SmpHeader(0x08, s, packet.Length, sequence), packet);
        s.Sent = sequence;
    }

    async Task RunMarsAsync(IEngineSession first)
    {
        var sessions = new Dictionary<ushort, SmpSession>();
        var header = new byte[16];
        try
        {
            while (true)
            {
                await Net.ReadExactlyAsync(header);
                var payload = new byte[BitConverter.ToInt32(header, 4) - 16];
                await Net.ReadExactlyAsync(payload);
                ushort id = BitConverter.ToUInt16(header, 2);
                byte flags = header[1];
                if ((flags & 0x01) != 0) // SYN
                {
                    var created = sessions[id] = new SmpSession(id);
                    var engineSession = first ?? engine.OpenSession(Database);
                    first = null!;
                    _ = Task.Run(() => RunSessionAsync(engineSession, created.ReadAsync, packet => SendSmpAsync(created, packet)));
                }
                if (!sessions.TryGetValue(id, out var s))
                    continue;
                Volatile.Write(ref s.Window, BitConverter.ToUInt32(header, 12));
                s.WindowChanged.Release();
                if ((flags & 0x08) != 0) // DATA
                {
                    Volatile.Write(ref s.Received, BitConverter.ToUInt32(header, 8));
                    s.Input.Writer.TryWrite(payload);
                    if ((payload[1] & 1) == 0) // more packets of this message follow: open the window
                        await WriteAsync(SmpHeader(0x02, s, 0, s.Sent));
                }
                if ((flags & 0x04) != 0) // FIN
                {
                    s.Input.Writer.TryComplete();
                    sessions.Remove(id);
                }
            }
        }
        finally
        {
            first?.Dispose();
            foreach (var s in sessions.Values)
                s.Input.Writer.TryComplete();
        }
    }

    #endregion
}
