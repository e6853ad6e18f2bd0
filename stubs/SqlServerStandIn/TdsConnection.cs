// Stand-in for SQL Server: one client connection, from PRELOGIN and LOGIN7 to SQL batches, RPC calls and bulk loads.
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

/// <summary>Serves one client connection until it closes.</summary>
internal sealed partial class TdsConnection(Stream stream, ISqlEngine engine, string user, string password, int spid)
{
    private const string ServerName = "STANDIN";
    private const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;

    private readonly TdsWriter writer = new(stream, spid);
    private Session? session;
    private string? bulkTable;
    private (byte Token, ushort Status, ushort Command, long Count)? pending;

    [GeneratedRegex(@"^\s*insert\s+bulk\s+(?<table>(?:\[(?:[^\]]|\]\])*\]|[^\s\[\].(]+)(?:\.(?:\[(?:[^\]]|\]\])*\]|[^\s\[\].(]+)?)*)", RegexOptions.IgnoreCase)]
    private static partial Regex InsertBulk();

    /// <summary>Reads and answers messages until the client goes away.</summary>
    public void Run()
    {
        try
        {
            while (TdsFraming.ReadMessage(stream) is { } message)
            {
                if ((message.Status & 0x02) != 0) continue; // the client dropped this message
                switch (message.Type)
                {
                    case 0x12: PreLogin(message.Data); break;
                    case 0x10: if (!Login(message.Data)) return; break;
                    case 0x06: WriteDone(Done, 0x20, 0, 0); writer.EndMessage(); break; // attention
                    default:
                        if (session is null) return;
                        if ((message.Status & 0x18) != 0) session.Reset();
                        Request(message);
                        break;
                }
            }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
    }

    private void PreLogin(byte[] data)
    {
        var r = new TdsReader(data);
        var fedAuth = false;
        for (var token = r.U8(); token != 0xFF; token = r.U8())
        {
            r.U16BigEndian();
            r.U16BigEndian();
            fedAuth |= token == 0x06;
        }
        var options = new List<(byte Token, byte[] Data)>
        {
            (0x00, [16, 0, 0x03, 0xE8, 0, 0]), // VERSION 16.0.1000
            (0x01, [0x02]),                    // ENCRYPTION: not supported
            (0x02, [0x00]),                    // INSTOPT
            (0x03, [0, 0, 0, 0]),              // THREADID
            (0x04, [0x00]),                    // MARS off
        };
        if (fedAuth) options.Add((0x06, [0x00]));
        var offset = options.Count * 5 + 1;
        foreach (var (token, bytes) in options)
        {
            writer.U8(token);
            writer.U16BigEndian((ushort)offset);
            writer.U16BigEndian((ushort)bytes.Length);
            offset += bytes.Length;
        }
        writer.U8(0xFF);
        foreach (var (_, bytes) in options) writer.Bytes(bytes);
        writer.EndMessage();
    }

    private bool Login(byte[] data)
    {
        var r = new TdsReader(data, 8);
        var packetSize = (int)r.U32();
        string Field(int at, bool obfuscated = false)
        {
            r.Position = at;
            var offset = r.U16();
            var chars = r.U16();
            var bytes = new TdsReader(data, offset).Bytes(chars * 2);
            if (obfuscated)
                for (var i = 0; i < bytes.Length; i++) { var b = bytes[i] ^ 0xA5; bytes[i] = (byte)((b << 4) | (b >> 4)); }
            return Encoding.Unicode.GetString(bytes);
        }
        var loginUser = Field(40);
        var loginPassword = Field(44, obfuscated: true);
        var database = Field(68);
        if (database.Length == 0) database = "master";
        var featureExtension = (data[27] & 0x10) != 0;

        if (!loginUser.Equals(user, StringComparison.OrdinalIgnoreCase) || loginPassword != password)
            return LoginFailed(18456, 1, 14, $"Login failed for user '{loginUser}'.");
        if (!engine.DatabaseExists(database))
            return LoginFailed(4060, 1, 11, $"Cannot open database \"{database}\" requested by the login. The login failed.");

        session = new Session(database);
        packetSize = packetSize is >= 512 and <= 32767 ? packetSize : 8000;
        WriteEnvChange(1, database, "master");
        writer.U8(0xE3); writer.U16(8); writer.U8(7); writer.U8(5); writer.Bytes(TdsTypes.Collation); writer.U8(0); writer.EndToken();
        WriteEnvChange(2, "us_english", "");

        writer.U8(0xAD); // LOGINACK
        var start = writer.Length;
        writer.U16(0);
        writer.U8(1); // SQL_TSQL
        writer.Bytes([0x74, 0x00, 0x00, 0x04]); // TDS 7.4
        writer.BVarChar("SqlServerStandIn");
        writer.Bytes([16, 0, 0x03, 0xE8]);
        writer.PatchU16(start, (ushort)(writer.Length - start - 2));
        writer.EndToken();

        WriteEnvChange(4, packetSize.ToString(), "4096");
        if (featureExtension) { writer.U8(0xAE); writer.U8(0xFF); writer.EndToken(); } // FEATUREEXTACK, nothing acknowledged
        WriteDone(Done, 0, 0, 0);
        writer.EndMessage();
        writer.PacketSize = packetSize;
        return true;
    }

    private bool LoginFailed(int number, byte state, byte severity, string message)
    {
        WriteError(number, state, severity, message);
        WriteDone(Done, 0x02, 0, 0);
        writer.EndMessage();
        return false;
    }

    private void Request(TdsMessage message)
    {
        switch (message.Type)
        {
            case 0x01: Batch(message.Data); break;
            case 0x03: Respond(on => Rpc(message.Data, on), rpc: true); break;
            case 0x07: Respond(on => BulkLoad(message.Data, on), rpc: false); break;
            default:
                // Other message types, such as transaction manager requests (type 0x0E), get an
                // error in this stub, while SQL Server serves them.
                Respond(_ => throw new SqlServerError(50000, $"The stand-in does not handle TDS messages of type {message.Type}."), rpc: false);
                break;
        }
    }

    private void Batch(byte[] data)
    {
        var r = new TdsReader(data);
        SkipAllHeaders(r);
        var sql = r.Unicode(r.Remaining / 2);
        var insertBulk = InsertBulk().Match(sql);
        if (insertBulk.Success)
        {
            bulkTable = insertBulk.Groups["table"].Value;
            Respond(_ => { }, rpc: false);
            return;
        }
        Respond(on => engine.ExecuteBatch(session!, sql, [], on), rpc: false);
    }

    private void Rpc(byte[] data, Action<StatementResult> on)
    {
        var r = new TdsReader(data);
        SkipAllHeaders(r);
        var nameLength = r.U16();
        string proc;
        if (nameLength == 0xFFFF)
        {
            var id = r.U16();
            proc = id == 10 ? "sp_executesql" : $"system procedure {id}";
        }
        else proc = r.Unicode(nameLength);
        // Only sp_executesql runs here. SQL Server also serves other stored procedures, and system
        // procedures such as sp_prepare by name or by id.
        if (!proc.Split('.')[^1].Trim('[', ']').Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            throw new SqlServerError(2812, $"Could not find stored procedure '{proc}'.", 16, 62);
        r.U16(); // option flags

        var parameters = new List<SqlParam>();
        while (r.Remaining > 0)
        {
            var name = r.BVarChar();
            r.U8(); // status flags
            var type = TdsTypes.ReadTypeInfo(r);
            parameters.Add(new SqlParam(name, TdsTypes.ToColumnType(type), TdsTypes.ReadValue(r, type)));
        }
        if (parameters.Count == 0 || parameters[0].Value is not string sql)
            throw new SqlServerError(214, "Procedure expects parameter '@statement' of type 'ntext/nchar/nvarchar'.");
        var skip = parameters.Count > 1 && parameters[1].Name is "" or "@params" ? 2 : 1;
        engine.ExecuteBatch(session!, sql, parameters.Skip(skip).ToList(), on);
    }

    private void BulkLoad(byte[] data, Action<StatementResult> on)
    {
        if (bulkTable is not { } table) throw new SqlServerError(50000, "Bulk load data came without an INSERT BULK statement.");
        bulkTable = null;
        var r = new TdsReader(data);
        var names = new List<string>();
        var types = new List<TdsTypeInfo>();
        var rows = new List<object?[]>();
        while (r.Remaining > 0)
        {
            var token = r.U8();
            switch (token)
            {
                case 0x81: // COLMETADATA
                    for (var n = r.U16(); n > 0 && n != 0xFFFF; n--)
                    {
                        r.U32(); // user type
                        r.U16(); // flags
                        types.Add(TdsTypes.ReadTypeInfo(r));
                        names.Add(r.BVarChar());
                    }
                    break;
                case 0xD1: // ROW
                    var row = new object?[types.Count];
                    for (var i = 0; i < row.Length; i++) row[i] = TdsTypes.ReadValue(r, types[i]);
                    rows.Add(row);
                    break;
                case Done: // the client's closing DONE (its row count field is shorter than the server's)
                    r.Position = data.Length;
                    break;
                default:
                    throw new SqlServerError(50000, $"Unexpected token 0x{token:X2} in bulk load data.");
            }
        }
        // SqlClient sends no KEEP_IDENTITY option: it lists an identity column only under
        // SqlBulkCopyOptions.KeepIdentity, so the values of a listed identity column are kept.
        engine.BulkInsert(session!, table, names, rows);
        on(new StatementResult(RowCount: rows.Count));
    }

    /// <summary>
    /// Runs a request and answers it: each statement's tokens and DONE (DONEINPROC inside an RPC),
    /// an ERROR token when it fails, a database change, and the final DONE (DONEPROC for an RPC).
    /// </summary>
    private void Respond(Action<Action<StatementResult>> run, bool rpc)
    {
        var database = session!.Database;
        Exception? error = null;
        try
        {
            run(result => Statement(result, rpc ? DoneInProc : Done));
        }
        catch (Exception e)
        {
            error = e; // a broken client connection fails again on the writes below
        }
        if (error is not null || rpc) FlushPending();
        if (error is SqlServerError s) WriteError(s.Number, s.State, s.Severity, s.Message);
        else if (error is not null) WriteError(50000, 1, 16, error.Message);
        if (rpc && error is null) { writer.U8(0x79); writer.I32(0); writer.EndToken(); } // RETURNSTATUS
        if (session.Database != database) WriteEnvChange(1, session.Database, database);
        var last = pending ?? (rpc ? DoneProc : Done, (ushort)(error is null ? 0 : 0x02), (ushort)0, 0L);
        pending = null;
        WriteDone(last.Token, last.Status, last.Command, last.Count);
        writer.EndMessage();
    }

    private void Statement(StatementResult result, byte token)
    {
        FlushPending();
        if (result.Result is { Columns.Count: > 0 } set)
        {
            TdsTypes.WriteColumns(writer, set.Columns);
            foreach (var row in set.Rows) TdsTypes.WriteRow(writer, set.Columns, row);
            pending = (token, 0x10, 0xC1, set.Rows.Count); // COUNT, SELECT
        }
        else if (result.RowCount is { } count) pending = (token, 0x10, 0xC3, count); // COUNT, INSERT
        else pending = (token, 0, 0, 0);
    }

    /// <summary>Writes the DONE of the previous statement, now that more follows.</summary>
    private void FlushPending()
    {
        if (pending is { } p) WriteDone(p.Token, (ushort)(p.Status | 0x01), p.Command, p.Count);
        pending = null;
    }

    private static void SkipAllHeaders(TdsReader r) => r.Position = (int)r.U32();

    private void WriteDone(byte token, ushort status, ushort command, long count)
    {
        writer.U8(token);
        writer.U16(status);
        writer.U16(command);
        writer.U64((ulong)count);
        writer.EndToken();
    }

    private void WriteError(int number, byte state, byte severity, string message)
    {
        writer.U8(0xAA);
        var start = writer.Length;
        writer.U16(0);
        writer.I32(number);
        writer.U8(state);
        writer.U8(severity);
        writer.UsVarChar(message);
        writer.BVarChar(ServerName);
        writer.BVarChar("");
        // The line number is always 1 and the procedure name empty here, where SQL Server reports
        // where in the batch the error arose.
        writer.I32(1);
        writer.PatchU16(start, (ushort)(writer.Length - start - 2));
        writer.EndToken();
    }

    private void WriteEnvChange(byte type, string newValue, string oldValue)
    {
        writer.U8(0xE3);
        var start = writer.Length;
        writer.U16(0);
        writer.U8(type);
        writer.BVarChar(newValue);
        writer.BVarChar(oldValue);
        writer.PatchU16(start, (ushort)(writer.Length - start - 2));
        writer.EndToken();
    }
}
