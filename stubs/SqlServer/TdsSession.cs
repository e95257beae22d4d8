// SQL Server stand-in for tests/dev: one client connection (PRELOGIN, optional TLS, LOGIN7, SQL batches, RPC sp_executesql).
using System.Buffers.Binary;
using System.Globalization;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Stubs.SqlServer;

sealed class TdsSession(Stream network, SqlEngine engine, X509Certificate2 certificate, string serverName, int spid)
{
    const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
    const int DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
    const byte EncryptOn = 1, EncryptNotSupported = 2, EncryptRequired = 3;

    readonly PacketIO io = new(network, spid);
    readonly SessionState state = new() { Spid = spid };
    string loginDatabase = "master";

    public async Task RunAsync(CancellationToken ct)
    {
        var prelogin = await io.ReadAsync(ct);
        if (prelogin is not { Type: 0x12 }) return;
        // Encrypt=True/Mandatory sends ENCRYPT_ON: TLS for everything after. Encrypt=False sends ENCRYPT_OFF, and
        // answering ENCRYPT_OFF would still encrypt the login; ENCRYPT_NOT_SUP keeps the whole stream in clear.
        bool tls = ClientEncryption(prelogin.Data) is EncryptOn or EncryptRequired;
        await io.SendAsync(0x04, PreloginResponse(tls ? EncryptOn : EncryptNotSupported), ct);
        if (tls)
        {
            var wrapper = new HandshakeStream(network);
            var ssl = new SslStream(wrapper);
            await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = certificate,
                EnabledSslProtocols = SslProtocols.Tls12, // TDS 7.x wraps the handshake; TLS 1.3's late tickets would not fit
            }, ct);
            wrapper.Wrapping = false;
            io.Stream = ssl;
        }

        var login = await io.ReadAsync(ct);
        if (login is not { Type: 0x10 }) return;
        var (reply, ok, packetSize) = Login(login.Data);
        await io.SendAsync(0x04, reply, ct);
        if (!ok) return;
        io.PacketSize = packetSize;

        while (await io.ReadAsync(ct) is { } request)
        {
            if ((request.Status & 0x02) != 0) continue; // IGNORE: the client abandoned this message
            // A reset here only restores the login database, while SQL Server's connection reset
            // also clears session state such as temporary tables and SET options.
            if ((request.Status & 0x18) != 0) state.Database = loginDatabase; // RESETCONNECTION(SKIPTRAN): pooled reuse
            byte[] response = request.Type switch
            {
                0x01 => Batch(request.Data),
                0x03 => Rpc(request.Data),
                0x06 => Reply(w => w.Done(Done, DoneAttention, 0, 0)),
                _ => Respond([new Failed(50000, $"The SQL Server stand-in does not handle TDS requests of type 0x{request.Type:X2}.")], false),
            };
            await io.SendAsync(0x04, response, ct);
        }
    }

    static byte ClientEncryption(byte[] p)
    {
        for (int i = 0; i + 4 < p.Length && p[i] != 0xFF; i += 5)
        {
            int offset = BinaryPrimitives.ReadUInt16BigEndian(p.AsSpan(i + 1));
            if (p[i] == 0x01 && offset < p.Length) return (byte)(p[offset] & 0x0F);
        }
        return EncryptNotSupported;
    }

    static byte[] PreloginResponse(byte encryption)
    {
        // option token, offset (BE), length (BE); then the data: VERSION 16.0.1000.0, ENCRYPTION, INSTOPT, THREADID, MARS
        byte[][] options = [[16, 0, 0x03, 0xE8, 0, 0], [encryption], [0], [], [0]];
        var header = new List<byte>();
        var data = new List<byte>();
        int dataStart = options.Length * 5 + 1;
        for (int i = 0; i < options.Length; i++)
        {
            int offset = dataStart + data.Count;
            header.AddRange([(byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length]);
            data.AddRange(options[i]);
        }
        header.Add(0xFF);
        return [.. header, .. data];
    }

    (byte[] Reply, bool Ok, int PacketSize) Login(byte[] p)
    {
        int U16(int at) => BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(at));
        string Text(int at) => Encoding.Unicode.GetString(p, U16(at), U16(at + 2) * 2);
        var w = new TokenWriter();
        // Login never reads the password, so any SQL login succeeds here, unlike SQL Server, which
        // checks it and fails with error 18456. Integrated security is refused outright, although
        // SQL Server supports it.
        bool integrated = (p[25] & 0x80) != 0 || U16(80) > 0; // fIntSecurity, or SSPI data
        if (integrated)
        {
            w.Error(18456, 14, "Login failed. The SQL Server stand-in takes SQL logins only, not integrated security.", serverName);
            w.Done(Done, DoneError, 0, 0);
            return (w.ToArray(), false, 0);
        }
        state.User = Text(40);
        string database = Text(68);
        state.Database = loginDatabase = database.Length > 0 ? database : "master";
        int packetSize = BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(8));
        packetSize = packetSize == 0 ? 4096 : Math.Clamp(packetSize, 512, 32767);

        w.EnvChange(1, state.Database, "master");
        w.Sized(0xE3, e => { e.Byte(7); e.Byte(5); e.Bytes(TokenWriter.Collation); e.Byte(0); });
        w.Sized(0xAD, a =>
        {
            a.Byte(1); // SQL_TSQL
            a.Bytes([0x74, 0x00, 0x00, 0x04]); // TDS 7.4
            a.BVarChar("Microsoft SQL Server");
            a.Bytes([16, 0, 0x03, 0xE8]); // 16.0.1000
        });
        w.EnvChange(4, packetSize.ToString(CultureInfo.InvariantCulture), "4096");
        w.Done(Done, 0, 0, 0);
        return (w.ToArray(), true, packetSize);
    }

    // ALL_HEADERS starts with its total length (it counts itself).
    static int SkipHeaders(byte[] p)
    {
        int length = p.Length >= 4 ? BinaryPrimitives.ReadInt32LittleEndian(p) : 0;
        return length >= 4 && length <= p.Length ? length : 0;
    }

    byte[] Batch(byte[] p)
    {
        int start = SkipHeaders(p);
        return Respond(engine.Execute(Encoding.Unicode.GetString(p, start, p.Length - start), [], state), false);
    }

    byte[] Rpc(byte[] p)
    {
        try
        {
            var r = new PayloadReader(p, SkipHeaders(p));
            int nameLength = r.U16();
            string procedure = nameLength == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "(by id)") : r.Text(nameLength);
            r.U16(); // option flags
            var args = new List<(string Name, object? Value)>();
            while (!r.AtEnd && r.Peek() is not (0x80 or 0xFE or 0xFF)) args.Add(Parameter(r)); // stop at a next RPC
            // Only sp_executesql runs here, and every other name gets error 2812, whereas SQL
            // Server runs any stored procedure the database holds.
            if (!procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) &&
                !procedure.EndsWith(".sp_executesql", StringComparison.OrdinalIgnoreCase))
                return Respond([new Failed(2812, $"Could not find stored procedure '{procedure}'. The stand-in runs sp_executesql only.")], true);
            if (args.Count == 0 || args[0].Value is not string sql)
                return Respond([new Failed(214, "Procedure expects parameter '@statement' of type 'ntext/nchar/nvarchar'.")], true);
            return Respond(engine.Execute(sql, args.Skip(2).ToList(), state), true); // args[1] declares the parameters
        }
        catch (Exception e) when (e is NotSupportedException or ArgumentException or IndexOutOfRangeException)
        {
            return Respond([new Failed(50000, e.Message)], true);
        }
    }

    // One RPC parameter: name, status flags, TYPE_INFO and value.
    static (string, object?) Parameter(PayloadReader r)
    {
        string name = r.Text(r.Byte());
        r.Byte(); // status flags
        byte type = r.Byte();
        switch (type)
        {
            case 0x26 or 0x68 or 0x6D or 0x24: // INTN, BITN, FLTN, GUID
            {
                r.Byte(); // max length
                int length = r.Byte();
                if (length == 0) return (name, null);
                var b = r.Bytes(length);
                object value = type switch
                {
                    0x68 => b[0] != 0,
                    0x6D => length == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b),
                    0x24 => new Guid(b).ToString(),
                    _ => length switch { 1 => b[0], 2 => BitConverter.ToInt16(b), 4 => BitConverter.ToInt32(b), _ => BitConverter.ToInt64(b) },
                };
                return (name, value);
            }
            case 0xE7 or 0xEF or 0xA7 or 0xAF or 0xA5 or 0xAD: // NVARCHAR, NCHAR, VARCHAR, CHAR, VARBINARY, BINARY
            {
                int maxLength = r.U16();
                bool binary = type is 0xA5 or 0xAD;
                if (!binary) r.Bytes(5); // collation
                byte[]? data = maxLength == 0xFFFF ? r.Plp() : r.U16() is var n and not 0xFFFF ? r.Bytes(n) : null;
                object? value = data == null ? null : binary ? data
                    : type is 0xE7 or 0xEF ? Encoding.Unicode.GetString(data) : Encoding.Latin1.GetString(data);
                return (name, value);
            }
            default:
                throw new NotSupportedException($"The SQL Server stand-in takes NVARCHAR, VARCHAR, VARBINARY, INT, BIGINT, BIT, FLOAT and GUID parameters, not TDS type 0x{type:X2}.");
        }
    }

    static byte[] Reply(Action<TokenWriter> write)
    {
        var w = new TokenWriter();
        write(w);
        return w.ToArray();
    }

    /// <summary>A result per statement that returns rows, a DONE per statement, errors as ERROR tokens.</summary>
    byte[] Respond(List<Outcome> outcomes, bool rpc) => Reply(w =>
    {
        byte done = rpc ? DoneInProc : Done;
        bool failed = false;
        foreach (var outcome in outcomes)
        {
            switch (outcome)
            {
                case ResultSet rs:
                    ResultWriter.Write(w, rs);
                    w.Done(done, DoneMore | DoneCount, 0xC1, rs.Rows.Count);
                    break;
                case Affected a:
                    w.Done(done, a.Count >= 0 ? DoneMore | DoneCount : DoneMore, 0, Math.Max(a.Count, 0));
                    break;
                case DatabaseChanged c:
                    w.EnvChange(1, c.New, c.Old);
                    w.Done(done, DoneMore, 0, 0);
                    break;
                case Failed f:
                    // Every error is sent with severity 16 here, where SQL Server reports each
                    // error with its own severity.
                    w.Error(f.Number, 16, f.Message, serverName);
                    failed = true;
                    break;
            }
        }
        if (rpc)
        {
            w.Byte(0x79); // RETURNSTATUS
            // The return status is always 0 here, whereas SQL Server sends the procedure's actual
            // return value.
            w.I32(0);
        }
        w.Done(rpc ? DoneProc : Done, failed ? DoneError : 0, 0, 0);
    });
}
