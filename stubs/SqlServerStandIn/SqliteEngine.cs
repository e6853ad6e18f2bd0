// Stand-in for SQL Server: the engine behind the TDS front end. It runs T-SQL batches on SQLite,
// one SQLite database per SQL Server database, and keeps a SQL Server-like catalog.
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

/// <summary>
/// Runs the T-SQL that the program sends on SQLite (Microsoft.Data.Sqlite). Databases live in memory
/// until disposed, or in one SQLite file each under a data directory, reopened on the next start.
/// All engine work runs under one lock; results are handed out after it is released.
/// </summary>
public sealed partial class SqliteEngine : ISqlEngine, IDisposable
{
    private readonly object gate = new();
    private readonly string? dataDirectory;
    private readonly Dictionary<string, Db> dbs = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> dbIds = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConditionalWeakTable<Session, SessionState> states = new();

    /// <summary>Per-session SET options that the contracts' Session does not carry.</summary>
    private sealed class SessionState
    {
        public bool FmtOnly, NoCount;
    }

    /// <summary>A batch being run: its text, tokens, parameters and where finished statements go.</summary>
    private sealed class Batch(Session session, SessionState state, string text, List<Token> tokens,
        Dictionary<string, object> parameters, Action<StatementResult> on)
    {
        public Session Session { get; } = session;
        public SessionState State { get; } = state;
        public string Text { get; } = text;
        public List<Token> T { get; } = tokens;
        public Dictionary<string, object> Params { get; } = parameters;
        public Action<StatementResult> On { get; } = on;
    }

    /// <summary>Opens the databases kept in dataDirectory (null: all in memory) and makes sure master exists.</summary>
    public SqliteEngine(string? dataDirectory)
    {
        this.dataDirectory = dataDirectory;
        // Only master is created here. Ids 2 to 4 stay unused, as SQL Server gives them to tempdb,
        // model and msdb, so new ids start at 5.
        dbIds["master"] = 1;
        if (dataDirectory != null)
        {
            Directory.CreateDirectory(dataDirectory);
            foreach (var file in Directory.GetFiles(dataDirectory, "*.sqlite").Order(StringComparer.Ordinal))
                Open(Path.GetFileNameWithoutExtension(file));
        }
        if (!dbs.ContainsKey("master")) Open("master");
    }

    private Db Open(string name)
    {
        var db = new Db(name, dataDirectory == null ? null : Path.Combine(dataDirectory, name + ".sqlite"));
        try
        {
            RegisterFunctions(db);
            db.EnsureCatalog();
        }
        catch
        {
            db.Dispose();
            throw;
        }
        dbs[name] = db;
        if (!dbIds.ContainsKey(name)) dbIds[name] = Math.Max(5, dbIds.Values.Max() + 1);
        return db;
    }

    /// <inheritdoc />
    public bool DatabaseExists(string name)
    {
        lock (gate) return dbs.ContainsKey(name);
    }

    /// <inheritdoc />
    public void ExecuteBatch(Session session, string sql, IReadOnlyList<SqlParam> parameters, Action<StatementResult> onStatement)
    {
        var values = new Dictionary<string, object>();
        foreach (var p in parameters)
            values[(p.Name.StartsWith('@') ? p.Name : "@" + p.Name).ToLowerInvariant()] = TypeInfo.ParameterStorage(p);
        try
        {
            RunBatch(session, sql, values, onStatement);
        }
        catch (Exception e) when (e is not SqlServerError and not IOException)
        {
            throw new SqlServerError(50000, e.Message);
        }
    }

    private void RunBatch(Session session, string sql, Dictionary<string, object> values, Action<StatementResult> on)
    {
        var tokens = Lexer.Tokenize(sql, session.QuotedIdentifier);
        var b = new Batch(session, states.GetOrCreateValue(session), sql, tokens, values, on);
        if (IsModuleDefinition(tokens))
        {
            Report(b, Locked(() => CreateModule(b)));
            return;
        }
        var segments = Lexer.SplitStatements(tokens);
        for (int i = 0; i < segments.Count;) Run(b, segments, ref i, true);
    }

    /// <summary>Runs one statement, or an IF with its statement, or a BEGIN ... END block.</summary>
    private void Run(Batch b, List<(int Start, int End)> segs, ref int i, bool execute)
    {
        var (s, e) = segs[i];
        var t = b.T;
        i++;
        if (t[s].Is("IF"))
        {
            if (i >= segs.Count) throw Translator.Syntax(t[e - 1]);
            var cond = execute && Locked(() => Condition(b, s + 1, e));
            Run(b, segs, ref i, execute && cond);
            return;
        }
        if (e - s == 1 && t[s].Is("BEGIN"))
        {
            while (i < segs.Count && !(segs[i].End - segs[i].Start == 1 && t[segs[i].Start].Is("END"))) Run(b, segs, ref i, execute);
            if (i >= segs.Count) throw new SqlServerError(102, "Incorrect syntax near the end of the batch; BEGIN has no END.");
            i++;
            return;
        }
        if (t[s].Is("ELSE") || t[s].Is("END")) throw new SqlServerError(156, $"Incorrect syntax near the keyword '{t[s].Value.ToUpperInvariant()}'.", 15);
        if (!execute) return;
        if (IsModuleStart(t, s)) throw new SqlServerError(111, $"'CREATE {t[s + 1].Value.ToUpperInvariant()}' must be the first statement in a query batch.", 15);
        if ((t[s].Is("EXEC") || t[s].Is("EXECUTE")) && s + 1 < e && t[s + 1].IsOp("("))
        {
            // EXEC ('...'): the string runs as a batch of its own.
            var close = Lexer.Match(t, s + 1, e);
            var text = Locked(() => Convert.ToString(Scalar(b, s + 2, close)) ?? "");
            RunBatch(b.Session, text, [], b.On);
            return;
        }
        Report(b, Locked(() => Statement(b, s, e)));
    }

    private static void Report(Batch b, StatementResult? result)
    {
        if (result != null) b.On(result);
    }

    /// <summary>Runs engine work under the lock and turns SQLite failures into SQL Server errors.</summary>
    private T Locked<T>(Func<T> work)
    {
        lock (gate)
        {
            try
            {
                return work();
            }
            catch (SqliteException e)
            {
                throw functionError ?? MapError(e);
            }
            catch (Exception e) when (e is ArgumentOutOfRangeException or IndexOutOfRangeException)
            {
                throw functionError ?? new SqlServerError(102, "Incorrect syntax near the end of the statement.", 15);
            }
            catch (Exception e) when (e is not SqlServerError)
            {
                throw functionError ?? new SqlServerError(50000, e.Message);
            }
            finally
            {
                functionError = null;
                callDepth = 0;
            }
        }
    }

    /// <summary>The database the session is in.</summary>
    private Db CurrentDb(Batch b) =>
        dbs.TryGetValue(b.Session.Database, out var db) ? db
            : throw new SqlServerError(911, $"Database '{b.Session.Database}' does not exist. Make sure that the name is entered correctly.");

    private Translator NewTranslator(Batch b, Db db) => new(b.T, db, b.Params.Keys.ToHashSet(), (s, n) => FindObject(db, s, n));

    private static (int Id, string Type)? FindObject(Db db, string schema, string name) =>
        db.FindObject(schema, name) is { } o ? (o.Id, o.Type) : null;

    private StatementResult? Statement(Batch b, int s, int e)
    {
        var t = b.T;
        var word = t[s].Kind == Tk.Ident ? t[s].Value.ToUpperInvariant() : "";
        switch (word)
        {
            case "SELECT": return Select(b, s, e);
            case "INSERT": return Insert(b, s, e);
            case "DELETE": return Delete(b, s, e);
            case "USE": return Use(b, s, e);
            case "SET": return Set(b, s, e);
            case "CREATE" or "ALTER" or "DROP": return Ddl(b, s, e);
            case "EXEC" or "EXECUTE": return Exec(b, s, e);
            // UPDATE, TRUNCATE, PRINT, explicit transactions, DECLARE and WITH fail in this stub,
            // where SQL Server runs them.
            case "UPDATE" or "TRUNCATE" or "PRINT": throw Translator.Unsupported(word);
            case "BEGIN" or "COMMIT" or "ROLLBACK" or "SAVE": throw Translator.Unsupported("Explicit transactions");
            case "DECLARE": throw Translator.Unsupported("DECLARE (local variables)");
            case "WITH": throw Translator.Unsupported("WITH (common table expressions)");
            default: throw Translator.Syntax(t[s]);
        }
    }

    // ---- SELECT ----

    private StatementResult? Select(Batch b, int s, int e)
    {
        var db = CurrentDb(b);
        var tr = NewTranslator(b, db);
        var sql = tr.Range(s, e);
        var items = tr.Items(s, e);
        if (tr.UsesStorage) db.RefreshStorage();
        return new StatementResult(Query(db, sql, b.Params, items, b.State.FmtOnly));
    }

    /// <summary>Runs a translated query and builds the result set with SQL Server column types.</summary>
    private static ResultSet Query(Db db, string sql, Dictionary<string, object> parameters, List<SelectItem> items, bool fmtOnly)
    {
        using var cmd = db.Cmd(sql);
        Bind(cmd, sql, parameters);
        using var r = cmd.ExecuteReader();
        var n = r.FieldCount;
        var decls = Enumerable.Range(0, n).Select(i => TypeInfo.Decode(r.GetDataTypeName(i))).ToArray();
        var raw = new List<object?[]>();
        while (!fmtOnly && r.Read())
        {
            var row = new object?[n];
            for (int i = 0; i < n; i++) row[i] = r.IsDBNull(i) ? null : r.GetValue(i);
            raw.Add(row);
        }
        // map select items onto result columns: those before a * from the start, those after from the end
        var item = new SelectItem?[n];
        var star = items.FindIndex(x => x.Star);
        if (star < 0 && items.Count == n) for (int i = 0; i < n; i++) item[i] = items[i];
        else if (star >= 0)
        {
            for (int i = 0; i < star && i < n; i++) item[i] = items[i];
            var tail = items.Count - items.FindLastIndex(x => x.Star) - 1;
            for (int i = 0; i < tail && n - tail + i >= 0; i++) item[n - tail + i] = items[items.Count - tail + i];
        }
        var set = new ResultSet();
        for (int i = 0; i < n; i++)
        {
            var name = item[i] is { Star: false } it ? (it.Name != "" || it.Hint != null || decls[i] == null ? it.Name : r.GetName(i)) : r.GetName(i);
            // An outer join can bring NULLs into a NOT NULL column; the result column is then nullable.
            if (decls[i] is { } d) { set.Columns.Add(new ResultColumn(name, d.Type, d.Nullable || raw.Any(row => row[i] == null), d.Identity)); continue; }
            var type = item[i]?.Hint ?? Infer(raw, i);
            set.Columns.Add(new ResultColumn(name, type));
        }
        foreach (var row in raw)
        {
            var values = new object?[n];
            for (int i = 0; i < n; i++) values[i] = TypeInfo.FromStorage(row[i], set.Columns[i].Type);
            set.Rows.Add(values);
        }
        return set;
    }

    /// <summary>The type of an expression column from the values it gave.</summary>
    private static ColumnType Infer(List<object?[]> rows, int i)
    {
        ColumnType? type = null;
        int longest = 0;
        foreach (var row in rows)
        {
            switch (row[i])
            {
                case long: type ??= new(SqlType.BigInt, 8); break;
                case double: type = new(SqlType.Float, 8); break;
                case string s: type = new(SqlType.NVarChar, 8000); longest = Math.Max(longest, s.Length); break;
                case byte[] bytes: type = new(SqlType.VarBinary, 8000); longest = Math.Max(longest, bytes.Length); break;
            }
        }
        // An expression column with no values comes out as int here, and otherwise its type
        // follows the values seen. SQL Server types it from the expression itself.
        return type switch
        {
            null => new(SqlType.Int, 4),
            { Type: SqlType.NVarChar } when longest > 4000 => new(SqlType.NVarChar, -1),
            { Type: SqlType.VarBinary } when longest > 8000 => new(SqlType.VarBinary, -1),
            _ => type
        };
    }

    private static void Bind(SqliteCommand cmd, string sql, Dictionary<string, object> parameters)
    {
        foreach (var (name, value) in parameters)
            if (sql.Contains(name, StringComparison.Ordinal)) cmd.Parameters.AddWithValue(name, value);
    }

    /// <summary>Evaluates a scalar expression of the batch.</summary>
    private object? Scalar(Batch b, int s, int e)
    {
        var db = CurrentDb(b);
        var sql = "SELECT " + NewTranslator(b, db).Range(s, e);
        using var cmd = db.Cmd(sql);
        Bind(cmd, sql, b.Params);
        var v = cmd.ExecuteScalar();
        return v is DBNull ? null : v;
    }

    private bool Condition(Batch b, int s, int e)
    {
        var db = CurrentDb(b);
        var tr = NewTranslator(b, db);
        var sql = $"SELECT CASE WHEN {tr.Range(s, e)} THEN 1 ELSE 0 END";
        if (tr.UsesStorage) db.RefreshStorage();
        using var cmd = db.Cmd(sql);
        Bind(cmd, sql, b.Params);
        return cmd.ExecuteScalar() is long l && l == 1;
    }

    // ---- USE, SET, EXEC ----

    private StatementResult? Use(Batch b, int s, int e)
    {
        if (e - s != 2 || !b.T[s + 1].IsName) throw Translator.Syntax(b.T[Math.Min(s + 1, e - 1)]);
        var name = b.T[s + 1].Value;
        if (!dbs.TryGetValue(name, out var db))
            throw new SqlServerError(911, $"Database '{name}' does not exist. Make sure that the name is entered correctly.");
        b.Session.Database = db.Name;
        return null;
    }

    private StatementResult? Set(Batch b, int s, int e)
    {
        var t = b.T;
        if (s + 1 >= e) throw Translator.Syntax(t[s]);
        if (t[s + 1].Kind == Tk.Variable) throw Translator.Unsupported("SET @variable");
        var on = t[e - 1].Is("ON");
        if (!on && !t[e - 1].Is("OFF")) throw Translator.Syntax(t[e - 1]);
        foreach (var (os, _) in Lexer.SplitCommas(t, s + 1, e - 1))
        {
            switch (t[os].Value.ToUpperInvariant())
            {
                case "ANSI_NULLS": b.Session.AnsiNulls = on; break;
                case "QUOTED_IDENTIFIER": b.Session.QuotedIdentifier = on; break;
                case "FMTONLY": b.State.FmtOnly = on; break;
                case "NOCOUNT": b.State.NoCount = on; break;
                // Other SET options fail in this stub, while SQL Server accepts many more, such as
                // XACT_ABORT or ARITHABORT.
                default: throw Translator.Unsupported($"SET {t[os].Value}");
            }
        }
        return null;
    }

    private StatementResult? Exec(Batch b, int s, int e)
    {
        var t = b.T;
        int i = s + 1;
        if (i < e && t[i].Kind == Tk.Variable) throw Translator.Unsupported("EXEC @variable");
        var parts = NewTranslator(b, CurrentDb(b)).Chain(ref i, e);
        var proc = parts[^1];
        if (proc.Equals("sp_tablecollations_100", StringComparison.OrdinalIgnoreCase))
        {
            if (i >= e) throw new SqlServerError(201, "Procedure or function 'sp_tablecollations_100' expects parameter '@object', which was not supplied.");
            return new StatementResult(TableCollations(b, Convert.ToString(Scalar(b, i, e)) ?? ""));
        }
        var db = CurrentDb(b);
        var found = db.FindObject(parts.Count > 1 && parts[^2] != "" ? parts[^2] : "dbo", proc);
        // A stored procedure that exists is never run here, unlike in SQL Server.
        if (found is { Type: "P" }) throw Translator.Unsupported("Running stored procedures");
        throw new SqlServerError(2812, $"Could not find stored procedure '{string.Join(".", parts.Where(p => p != ""))}'.", 16, 62);
    }

    /// <summary>What sp_tablecollations_100 gives: each column with its collation (SqlBulkCopy asks for it).</summary>
    private ResultSet TableCollations(Batch b, string name)
    {
        var db = CurrentDb(b);
        var table = ResolveTable(b, db, Lexer.Tokenize(name, true));
        var set = new ResultSet();
        set.Columns.Add(new ResultColumn("colid", new ColumnType(SqlType.Int, 4), false));
        set.Columns.Add(new ResultColumn("name", new ColumnType(SqlType.NVarChar, 256), false));
        set.Columns.Add(new ResultColumn("tds_collation", new ColumnType(SqlType.Binary, 5)));
        set.Columns.Add(new ResultColumn("collation_name", new ColumnType(SqlType.NVarChar, 256)));
        foreach (var r in db.Rows("SELECT column_id, name, collation_name FROM \"sys.columns\" WHERE object_id = $i ORDER BY column_id", ("$i", table.ObjectId)))
        {
            var collation = r[2] as string;
            // Only the default collation gets TDS collation bytes here and other collations give
            // null, while SQL Server fills this column for every column that has a collation.
            byte[]? tds = collation != null && collation.Equals(Db.DefaultCollation, StringComparison.OrdinalIgnoreCase) ? [0x09, 0x04, 0xD0, 0x00, 0x34] : null;
            set.Rows.Add([(int)(long)r[0]!, r[1], tds, collation]);
        }
        return set;
    }

    /// <summary>A user table named by the tokens of a name (e.g. [dbo].[T]).</summary>
    private TableMeta ResolveTable(Batch b, Db db, List<Token> tokens, int s = 0, int e = -1)
    {
        if (e < 0) e = tokens.Count;
        int i = s;
        var parts = new Translator(tokens, db, new HashSet<string>(), (x, y) => null).Chain(ref i, e);
        if (parts.Count == 3 && parts[0] != "" && !parts[0].Equals(db.Name, StringComparison.OrdinalIgnoreCase))
            throw Translator.Unsupported("Reaching another database");
        var found = db.FindObject(parts.Count > 1 && parts[^2] != "" ? parts[^2] : "dbo", parts[^1]);
        if (found == null) throw new SqlServerError(208, $"Invalid object name '{string.Join(".", parts.Where(p => p != ""))}'.");
        if (found.Value.Type != "U") throw Translator.Unsupported($"Changing rows of '{found.Value.Schema}.{found.Value.Name}' (not a table)");
        return db.Table(found.Value.Id);
    }

    // ---- errors ----

    private static SqlServerError MapError(SqliteException e)
    {
        var m = e.Message;
        var text = m.StartsWith("SQLite Error") && m.IndexOf('\'') is var q and > 0 ? m[(q + 1)..].TrimEnd('.', '\'') : m;
        string After(string prefix) => text[(text.IndexOf(prefix, StringComparison.Ordinal) + prefix.Length)..].Trim();
        if (text.Contains("no such table: ")) return new SqlServerError(208, $"Invalid object name '{After("no such table: ")}'.");
        if (text.Contains("no such column: ")) return new SqlServerError(207, $"Invalid column name '{After("no such column: ").Split('.')[^1]}'.");
        if (text.Contains("ambiguous column name: ")) return new SqlServerError(209, $"Ambiguous column name '{After("ambiguous column name: ").Split('.')[^1]}'.");
        if (text.Contains("no such function: ")) return new SqlServerError(195, $"'{After("no such function: ")}' is not a recognized built-in function name.", 15, 10);
        if (text.Contains("wrong number of arguments to function ")) return new SqlServerError(174, $"The {After("wrong number of arguments to function ").TrimEnd(')', '(')} function requires a different number of arguments.", 15);
        if (text.Contains(": syntax error") && text.Contains("near \"")) return new SqlServerError(102, $"Incorrect syntax near '{text.Split('"')[1]}'.", 15);
        if (text.Contains("incomplete input")) return new SqlServerError(102, "Incorrect syntax near the end of the statement.", 15);
        if (text.Contains("misuse of aggregate")) return new SqlServerError(147, "An aggregate may not appear in the WHERE clause unless it is in a subquery contained in a HAVING clause or a select list.", 15);
        if (text.Contains("UNIQUE constraint failed")) return new SqlServerError(2627, "Violation of a unique key: " + text, 14);
        if (text.Contains("NOT NULL constraint failed")) return new SqlServerError(515, "Cannot insert the value NULL into a column that does not allow nulls: " + text, 16, 2);
        // SQLite errors not matched above come back as number 50000 with the SQLite text, where
        // SQL Server gives its own number and message.
        return new SqlServerError(50000, "The SQL Server stand-in could not run this: " + text);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        lock (gate)
        {
            foreach (var db in dbs.Values) db.Dispose();
            dbs.Clear();
        }
    }
}
