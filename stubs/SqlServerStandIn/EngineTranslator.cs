// Stand-in for SQL Server: rewrites T-SQL queries and expressions into SQLite SQL, token by token.
using System.Text;

namespace SqlServerStandIn;

/// <summary>A top-level item of a select list: its column name and, for expressions, the type it gives.</summary>
internal sealed record SelectItem(bool Star, string Name, ColumnType? Hint);

/// <summary>
/// Turns a range of T-SQL tokens (a query, a condition or an expression) into SQLite SQL: names in
/// brackets, N'' literals, 0x literals, TOP, the T-SQL functions, + between strings, catalog views
/// and two-part table names mapped to the SQLite tables that hold them.
/// </summary>
internal sealed class Translator(List<Token> t, Db db, ISet<string> parameters, Func<string, string, (int Id, string Type)?> findObject)
{
    /// <summary>Set when the query reads sys.partitions or sys.allocation_units, which are computed on demand.</summary>
    public bool UsesStorage { get; private set; }


    /// <summary>Named columns that the expression refers to (for computed column types).</summary>
    public List<string> ColumnRefs { get; } = [];

    /// <summary>The user functions the expression calls: schema, name and object id.</summary>
    public List<(string Schema, string Name, int Id)> Calls { get; } = [];

    private static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "FROM", "WHERE", "GROUP", "BY", "ORDER", "HAVING", "UNION", "ALL", "EXCEPT", "INTERSECT", "DISTINCT", "TOP",
        "AS", "ON", "JOIN", "INNER", "LEFT", "RIGHT", "FULL", "OUTER", "CROSS", "APPLY", "AND", "OR", "NOT", "IN", "IS", "NULL",
        "LIKE", "BETWEEN", "EXISTS", "CASE", "WHEN", "THEN", "ELSE", "END", "ASC", "DESC", "INTO", "VALUES", "SET", "UPDATE",
        "DELETE", "INSERT", "ESCAPE", "COLLATE", "OVER", "WITH", "PERCENT", "CURRENT_TIMESTAMP", "CURRENT_USER", "SESSION_USER",
        "SYSTEM_USER", "USER", "DEFAULT", "FOR", "OPTION", "PIVOT", "UNPIVOT", "TABLESAMPLE", "PARTITION", "SOME", "ANY"
    };

    public static bool IsReserved(Token k) => k.Kind == Tk.Ident && Reserved.Contains(k.Value);

    private enum U { Primary, Arith, Other }

    private readonly record struct Unit(U Kind, string Text);

    /// <summary>Translates tokens [start, end).</summary>
    public string Range(int start, int end)
    {
        var units = new List<Unit>();
        bool expectTable = false, inFrom = false, afterTable = false;
        string? limit = null;
        int i = start;
        while (i < end)
        {
            var k = t[i];
            var wasTable = afterTable;
            afterTable = false;
            if (k.IsOp("("))
            {
                var close = Lexer.Match(t, i, end);
                units.Add(new(U.Primary, "(" + Range(i + 1, close) + ")"));
                i = close + 1;
                if (expectTable)
                {
                    expectTable = false;
                    i = Alias(i, end, units, null);
                    afterTable = true;
                }
                continue;
            }
            if (k.IsOp(","))
            {
                units.Add(new(U.Other, ","));
                if (inFrom) expectTable = true;
                i++;
                continue;
            }
            switch (k.Kind)
            {
                case Tk.String:
                    units.Add(new(U.Primary, Literal(k.Value)));
                    i++;
                    continue;
                case Tk.Number:
                    units.Add(new(U.Primary, k.Text));
                    i++;
                    continue;
                case Tk.Binary:
                    units.Add(new(U.Primary, "X'" + (k.Value.Length % 2 == 1 ? "0" : "") + k.Value + "'"));
                    i++;
                    continue;
                case Tk.Variable:
                    units.Add(new(U.Primary, Variable(k)));
                    i++;
                    continue;
                case Tk.Op when k.Value != ".":
                    units.Add(k.Value switch
                    {
                        "+" or "-" or "*" or "/" or "%" or "&" or "|" or "^" or "~" => new(U.Arith, k.Value),
                        "!<" => new(U.Other, ">="),
                        "!>" => new(U.Other, "<="),
                        "=" or "<" or ">" or "<=" or ">=" or "<>" or "!=" => new(U.Other, k.Value),
                        _ => throw Syntax(k)
                    });
                    i++;
                    continue;
            }
            if (IsReserved(k) && !((k.Is("LEFT") || k.Is("RIGHT")) && i + 1 < end && t[i + 1].IsOp("(")))
            {
                var word = k.Value.ToUpperInvariant();
                i++;
                switch (word)
                {
                    case "SELECT":
                        units.Add(new(U.Other, "SELECT"));
                        inFrom = expectTable = false;
                        if (i < end && (t[i].Is("DISTINCT") || t[i].Is("ALL"))) units.Add(new(U.Other, t[i++].Value.ToUpperInvariant()));
                        if (i < end && t[i].Is("TOP"))
                        {
                            i++;
                            if (t[i].IsOp("("))
                            {
                                var close = Lexer.Match(t, i, end);
                                limit = Range(i + 1, close);
                                i = close + 1;
                            }
                            else limit = Range(i, ++i);
                            if (i < end && (t[i].Is("PERCENT") || t[i].Is("WITH")))
                                throw Unsupported("TOP ... " + t[i].Value.ToUpperInvariant());
                        }
                        continue;
                    case "FROM":
                        inFrom = expectTable = true;
                        break;
                    case "JOIN":
                        expectTable = true;
                        break;
                    case "WHERE" or "GROUP" or "ORDER" or "HAVING":
                        inFrom = false;
                        break;
                    case "UNION" or "EXCEPT" or "INTERSECT":
                        if (limit != null) throw Unsupported("TOP in a UNION");
                        inFrom = false;
                        break;
                    case "CASE":
                        {
                            var close = MatchEnd(i - 1, end);
                            units.Add(new(U.Primary, "CASE " + Range(i, close) + " END"));
                            i = close + 1;
                            continue;
                        }
                    case "NULL":
                        units.Add(new(U.Primary, "NULL"));
                        continue;
                    case "COLLATE":
                        // The collation name is skipped and the comparison keeps SQLite's own
                        // rules, unlike SQL Server, which applies the named collation.
                        i++;
                        continue;
                    case "WITH" when wasTable && i < end && t[i].IsOp("("):
                        // Table hints such as WITH (NOLOCK) are dropped unread here; SQL Server
                        // applies them.
                        i = Lexer.Match(t, i, end) + 1;
                        continue;
                    case "INTO" or "APPLY" or "PIVOT" or "UNPIVOT" or "TABLESAMPLE" or "OPTION" or "FOR" or "WITH" or "DEFAULT"
                        or "CURRENT_TIMESTAMP" or "CURRENT_USER" or "SESSION_USER" or "SYSTEM_USER" or "USER":
                        throw Unsupported(word);
                }
                units.Add(new(U.Other, word));
                continue;
            }
            // a name: a function call, a table or a column
            var parts = Chain(ref i, end);
            if (i < end && t[i].IsOp("(") && parts[^1] != "*")
            {
                var close = Lexer.Match(t, i, end);
                units.Add(new(U.Primary, Call(parts, i, close)));
                i = close + 1;
            }
            else if (expectTable)
            {
                expectTable = false;
                units.Add(new(U.Primary, Table(parts)));
                i = Alias(i, end, units, parts[^1]);
                afterTable = true;
            }
            else
            {
                if (parts[^1] != "*") ColumnRefs.Add(parts[^1]);
                var text = parts[^1] == "*" ? (parts.Count > 1 ? Db.Q(parts[^2]) + ".*" : "*")
                    : parts.Count > 1 ? Db.Q(parts[^2]) + "." + Db.Q(parts[^1]) : Db.Q(parts[0]);
                units.Add(new(U.Primary, text));
            }
        }
        var sql = Fold(units);
        return limit != null ? sql + " LIMIT " + limit : sql;
    }

    /// <summary>Index of the END that closes the CASE at index caseAt.</summary>
    private int MatchEnd(int caseAt, int end)
    {
        int depth = 0, parens = 0;
        for (int i = caseAt; i < end; i++)
        {
            if (t[i].IsOp("(")) parens++;
            else if (t[i].IsOp(")")) parens--;
            else if (parens == 0 && t[i].Is("CASE")) depth++;
            else if (parens == 0 && t[i].Is("END") && --depth == 0) return i;
        }
        throw Syntax(t[caseAt]);
    }

    /// <summary>Reads a dotted name (a, a.b, [a].[b].c, t.*, ..x); empty parts stand for omitted ones.</summary>
    public List<string> Chain(ref int i, int end)
    {
        var parts = new List<string>();
        while (true)
        {
            if (i < end && t[i].IsName) parts.Add(t[i++].Value);
            else if (i < end && t[i].IsOp("*") && parts.Count > 0) { parts.Add("*"); i++; return parts; }
            else if (i < end && t[i].IsOp(".")) parts.Add("");
            else throw Syntax(t[Math.Min(i, t.Count - 1)]);
            if (i < end && t[i].IsOp(".")) { i++; continue; }
            return parts;
        }
    }

    private int Alias(int i, int end, List<Unit> units, string? dflt)
    {
        if (i < end && t[i].Is("AS"))
        {
            units.Add(new(U.Other, "AS " + Db.Q(t[i + 1].Value)));
            return i + 2;
        }
        if (i < end && (t[i].Kind == Tk.Quoted || (t[i].Kind == Tk.Ident && !IsReserved(t[i]))))
        {
            units.Add(new(U.Other, Db.Q(t[i].Value)));
            return i + 1;
        }
        if (dflt != null) units.Add(new(U.Other, "AS " + Db.Q(dflt)));
        return i;
    }

    /// <summary>The SQLite table for a table name in a FROM clause.</summary>
    private string Table(List<string> parts)
    {
        if (parts.Count > 3 || parts.Contains("*")) throw Unsupported("a four-part name");
        if (parts.Count == 3 && parts[0] != "" && !parts[0].Equals(db.Name, StringComparison.OrdinalIgnoreCase))
            throw Unsupported($"a query that reaches another database ('{string.Join(".", parts)}')");
        var schema = parts.Count >= 2 && parts[^2] != "" ? parts[^2] : "dbo";
        var name = parts[^1];
        if (schema.Equals("sys", StringComparison.OrdinalIgnoreCase))
        {
            if (!Db.CatalogViews.ContainsKey(name)) throw new SqlServerError(208, $"Invalid object name 'sys.{name}'.");
            if (name.Equals("partitions", StringComparison.OrdinalIgnoreCase) || name.Equals("allocation_units", StringComparison.OrdinalIgnoreCase))
                UsesStorage = true;
            return Db.Q("sys." + name.ToLowerInvariant());
        }
        if (name.StartsWith('#')) throw Unsupported("temporary tables");
        if (parts.Count == 1 && db.TriggerDepth > 0 && (name.Equals("inserted", StringComparison.OrdinalIgnoreCase) || name.Equals("deleted", StringComparison.OrdinalIgnoreCase)))
            return "temp." + Db.Q(name.ToLowerInvariant() + "_" + db.TriggerDepth);
        var found = db.FindObject(schema, name);
        if (found == null) throw new SqlServerError(208, $"Invalid object name '{string.Join(".", parts.Where(p => p != ""))}'.");
        // Views, functions and other non-table objects are refused in a FROM clause here, though
        // SQL Server reads from views and table-valued functions.
        if (found.Value.Type != "U") throw Unsupported($"reading from '{found.Value.Schema}.{found.Value.Name}' (only tables hold rows here)");
        return Db.Q(found.Value.Schema + "." + found.Value.Name);
    }

    private string Variable(Token k)
    {
        var name = k.Value.ToUpperInvariant();
        // @@TRANCOUNT is always 0 and every other @@ function is refused in this stub; SQL Server
        // returns the current transaction nesting count and supports the others.
        if (name.StartsWith("@@")) return name == "@@TRANCOUNT" ? "0" : throw Unsupported(k.Value);
        if (!parameters.Contains(k.Value.ToLowerInvariant()))
            throw new SqlServerError(137, $"Must declare the scalar variable \"{k.Value}\".", 15, 2);
        return k.Value.ToLowerInvariant();
    }

    public static string Literal(string s) => "'" + s.Replace("'", "''") + "'";

    /// <summary>The source text of tokens [start, end) as written.</summary>
    public string Text(string source, int start, int end) => start >= end ? "" : source[t[start].Start..t[end - 1].End];

    private string TypeText(int start, int end) => string.Join("", Enumerable.Range(start, end - start).Select(x => t[x].Kind == Tk.Quoted ? t[x].Value : t[x].Text));

    private string Call(List<string> parts, int open, int close)
    {
        var args = open + 1 == close ? [] : Lexer.SplitCommas(t, open + 1, close);
        string A(int n) => n < args.Count ? Range(args[n].Start, args[n].End) : throw new SqlServerError(174, $"The {parts[^1]} function requires {n + 1} argument(s).");
        string All() => string.Join(", ", args.Select(a => Range(a.Start, a.End)));
        if (parts.Count >= 2 && parts[^2] != "")
        {
            var found = findObject(parts[^2], parts[^1]);
            if (found is not { Type: "FN" })
                throw new SqlServerError(4121, $"Cannot find either column \"{parts[^2]}\" or the user-defined function or aggregate \"{parts[^2]}.{parts[^1]}\", or the name is ambiguous.");
            Calls.Add((parts[^2], parts[^1], found.Value.Id));
            return $"STANDIN_CALL({found.Value.Id}{(args.Count > 0 ? ", " + All() : "")})";
        }
        var name = parts[^1].ToUpperInvariant();
        switch (name)
        {
            // IFNULL keeps the type of whichever argument it returns, unlike SQL Server's ISNULL,
            // which converts the result to the type of the first argument.
            case "ISNULL": return $"IFNULL({A(0)}, {A(1)})";
            case "COUNT_BIG": return $"COUNT({All()})";
            case "REPLICATE": return $"STANDIN_REPLICATE({A(0)}, {A(1)})";
            case "CAST":
                {
                    int asAt = -1, depth = 0;
                    for (int x = open + 1; x < close && asAt < 0; x++)
                    {
                        if (t[x].IsOp("(")) depth++;
                        else if (t[x].IsOp(")")) depth--;
                        else if (depth == 0 && t[x].Is("AS")) asAt = x;
                    }
                    if (asAt < 0) throw Syntax(t[close]);
                    return $"STANDIN_CAST({Range(open + 1, asAt)}, {Literal(TypeText(asAt + 1, close))})";
                }
            case "GETDATE" or "SYSDATETIME": return "STANDIN_NOW()";
            case "OBJECT_ID": return $"STANDIN_OBJECT_ID({All()})";
            // With no argument this gives the fixed 'dbo'; SQL Server returns the caller's default
            // schema.
            case "SCHEMA_NAME": return args.Count == 0 ? "'dbo'" : $"(SELECT name FROM \"sys.schemas\" WHERE schema_id = ({A(0)}))";
            case "DB_NAME": return args.Count == 0 ? Literal(db.Name) : $"STANDIN_DB_NAME({A(0)})";
            case "DATABASEPROPERTYEX": return $"STANDIN_DBPROP({A(0)}, {A(1)})";
            case "COUNT" or "SUM" or "MIN" or "MAX" or "AVG" or "ABS" or "UPPER" or "LOWER" or "LTRIM" or "RTRIM" or "COALESCE" or "NULLIF":
                return $"{name}({All()})";
            default: throw new SqlServerError(195, $"'{parts[^1]}' is not a recognized built-in function name.", 15, 10);
        }
    }

    /// <summary>
    /// Rewrites additive chains that hold a + into STANDIN_ADD calls, which concatenate strings and add
    /// numbers as SQL Server does; the rest of the units are joined as they are.
    /// </summary>
    private static string Fold(List<Unit> units)
    {
        var sb = new StringBuilder();
        int i = 0;
        while (i < units.Count)
        {
            var startsOperand = units[i].Kind == U.Primary
                || (units[i].Kind == U.Arith && units[i].Text is "-" or "+" or "~" && (i == 0 || units[i - 1].Kind != U.Primary));
            if (!startsOperand)
            {
                sb.Append(units[i].Text).Append(' ');
                i++;
                continue;
            }
            var acc = Term(units, ref i);
            var plain = acc;
            bool anyPlus = false;
            while (i + 1 < units.Count && units[i].Kind == U.Arith && units[i].Text is "+" or "-")
            {
                var op = units[i].Text;
                i++;
                var term = Term(units, ref i);
                if (term == null) { i--; break; }
                anyPlus |= op == "+";
                acc = op == "+" ? $"STANDIN_ADD({acc}, {term})" : $"({acc} - {term})";
                plain += " " + op + " " + term;
            }
            sb.Append(anyPlus ? acc : plain).Append(' ');
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>A multiplicative term: [unary] primary {(* / % &amp; | ^) [unary] primary}.</summary>
    private static string? Term(List<Unit> units, ref int i)
    {
        string? Unary(ref int j)
        {
            if (j < units.Count && units[j].Kind == U.Arith && units[j].Text is "-" or "+" or "~")
            {
                var op = units[j].Text;
                j++;
                var inner = Unary(ref j);
                return inner == null ? null : op + inner;
            }
            return j < units.Count && units[j].Kind == U.Primary ? units[j++].Text : null;
        }
        var start = i;
        var term = Unary(ref i);
        if (term == null) { i = start; return null; }
        while (i + 1 < units.Count && units[i].Kind == U.Arith && units[i].Text is "*" or "/" or "%" or "&" or "|" or "^")
        {
            var op = units[i].Text;
            var j = i + 1;
            var next = Unary(ref j);
            if (next == null) break;
            term += " " + op + " " + next;
            i = j;
        }
        return term;
    }

    // ---- select lists ----

    /// <summary>The top-level select items of the first SELECT in [start, end).</summary>
    public List<SelectItem> Items(int start, int end)
    {
        int i = start, depth = 0;
        while (i < end && !(depth == 0 && t[i].Is("SELECT")))
        {
            if (t[i].IsOp("(")) depth++;
            else if (t[i].IsOp(")")) depth--;
            i++;
        }
        if (i >= end) return [];
        i++;
        if (i < end && (t[i].Is("DISTINCT") || t[i].Is("ALL"))) i++;
        if (i < end && t[i].Is("TOP")) i = t[i + 1].IsOp("(") ? Lexer.Match(t, i + 1, end) + 1 : i + 2;
        int listEnd = i;
        depth = 0;
        for (; listEnd < end; listEnd++)
        {
            if (t[listEnd].IsOp("(")) depth++;
            else if (t[listEnd].IsOp(")")) depth--;
            else if (depth == 0 && t[listEnd].Kind == Tk.Ident && t[listEnd].Value.ToUpperInvariant() is "FROM" or "INTO" or "WHERE" or "GROUP" or "ORDER" or "HAVING" or "UNION" or "EXCEPT" or "INTERSECT" or "OPTION" or "FOR")
                break;
        }
        var items = new List<SelectItem>();
        foreach (var (s, e) in Lexer.SplitCommas(t, i, listEnd))
        {
            var last = t[e - 1];
            if (last.IsOp("*")) { items.Add(new SelectItem(true, "", null)); continue; }
            string? alias = null;
            int exprEnd = e;
            if (e - s >= 2 && (last.Kind is Tk.Quoted or Tk.String || (last.Kind == Tk.Ident && !IsReserved(last))))
            {
                var before = t[e - 2];
                if (before.Is("AS")) { alias = last.Value; exprEnd = e - 2; }
                else if (!before.IsOp(".") && (before.Kind is Tk.Ident or Tk.Quoted or Tk.Number or Tk.String || before.IsOp(")")) && !(before.Kind == Tk.Ident && IsReserved(before) && !before.Is("END")))
                { alias = last.Value; exprEnd = e - 1; }
            }
            bool isColumn = Enumerable.Range(s, exprEnd - s).All(x => (x - s) % 2 == 0 ? t[x].IsName : t[x].IsOp("."));
            if (isColumn) { items.Add(new SelectItem(false, alias ?? t[exprEnd - 1].Value, null)); continue; }
            items.Add(new SelectItem(false, alias ?? "", Hint(s, exprEnd)));
        }
        return items;
    }

    /// <summary>The type an expression gives where the value alone does not tell it.</summary>
    private ColumnType? Hint(int s, int e)
    {
        var first = t[s];
        if (e - s == 1)
        {
            if (first.Kind == Tk.Number && !first.Text.Contains('.') && long.TryParse(first.Text, out var n) && n <= int.MaxValue) return new(SqlType.Int, 4);
            if (first.Kind == Tk.Variable && first.Value.StartsWith("@@")) return new(SqlType.Int, 4);
            if (first.Kind == Tk.Binary) return new(SqlType.VarBinary, Math.Max(1, first.Value.Length / 2));
            return null;
        }
        if (first.Kind != Tk.Ident || e - s < 3 || !t[s + 1].IsOp("(") || Lexer.Match(t, s + 1, e) != e - 1) return null;
        switch (first.Value.ToUpperInvariant())
        {
            case "CAST":
                for (int x = e - 2; x > s + 1; x--)
                    if (t[x].Is("AS")) return ParseType(x + 1, e - 1);
                return null;
            case "COUNT" or "OBJECT_ID":
                return new(SqlType.Int, 4);
            case "COUNT_BIG": return new(SqlType.BigInt, 8);
            case "SCHEMA_NAME" or "DB_NAME": return new(SqlType.NVarChar, 256);
            case "GETDATE": return new(SqlType.DateTime, 8);
            case "SYSDATETIME": return new(SqlType.DateTime2, 8, 0, 7);
            default: return null;
        }
    }

    /// <summary>Reads a type written in tokens [s, e): name, optional schema and arguments.</summary>
    public TypeInfo ParseTypeInfo(int s, int e, Func<string, string, TypeInfo?>? alias = null)
    {
        int i = s;
        var parts = Chain(ref i, e);
        var args = new List<string>();
        if (i < e && t[i].IsOp("("))
        {
            var close = Lexer.Match(t, i, e);
            args.AddRange(Lexer.SplitCommas(t, i + 1, close).Select(a => TypeText(a.Start, a.End)));
            i = close + 1;
        }
        var type = parts.Count == 1 ? TypeInfo.FromName(parts[0], args) : null;
        type ??= alias?.Invoke(parts.Count > 1 ? parts[^2] : "dbo", parts[^1]);
        if (type == null) throw new SqlServerError(2715, $"Column, parameter, or variable #1: Cannot find data type {parts[^1]}.");
        return type;
    }

    private ColumnType ParseType(int s, int e) => ParseTypeInfo(s, e).ToColumnType();

    public static SqlServerError Syntax(Token k) => new(102, $"Incorrect syntax near '{k.Value}'.", 15, 1);

    public static SqlServerError Unsupported(string what) => new(50000, $"{what} is not supported by the SQL Server stand-in.", 16, 1);
}
