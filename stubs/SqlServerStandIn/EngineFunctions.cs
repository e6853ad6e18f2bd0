// Stand-in for SQL Server: the T-SQL functions that SQLite lacks, registered on each database's
// SQLite connection (the translator calls them as STANDIN_*), and T-SQL's LIKE.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

public sealed partial class SqliteEngine
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>The error a function raised inside SQLite, reported instead of SQLite's wrapper.</summary>
    private SqlServerError? functionError;
    private int callDepth;
    private readonly Dictionary<string, TypeInfo> castTypes = [];
    private readonly Dictionary<string, Regex> likePatterns = [];

    private void RegisterFunctions(Db db)
    {
        void Fn(string name, Func<object?[], object?> f, bool deterministic = true) =>
            db.Conn.CreateFunction(name, (object?[] args) => Guard(() => f(args.Select(a => a is DBNull ? null : a).ToArray())), deterministic);

        Fn("STANDIN_ADD", a => Add(a[0], a[1]));
        Fn("STANDIN_CAST", a => Cast(db, a[0], (string)a[1]!));
        Fn("STANDIN_NOW", _ => TypeInfo.FormatDate("datetime2", DateTime.Now), false);
        Fn("STANDIN_OBJECT_ID", a => ObjectId(db, a[0] as string, a.Length > 1 ? a[1] as string : null));
        Fn("STANDIN_DB_NAME", a => dbIds.FirstOrDefault(p => p.Value == Convert.ToInt64(a[0], Inv) && dbs.ContainsKey(p.Key)).Key);
        Fn("STANDIN_DBPROP", a => a[0] is string n && dbs.ContainsKey(n) ? DatabaseProperty(a[1] as string) : null);
        Fn("STANDIN_REPLICATE", a => a[0] == null || a[1] == null ? null : string.Concat(Enumerable.Repeat(Convert.ToString(a[0], Inv), Math.Max(0, Convert.ToInt32(a[1], Inv)))));
        Fn("STANDIN_FAIL", a => throw new SqlServerError(50000, (string)a[0]!));
        Fn("STANDIN_CALL", a => CallFunction(db, Convert.ToInt32(a[0], Inv), a[1..]));
        db.Conn.CreateFunction("like", (object? pattern, object? value) => Guard(() => Like(pattern, value, null)), true);
        db.Conn.CreateFunction("like", (object? pattern, object? value, object? escape) => Guard(() => Like(pattern, value, escape as string)), true);
    }

    private object? Guard(Func<object?> f)
    {
        try
        {
            var v = f();
            return v switch { int i => (long)i, bool b => b ? 1L : 0L, _ => v };
        }
        catch (SqlServerError e)
        {
            functionError ??= e;
            throw;
        }
        catch (Microsoft.Data.Sqlite.SqliteException e)
        {
            functionError ??= MapError(e);
            throw;
        }
        catch (Exception e)
        {
            functionError ??= new SqlServerError(50000, e.Message);
            throw;
        }
    }

    /// <summary>+ as SQL Server does it: strings concatenate, numbers add, a string meeting a number becomes a number.</summary>
    private static object? Add(object? a, object? b)
    {
        if (a == null || b == null) return null;
        if (a is string sa && b is string sb) return sa + sb;
        // A string meeting a number may become a double here. SQL Server converts the string to
        // int instead, so '1.5' + 1 fails there. Two int values also overflow here only past the
        // bigint range, where SQL Server stops at the int range.
        var x = Number(a);
        var y = Number(b);
        if (x is long lx && y is long ly)
        {
            try { return checked(lx + ly); }
            catch (OverflowException) { throw new SqlServerError(8115, "Arithmetic overflow error converting expression to data type bigint."); }
        }
        return Convert.ToDouble(x, Inv) + Convert.ToDouble(y, Inv);
    }

    private static object Number(object v) => v switch
    {
        long or double => v,
        string s when long.TryParse(s.Trim(), NumberStyles.Integer, Inv, out var l) => l,
        string s when double.TryParse(s.Trim(), NumberStyles.Float, Inv, out var d) => d,
        string s => throw new SqlServerError(245, $"Conversion failed when converting the varchar value '{s}' to data type int."),
        _ => throw new SqlServerError(402, "The data types varbinary and int are incompatible in the add operator.")
    };

    private object? Cast(Db db, object? value, string typeText)
    {
        if (!castTypes.TryGetValue(typeText, out var type))
        {
            var tokens = Lexer.Tokenize(typeText, true);
            type = new Translator(tokens, db, new HashSet<string>(), (x, y) => null).ParseTypeInfo(0, tokens.Count, (s, n) => AliasType(db, s, n)?.Type);
            castTypes[typeText] = type;
        }
        if (value == null) return null;
        var v = type.ToStorage(value is string s && !type.IsText ? s.Trim() : value, "");
        if (v is string text && type.MaxLength > 0 && type.IsText)
        {
            var chars = type.IsUnicode ? type.MaxLength / 2 : type.MaxLength;
            if (text.Length > chars) v = text[..chars];
        }
        if (v is byte[] bytes && type.MaxLength > 0 && type.IsBinary && (bytes.Length > type.MaxLength || type.Name == "binary"))
        {
            Array.Resize(ref bytes, type.MaxLength);
            v = bytes;
        }
        return v is DBNull ? null : v;
    }

    /// <summary>OBJECT_ID: the id of a schema-scoped object named by one, two or three parts, or NULL.</summary>
    private object? ObjectId(Db db, string? name, string? type)
    {
        if (string.IsNullOrWhiteSpace(name) || name.TrimStart().StartsWith('#')) return null;
        List<string> parts;
        try
        {
            var tokens = Lexer.Tokenize(name, true);
            int i = 0;
            parts = new Translator(tokens, db, new HashSet<string>(), (x, y) => null).Chain(ref i, tokens.Count);
            if (i != tokens.Count) return null;
        }
        catch (SqlServerError) { return null; }
        if (parts.Count > 3) return null;
        var target = db;
        if (parts.Count == 3 && parts[0] != "" && !dbs.TryGetValue(parts[0], out target)) return null;
        var found = target!.FindObject(parts.Count > 1 && parts[^2] != "" ? parts[^2] : "dbo", parts[^1]);
        if (found == null || (type != null && !found.Value.Type.Equals(type.Trim(), StringComparison.OrdinalIgnoreCase))) return null;
        return (long)found.Value.Id;
    }

    private static object? DatabaseProperty(string? prop) =>
        "Collation".Equals(prop, StringComparison.OrdinalIgnoreCase) ? Db.DefaultCollation : throw Translator.Unsupported($"DATABASEPROPERTYEX(..., '{prop}')");

    /// <summary>Runs a scalar user function (BEGIN RETURN expression END).</summary>
    private object? CallFunction(Db db, int id, object?[] args)
    {
        var f = FunctionOf(db, id);
        if (f.Sql == null) throw new SqlServerError(50000, f.Problem!);
        // Too many arguments also gives error 313 here. SQL Server reports error 8144 for that
        // case.
        if (args.Length != f.Parameters.Count)
            throw new SqlServerError(313, $"An insufficient number of arguments were supplied for the procedure or function {f.Name}.");
        if (++callDepth > 32) throw new SqlServerError(217, "Maximum stored procedure, function, trigger, or view nesting level exceeded (limit 32).");
        try
        {
            using var cmd = db.Cmd(f.Sql);
            for (int i = 0; i < args.Length; i++)
                if (f.Sql.Contains(f.Parameters[i].Name, StringComparison.Ordinal))
                    cmd.Parameters.AddWithValue(f.Parameters[i].Name, f.Parameters[i].Type.ToStorage(args[i], f.Parameters[i].Name));
            var v = cmd.ExecuteScalar();
            return v is DBNull ? null : v;
        }
        finally
        {
            callDepth--;
        }
    }

    /// <summary>T-SQL LIKE: % and _ wildcards, [set], [^set] and ESCAPE; case-insensitive.</summary>
    private object? Like(object? pattern, object? value, string? escape)
    {
        if (pattern == null || value == null) return null;
        var p = Convert.ToString(pattern, Inv)!;
        var key = p + "\0" + escape;
        if (!likePatterns.TryGetValue(key, out var regex))
        {
            var sb = new StringBuilder("^");
            for (int i = 0; i < p.Length; i++)
            {
                var c = p[i];
                if (escape is { Length: 1 } && c == escape[0] && i + 1 < p.Length) { sb.Append(Regex.Escape(p[++i].ToString())); continue; }
                switch (c)
                {
                    case '%': sb.Append(".*"); break;
                    case '_': sb.Append('.'); break;
                    case '[':
                        var close = p.IndexOf(']', i + 1);
                        if (close < 0) { sb.Append(@"\["); break; }
                        var set = p[(i + 1)..close];
                        var neg = set.StartsWith('^');
                        if (neg) set = set[1..];
                        sb.Append('[').Append(neg ? "^" : "").Append(set.Replace("\\", "\\\\").Replace("[", "\\[")).Append(']');
                        i = close;
                        break;
                    default: sb.Append(Regex.Escape(c.ToString())); break;
                }
            }
            // Matching is always case-insensitive here. In SQL Server it follows the collation.
            regex = new Regex(sb.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
            if (likePatterns.Count > 1000) likePatterns.Clear();
            likePatterns[key] = regex;
        }
        return regex.IsMatch(Convert.ToString(value, Inv)!) ? 1L : 0L;
    }
}
