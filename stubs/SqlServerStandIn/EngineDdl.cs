// Stand-in for SQL Server: CREATE / ALTER / DROP of databases, schemas, alias types, tables, indexes
// and constraints, kept in the catalog and mirrored in SQLite tables and unique indexes.
using System.Globalization;

namespace SqlServerStandIn;

public sealed partial class SqliteEngine
{
    private sealed class ColDef
    {
        public string Name = "";
        public TypeInfo Type = null!;
        public bool? Nullable;
        public (long Seed, long Increment)? Identity;
        public string? Collation, Default, DefaultName, Computed;
        public bool Persisted;
        public int Id;
        public (int Start, int End) ComputedRange;
    }

    private sealed record KeyDef(string? Name, bool Primary, bool? Clustered, List<(string Col, bool Desc)> Cols);
    private sealed record CheckDef(string? Name, string Definition, string? Column = null);
    private sealed record FkDef(string? Name, List<string> Cols, List<string> RefName, List<string>? RefCols, string OnDelete, string OnUpdate, bool NotForReplication);
    private sealed record DefaultDef(string? Name, string Definition, string Column);

    private sealed class Constraints
    {
        public List<KeyDef> Keys = [];
        public List<CheckDef> Checks = [];
        public List<FkDef> ForeignKeys = [];
    }

    private StatementResult? Ddl(Batch b, int s, int e)
    {
        var t = b.T;
        var verb = t[s].Value.ToUpperInvariant();
        if (s + 1 >= e) throw Translator.Syntax(t[s]);
        var what = t[s + 1].Value.ToUpperInvariant();
        if (verb == "CREATE")
        {
            switch (what)
            {
                case "DATABASE": return CreateDatabase(b, s + 2, e);
                case "SCHEMA": return CreateSchema(b, s + 2, e);
                case "TYPE": return CreateType(b, s + 2, e);
                case "TABLE": return CreateTable(b, s + 2, e);
                case "UNIQUE" or "CLUSTERED" or "NONCLUSTERED" or "INDEX": return CreateIndex(b, s + 1, e);
            }
        }
        else if (verb == "ALTER" && what == "TABLE") return AlterTable(b, s + 2, e);
        else if (verb == "DROP") return Drop(b, s + 1, e);
        throw Translator.Unsupported($"{verb} {what}");
    }

    // ---- databases, schemas, types ----

    private StatementResult? CreateDatabase(Batch b, int i, int e)
    {
        var t = b.T;
        if (i >= e || !t[i].IsName) throw Translator.Syntax(t[Math.Min(i, e - 1)]);
        var name = t[i].Value;
        // Any clause after the name is refused in this stub, while SQL Server accepts file,
        // collation and WITH options here.
        if (i + 1 < e) throw Translator.Unsupported("CREATE DATABASE options");
        if (name.Length == 0 || name.Length > 128 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.StartsWith('.'))
            throw new SqlServerError(102, $"Incorrect syntax near '{name}'.", 15);
        if (dbs.ContainsKey(name)) throw new SqlServerError(1801, $"Database '{name}' already exists. Choose a different database name.");
        Open(name);
        return null;
    }

    private StatementResult? CreateSchema(Batch b, int i, int e)
    {
        var t = b.T;
        var db = CurrentDb(b);
        if (i >= e || !t[i].IsName) throw Translator.Syntax(t[Math.Min(i, e - 1)]);
        var name = t[i].Value;
        // Only a bare schema name is taken here; SQL Server also accepts AUTHORIZATION and schema
        // elements that create objects in the new schema.
        if (i + 1 < e) throw Translator.Unsupported("CREATE SCHEMA options");
        if (db.SchemaId(name) != null) throw new SqlServerError(2714, $"There is already an object named '{name}' in the database.");
        var id = Math.Max(5, (int)((db.Scalar("SELECT MAX(schema_id) FROM \"sys.schemas\"") as long? ?? 0) + 1));
        db.Insert("schemas", ("name", name), ("schema_id", id), ("principal_id", 1));
        return null;
    }

    private StatementResult? CreateType(Batch b, int i, int e)
    {
        var t = b.T;
        var db = CurrentDb(b);
        var tr = NewTranslator(b, db);
        var parts = tr.Chain(ref i, e);
        var schema = parts.Count > 1 ? parts[^2] : "dbo";
        var schemaId = db.SchemaId(schema) ?? throw new SqlServerError(2760, $"The specified schema name \"{schema}\" either does not exist or you do not have permission to use it.");
        // Only alias types are made here; SQL Server's CREATE TYPE also makes table types with AS
        // TABLE and CLR types with EXTERNAL NAME.
        if (i >= e || !t[i].Is("FROM")) throw Translator.Unsupported("CREATE TYPE other than an alias type (CREATE TYPE ... FROM)");
        int typeEnd = e;
        bool nullable = true;
        if (t[e - 1].Is("NULL"))
        {
            nullable = !t[e - 2].Is("NOT");
            typeEnd = nullable ? e - 1 : e - 2;
        }
        var type = tr.ParseTypeInfo(i + 1, typeEnd);
        if (db.Scalar("SELECT COUNT(*) FROM \"sys.types\" WHERE schema_id = $s AND name = $n", ("$s", schemaId), ("$n", parts[^1])) is long n && n > 0)
            throw new SqlServerError(219, $"The type '{schema}.{parts[^1]}' already exists, or you do not have permission to create it.");
        var id = Math.Max(257, (int)((db.Scalar("SELECT MAX(user_type_id) FROM \"sys.types\"") as long? ?? 0) + 1));
        db.Insert("types", ("name", parts[^1]), ("system_type_id", type.SystemTypeId), ("user_type_id", id), ("schema_id", schemaId),
            ("max_length", type.MaxLength), ("precision", type.Precision), ("scale", type.Scale),
            ("collation_name", type.IsText ? Db.DefaultCollation : null), ("is_nullable", nullable ? 1 : 0), ("is_user_defined", 1));
        return null;
    }

    /// <summary>An alias type by schema and name, with its nullability.</summary>
    private static (TypeInfo Type, bool Nullable)? AliasType(Db db, string schema, string name)
    {
        var rows = db.Rows("SELECT t.system_type_id, t.user_type_id, t.max_length, t.precision, t.scale, t.is_nullable FROM \"sys.types\" t JOIN \"sys.schemas\" s ON s.schema_id = t.schema_id WHERE t.is_user_defined = 1 AND s.name = $s AND t.name = $n",
            ("$s", schema), ("$n", name));
        if (rows.Count == 0) return null;
        var r = rows[0];
        return (TypeInfo.FromCatalog((byte)(long)r[0]!, (int)(long)r[1]!, (short)(long)r[2]!, (byte)(long)r[3]!, (byte)(long)r[4]!), (long)r[5]! != 0);
    }

    // ---- tables ----

    /// <summary>Reads the name of an object to create: the schema must exist and the name be free.</summary>
    private (string Schema, int SchemaId, string Name) NewObjectName(Batch b, Db db, ref int i, int e, string? defaultSchema = null)
    {
        var parts = NewTranslator(b, db).Chain(ref i, e);
        // A name in another database is refused here, while SQL Server creates the object in the
        // named database.
        if (parts.Count == 3 && parts[0] != "" && !parts[0].Equals(db.Name, StringComparison.OrdinalIgnoreCase))
            throw Translator.Unsupported("Creating objects in another database");
        var schema = parts.Count > 1 && parts[^2] != "" ? parts[^2] : defaultSchema ?? "dbo";
        var schemaId = db.SchemaId(schema) ?? throw new SqlServerError(2760, $"The specified schema name \"{schema}\" either does not exist or you do not have permission to use it.");
        var name = parts[^1];
        // Names starting with # are refused in this stub; SQL Server creates such tables in
        // tempdb.
        if (name.StartsWith('#')) throw Translator.Unsupported("Temporary tables");
        if (db.FindObject(schema, name) != null) throw new SqlServerError(2714, $"There is already an object named '{name}' in the database.");
        return (db.SchemaName(schemaId)!, schemaId, name);
    }

    private StatementResult? CreateTable(Batch b, int i, int e)
    {
        var t = b.T;
        var db = CurrentDb(b);
        var (schema, schemaId, name) = NewObjectName(b, db, ref i, e);
        if (i >= e || !t[i].IsOp("(")) throw Translator.Syntax(t[Math.Min(i, e - 1)]);
        var close = Lexer.Match(t, i, e);
        var cols = new List<ColDef>();
        var cons = new Constraints();
        foreach (var (es, ee) in Lexer.SplitCommas(t, i + 1, close))
        {
            if (IsConstraintStart(t[es])) ParseTableConstraint(b, db, es, ee, cons);
            else cols.Add(ParseColumn(b, db, es, ee, cons));
        }
        Trailer(t, close + 1, e);
        if (cols.Count == 0) throw new SqlServerError(102, "Incorrect syntax near ')'.", 15);
        foreach (var dup in cols.GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
            throw new SqlServerError(2705, $"Column names in each table must be unique. Column name '{dup.Key}' in table '{schema}.{name}' is specified more than once.");
        foreach (var key in cons.Keys.Where(k => k.Primary))
            foreach (var (colName, _) in key.Cols)
                if (cols.FirstOrDefault(c => c.Name.Equals(colName, StringComparison.OrdinalIgnoreCase)) is { } pkCol)
                {
                    if (pkCol.Nullable == true) throw new SqlServerError(8111, $"Cannot define PRIMARY KEY constraint on nullable column in table '{name}'.");
                    pkCol.Nullable = false;
                }
        if (cons.Keys.Count(k => k.Primary) > 1) throw new SqlServerError(8110, $"Cannot add multiple PRIMARY KEY constraints to table '{name}'.");
        db.InTransaction(() =>
        {
            var id = db.NextObjectId();
            db.AddObject(id, name, schemaId, 0, "U", ("max_column_id_used", cols.Count));
            var defs = new List<string>();
            for (int k = 0; k < cols.Count; k++)
            {
                cols[k].Id = k + 1;
                defs.Add(AddColumnRows(b, db, id, cols[k], cols));
            }
            db.Exec($"CREATE TABLE {Db.Q(schema + "." + name)} ({string.Join(", ", defs)})");
            foreach (var key in cons.Keys) AddKey(db, id, key);
            if (db.Scalar("SELECT COUNT(*) FROM \"sys.indexes\" WHERE object_id = $i AND index_id = 1", ("$i", id)) is 0L)
                db.Insert("indexes", ("object_id", id), ("name", null), ("index_id", 0), ("type", 0), ("type_desc", "HEAP"));
            foreach (var c in cols.Where(c => c.Default != null))
                AddDefault(db, id, new DefaultDef(c.DefaultName, c.Default!, c.Name));
            foreach (var c in cons.Checks) AddCheck(db, id, c);
            foreach (var f in cons.ForeignKeys) AddForeignKey(b, db, id, f);
        });
        return null;
    }

    private static void Trailer(List<Token> t, int i, int e)
    {
        if (i == e) return;
        // Only ON PRIMARY or ON default may follow the column list here; SQL Server also accepts
        // partition schemes, TEXTIMAGE_ON and WITH options.
        if (!t[i].Is("ON") || i + 2 != e) throw Translator.Syntax(t[i]);
        if (!t[i + 1].Value.Equals("PRIMARY", StringComparison.OrdinalIgnoreCase) && !t[i + 1].Value.Equals("default", StringComparison.OrdinalIgnoreCase))
            throw new SqlServerError(1921, $"Invalid filegroup '{t[i + 1].Value}' specified.");
    }

    private static bool IsConstraintStart(Token k) =>
        k.Is("CONSTRAINT") || k.Is("PRIMARY") || k.Is("UNIQUE") || k.Is("CHECK") || k.Is("FOREIGN");

    /// <summary>Reads a column definition; a CHECK in it goes to the constraints as the column's own.</summary>
    private ColDef ParseColumn(Batch b, Db db, int s, int e, Constraints cons)
    {
        var t = b.T;
        var tr = NewTranslator(b, db);
        if (!t[s].IsName) throw Translator.Syntax(t[s]);
        var col = new ColDef { Name = t[s].Value };
        int k = s + 1;
        if (k < e && t[k].Is("AS"))
        {
            int x = k + 1, depth = 0;
            for (; x < e; x++)
            {
                if (t[x].IsOp("(")) depth++;
                else if (t[x].IsOp(")")) depth--;
                else if (depth == 0 && (t[x].Is("PERSISTED") || t[x].Is("CONSTRAINT") || t[x].Is("NOT") || t[x].Is("NULL") || t[x].Is("PRIMARY") || t[x].Is("UNIQUE"))) break;
            }
            if (x == k + 1) throw Translator.Syntax(t[k]);
            col.Computed = Wrap(t, b.Text, k + 1, x);
            col.ComputedRange = (k + 1, x);
            k = x;
        }
        else
        {
            int typeEnd = k;
            tr.Chain(ref typeEnd, e);
            if (typeEnd < e && t[typeEnd].IsOp("(")) typeEnd = Lexer.Match(t, typeEnd, e) + 1;
            bool? aliasNullable = null;
            col.Type = tr.ParseTypeInfo(k, typeEnd, (sc, n) =>
            {
                var a = AliasType(db, sc, n);
                aliasNullable = a?.Nullable;
                return a?.Type;
            });
            if (aliasNullable == false) col.Nullable = false;
            k = typeEnd;
        }
        string? pending = null;
        while (k < e)
        {
            var w = t[k].Kind == Tk.Ident ? t[k].Value.ToUpperInvariant() : "";
            switch (w)
            {
                case "COLLATE":
                    col.Collation = t[k + 1].Value;
                    k += 2;
                    continue;
                case "IDENTITY":
                    k++;
                    col.Identity = (1, 1);
                    if (k < e && t[k].IsOp("("))
                    {
                        var close = Lexer.Match(t, k, e);
                        var args = Lexer.SplitCommas(t, k + 1, close);
                        long Num(int a) => long.Parse(string.Concat(Enumerable.Range(args[a].Start, args[a].End - args[a].Start).Select(x => t[x].Text)), CultureInfo.InvariantCulture);
                        col.Identity = (Num(0), args.Count > 1 ? Num(1) : 1);
                        k = close + 1;
                    }
                    // Decimal and numeric pass here with any scale, while SQL Server raises 2749
                    // unless the scale is 0.
                    if (col.Type is { IsInteger: false } && col.Type.Name is not ("decimal" or "numeric"))
                        throw new SqlServerError(2749, $"Identity column '{col.Name}' must be of data type int, bigint, smallint, tinyint, or decimal or numeric with a scale of 0, and constrained to be nonnullable.");
                    continue;
                case "NOT" when k + 1 < e && t[k + 1].Is("NULL"):
                    col.Nullable = false;
                    k += 2;
                    continue;
                case "NULL":
                    col.Nullable = true;
                    k++;
                    continue;
                case "PERSISTED":
                    col.Persisted = true;
                    k++;
                    continue;
                case "CONSTRAINT":
                    pending = t[k + 1].Value;
                    k += 2;
                    continue;
                case "CHECK":
                    {
                        var close = Lexer.Match(t, k + 1, e);
                        cons.Checks.Add(new CheckDef(pending, Wrap(t, b.Text, k + 1, close + 1), col.Name));
                        pending = null;
                        k = close + 1;
                        continue;
                    }
                case "DEFAULT":
                    {
                        var end = ExpressionEnd(t, k + 1, e);
                        col.Default = NormalizeDefault(t, b.Text, k + 1, end);
                        col.DefaultName = pending;
                        pending = null;
                        k = end;
                        if (k + 1 < e && t[k].Is("WITH") && t[k + 1].Is("VALUES")) k += 2;
                        continue;
                    }
            }
            // Column-level PRIMARY KEY, UNIQUE and REFERENCES, and options such as SPARSE or
            // ROWGUIDCOL, end here in a syntax error; SQL Server accepts them inside a column
            // definition.
            throw Translator.Syntax(t[k]);
        }
        if (col.Computed == null && col.Type == null) throw Translator.Syntax(t[s]);
        return col;
    }

    /// <summary>The end of a DEFAULT expression: a parenthesized group, a literal or a function call.</summary>
    private static int ExpressionEnd(List<Token> t, int k, int e)
    {
        if (k >= e) throw Translator.Syntax(t[e - 1]);
        if (t[k].IsOp("-") || t[k].IsOp("+")) k++;
        if (t[k].IsOp("(")) return Lexer.Match(t, k, e) + 1;
        if (t[k].IsName && !t[k].Is("NULL"))
        {
            while (k < e && (t[k].IsName || t[k].IsOp("."))) k++;
            return k < e && t[k].IsOp("(") ? Lexer.Match(t, k, e) + 1 : k;
        }
        return k + 1;
    }

    /// <summary>An expression as SQL Server keeps a check or computed definition: wrapped in parentheses.</summary>
    private static string Wrap(List<Token> t, string text, int s, int e)
    {
        var body = text[t[s].Start..t[e - 1].End];
        return t[s].IsOp("(") && Lexer.Match(t, s, e) == e - 1 ? body : "(" + body + ")";
    }

    /// <summary>A default as SQL Server keeps it: (expr), and ((n)) for a number.</summary>
    private static string NormalizeDefault(List<Token> t, string text, int s, int e)
    {
        while (e - s > 2 && t[s].IsOp("(") && Lexer.Match(t, s, e) == e - 1) { s++; e--; }
        var core = text[t[s].Start..t[e - 1].End];
        bool number = (e - s == 1 && t[s].Kind == Tk.Number) || (e - s == 2 && t[s].IsOp("-") && t[s + 1].Kind == Tk.Number);
        return number ? "((" + core + "))" : "(" + core + ")";
    }

    /// <summary>Reads a table-level constraint.</summary>
    private void ParseTableConstraint(Batch b, Db db, int s, int e, Constraints cons)
    {
        var t = b.T;
        string? name = null;
        int k = s;
        if (t[k].Is("CONSTRAINT")) { name = t[k + 1].Value; k += 2; }
        if (k >= e) throw Translator.Syntax(t[e - 1]);
        var w = t[k].Value.ToUpperInvariant();
        switch (w)
        {
            case "PRIMARY" or "UNIQUE":
                {
                    k += w == "PRIMARY" ? 2 : 1;
                    bool? clustered = null;
                    if (k < e && (t[k].Is("CLUSTERED") || t[k].Is("NONCLUSTERED"))) clustered = t[k++].Is("CLUSTERED");
                    var close = Lexer.Match(t, k, e);
                    var cols = Lexer.SplitCommas(t, k + 1, close).Select(c => (t[c.Start].Value, c.End - c.Start > 1 && t[c.End - 1].Is("DESC"))).ToList();
                    if (close + 1 != e) throw Translator.Syntax(t[close + 1]);
                    cons.Keys.Add(new KeyDef(name, w == "PRIMARY", clustered, cols));
                    return;
                }
            case "CHECK":
                {
                    k++;
                    var close = Lexer.Match(t, k, e);
                    if (close + 1 != e) throw Translator.Syntax(t[close + 1]);
                    cons.Checks.Add(new CheckDef(name, Wrap(t, b.Text, k, close + 1)));
                    return;
                }
            case "FOREIGN":
                {
                    k += 2;
                    var close = Lexer.Match(t, k, e);
                    var cols = Lexer.SplitCommas(t, k + 1, close).Select(c => t[c.Start].Value).ToList();
                    k = close + 1;
                    cons.ForeignKeys.Add(ParseReferences(b, db, ref k, e, name, cols));
                    if (k != e) throw Translator.Syntax(t[k]);
                    return;
                }
        }
        throw Translator.Syntax(t[k]);
    }

    private FkDef ParseReferences(Batch b, Db db, ref int k, int e, string? name, List<string> cols)
    {
        var t = b.T;
        if (k >= e || !t[k].Is("REFERENCES")) throw Translator.Syntax(t[Math.Min(k, e - 1)]);
        k++;
        var refName = NewTranslator(b, db).Chain(ref k, e);
        List<string>? refCols = null;
        if (k < e && t[k].IsOp("("))
        {
            var close = Lexer.Match(t, k, e);
            refCols = Lexer.SplitCommas(t, k + 1, close).Select(c => t[c.Start].Value).ToList();
            k = close + 1;
        }
        string onDelete = "NO_ACTION", onUpdate = "NO_ACTION";
        bool nfr = false;
        while (k < e)
        {
            if (t[k].Is("ON") && k + 2 < e && (t[k + 1].Is("DELETE") || t[k + 1].Is("UPDATE")))
            {
                var del = t[k + 1].Is("DELETE");
                k += 2;
                string action;
                if (t[k].Is("CASCADE")) { action = "CASCADE"; k++; }
                else if (t[k].Is("NO") && k + 1 < e && t[k + 1].Is("ACTION")) { action = "NO_ACTION"; k += 2; }
                else if (t[k].Is("SET") && k + 1 < e && (t[k + 1].Is("NULL") || t[k + 1].Is("DEFAULT"))) { action = "SET_" + t[k + 1].Value.ToUpperInvariant(); k += 2; }
                else throw Translator.Syntax(t[k]);
                if (del) onDelete = action; else onUpdate = action;
            }
            else if (t[k].Is("NOT") && k + 2 < e && t[k + 1].Is("FOR")) { nfr = true; k += 3; }
            else break;
        }
        return new FkDef(name, cols, refName, refCols, onDelete, onUpdate, nfr);
    }

    /// <summary>Writes a column's catalog rows and returns its SQLite column definition.</summary>
    private string AddColumnRows(Batch b, Db db, int tableId, ColDef col, List<ColDef> all)
    {
        string? generated = null;
        if (col.Computed != null)
        {
            var (s, e) = col.ComputedRange;
            var tr = new Translator(b.T, db, new HashSet<string>(), (x, y) => FindObject(db, x, y));
            try
            {
                generated = tr.Range(s, e);
            }
            catch (SqlServerError err) when (err.Number == 50000)
            {
                generated = $"STANDIN_FAIL({Translator.Literal(err.Message)})";
            }
            // SQL Server derives a computed column's type from the whole expression by type
            // precedence; here it comes only from the shapes ComputedType knows, falling back to
            // int.
            col.Type = ComputedType(b, db, s, e, tr.ColumnRefs, all);
            foreach (var (fs, fn, fid) in tr.Calls.Distinct())
                db.Insert("sql_expression_dependencies", ("referencing_id", tableId), ("referencing_minor_id", col.Id), ("is_schema_bound_reference", 1),
                    ("referenced_schema_name", db.SchemaName((int)(long)db.Scalar("SELECT schema_id FROM \"sys.objects\" WHERE object_id = $i", ("$i", fid))!)),
                    ("referenced_entity_name", fn), ("referenced_id", fid));
            // Nullability here follows PERSISTED NOT NULL alone, while SQL Server works out
            // is_nullable of a computed column from its expression.
            col.Nullable = col.Persisted && col.Nullable == false ? false : true;
        }
        if (col.Identity != null) col.Nullable ??= false;
        var nullable = col.Nullable ?? true;
        if (col.Identity != null && nullable) throw new SqlServerError(8147, $"Could not create IDENTITY attribute on nullable column '{col.Name}', table '{tableId}'.");
        var collation = col.Type.IsText ? col.Collation ?? Db.DefaultCollation : null;
        if (col.Collation != null && !col.Type.IsText) throw new SqlServerError(447, $"Expression type {col.Type.Name} is invalid for COLLATE clause.");
        (string, object?)[] common = [("object_id", tableId), ("name", col.Name), ("column_id", col.Id), ("system_type_id", col.Type.SystemTypeId),
            ("user_type_id", col.Type.UserTypeId), ("max_length", col.Type.MaxLength), ("precision", col.Type.Precision), ("scale", col.Type.Scale),
            ("collation_name", collation), ("is_nullable", nullable ? 1 : 0), ("is_ansi_padded", col.Type.IsText || col.Type.IsBinary ? 1 : 0),
            ("is_identity", col.Identity != null ? 1 : 0), ("is_computed", col.Computed != null ? 1 : 0)];
        db.Insert("columns", common);
        if (col.Identity is { } id)
            db.Insert("identity_columns", common.Concat([("seed_value", (object?)id.Seed), ("increment_value", id.Increment)]).ToArray());
        if (col.Computed != null)
            db.Insert("computed_columns", common.Concat([("is_persisted", (object?)(col.Persisted ? 1 : 0)), ("definition", col.Computed)]).ToArray());
        var decl = $"{Db.Q(col.Name)} {col.Type.DeclType(nullable, col.Identity != null)}";
        if (col.Type.Collation is { } c) decl += " COLLATE " + c;
        if (generated != null) return decl + $" GENERATED ALWAYS AS ({generated}) VIRTUAL";
        return nullable ? decl : decl + " NOT NULL";
    }

    /// <summary>The type of a computed column: a function's return type, a CAST's type or that of the first column it reads.</summary>
    private TypeInfo ComputedType(Batch b, Db db, int s, int e, List<string> refs, List<ColDef> all)
    {
        var t = b.T;
        while (e - s > 2 && t[s].IsOp("(") && Lexer.Match(t, s, e) == e - 1) { s++; e--; }
        int i = s;
        if (t[i].IsName)
        {
            var parts = NewTranslator(b, db).Chain(ref i, e);
            if (i < e && t[i].IsOp("(") && Lexer.Match(t, i, e) == e - 1)
            {
                if (parts.Count >= 2 && FindObject(db, parts[^2], parts[^1]) is { Type: "FN" } fn)
                    return FunctionOf(db, fn.Id).Returns;
                if (parts.Count == 1 && parts[0].Equals("CAST", StringComparison.OrdinalIgnoreCase))
                    for (int x = e - 2; x > i; x--)
                        if (t[x].Is("AS")) return NewTranslator(b, db).ParseTypeInfo(x + 1, e - 1);
            }
        }
        foreach (var r in refs)
            if (all.FirstOrDefault(c => c.Name.Equals(r, StringComparison.OrdinalIgnoreCase) && c.Computed == null) is { } c) return c.Type;
        return TypeInfo.FromName("int", [])!;
    }

    private static string SystemName(string prefix, string table, int id, string? column = null) =>
        column == null
            ? $"{prefix}__{table[..Math.Min(8, table.Length)]}__{(uint)(id * 2654435761L):X8}{(uint)(id * 40503L + 12345):X8}"
            : $"{prefix}__{table[..Math.Min(9, table.Length)]}__{column[..Math.Min(5, column.Length)]}__{(uint)(id * 2654435761L):X8}";

    private static int ColumnId(Db db, int tableId, string name, int error = 1911) =>
        db.Scalar("SELECT column_id FROM \"sys.columns\" WHERE object_id = $i AND name = $n", ("$i", tableId), ("$n", name)) is long id ? (int)id
            : throw new SqlServerError(error, $"Column name '{name}' does not exist in the target table or view.");

    private static void CheckFreeName(Db db, int schemaId, string name)
    {
        if (db.Scalar("SELECT COUNT(*) FROM \"sys.objects\" WHERE schema_id = $s AND name = $n", ("$s", schemaId), ("$n", name)) is long n && n > 0)
            throw new SqlServerError(2714, $"There is already an object named '{name}' in the database.");
    }

    private static (string Schema, int SchemaId, string Name) TableHead(Db db, int tableId)
    {
        var r = db.Rows("SELECT s.name, s.schema_id, o.name FROM \"sys.objects\" o JOIN \"sys.schemas\" s ON s.schema_id = o.schema_id WHERE o.object_id = $i", ("$i", tableId))[0];
        return ((string)r[0]!, (int)(long)r[1]!, (string)r[2]!);
    }

    /// <summary>Adds a primary key or unique constraint with its index (a SQLite unique index enforces it).</summary>
    private void AddKey(Db db, int tableId, KeyDef key)
    {
        var (schema, schemaId, table) = TableHead(db, tableId);
        var colIds = key.Cols.Select(c => ColumnId(db, tableId, c.Col)).ToList();
        var name = key.Name ?? SystemName(key.Primary ? "PK" : "UQ", table, db.NextObjectId());
        CheckFreeName(db, schemaId, name);
        var indexId = AddIndexRows(db, tableId, schema, table, name, key.Clustered ?? (key.Primary && !HasClustered(db, tableId)), true, key.Primary, !key.Primary,
            key.Cols.Zip(colIds, (c, id) => (id, c.Desc)).ToList(), [], null);
        db.AddObject(db.NextObjectId(), name, schemaId, tableId, key.Primary ? "PK" : "UQ", ("unique_index_id", indexId), ("is_system_named", key.Name == null ? 1 : 0));
    }

    private static bool HasClustered(Db db, int tableId) =>
        db.Scalar("SELECT COUNT(*) FROM \"sys.indexes\" WHERE object_id = $i AND index_id = 1", ("$i", tableId)) is long n && n > 0;

    /// <summary>Writes sys.indexes and sys.index_columns for an index and, for a unique one, the SQLite index.</summary>
    private int AddIndexRows(Db db, int tableId, string schema, string table, string name, bool clustered, bool unique, bool primary, bool constraint,
        List<(int Col, bool Desc)> keys, List<int> included, (string Text, string Sql)? filter, bool columnstore = false)
    {
        if (db.Scalar("SELECT COUNT(*) FROM \"sys.indexes\" WHERE object_id = $i AND name = $n", ("$i", tableId), ("$n", name)) is long n && n > 0)
            throw new SqlServerError(1913, $"The operation failed because an index or statistics with name '{name}' already exists on table '{schema}.{table}'.");
        if (clustered && HasClustered(db, tableId))
        {
            var existing = db.Scalar("SELECT name FROM \"sys.indexes\" WHERE object_id = $i AND index_id = 1", ("$i", tableId));
            throw new SqlServerError(1902, $"Cannot create more than one clustered index on table '{schema}.{table}'. Drop the existing clustered index '{existing}' before creating another.");
        }
        int indexId = clustered ? 1 : (int)Math.Max(2, (db.Scalar("SELECT MAX(index_id) FROM \"sys.indexes\" WHERE object_id = $i", ("$i", tableId)) as long? ?? 0) + 1);
        if (clustered) db.Exec("DELETE FROM \"sys.indexes\" WHERE object_id = $i AND index_id = 0", ("$i", tableId));
        db.Insert("indexes", ("object_id", tableId), ("name", name), ("index_id", indexId), ("type", (clustered ? 1 : 2) + (columnstore ? 4 : 0)),
            ("type_desc", (clustered ? "CLUSTERED" : "NONCLUSTERED") + (columnstore ? " COLUMNSTORE" : "")), ("is_unique", unique ? 1 : 0), ("is_primary_key", primary ? 1 : 0),
            ("is_unique_constraint", constraint ? 1 : 0), ("has_filter", filter != null ? 1 : 0), ("filter_definition", filter?.Text));
        int ordinal = 0;
        foreach (var (col, desc) in keys)
        {
            ordinal++;
            db.Insert("index_columns", ("object_id", tableId), ("index_id", indexId), ("index_column_id", ordinal), ("column_id", col),
                ("key_ordinal", ordinal), ("is_descending_key", desc ? 1 : 0), ("is_included_column", 0));
        }
        foreach (var col in included)
            db.Insert("index_columns", ("object_id", tableId), ("index_id", indexId), ("index_column_id", ++ordinal), ("column_id", col),
                ("key_ordinal", 0), ("is_descending_key", 0), ("is_included_column", 1));
        if (unique)
        {
            var names = keys.Select(k => Db.Q((string)db.Scalar("SELECT name FROM \"sys.columns\" WHERE object_id = $i AND column_id = $c", ("$i", tableId), ("$c", k.Col))!));
            try
            {
                db.Exec($"CREATE UNIQUE INDEX {Db.Q(schema + "." + table + ":" + name)} ON {Db.Q(schema + "." + table)} ({string.Join(", ", names)}){(filter != null ? " WHERE " + filter.Value.Sql : "")}");
            }
            catch (Microsoft.Data.Sqlite.SqliteException e) when (e.SqliteErrorCode == 19)
            {
                throw new SqlServerError(1505, $"The CREATE UNIQUE INDEX statement terminated because a duplicate key was found for the object name '{schema}.{table}' and the index name '{name}'.");
            }
        }
        return indexId;
    }

    private static void AddDefault(Db db, int tableId, DefaultDef d)
    {
        var (_, schemaId, table) = TableHead(db, tableId);
        var colId = ColumnId(db, tableId, d.Column);
        if (db.Scalar("SELECT default_object_id FROM \"sys.columns\" WHERE object_id = $i AND column_id = $c", ("$i", tableId), ("$c", colId)) is long o && o != 0)
            throw new SqlServerError(1781, "Column already has a DEFAULT bound to it.");
        if (db.Scalar("SELECT is_computed + is_identity FROM \"sys.columns\" WHERE object_id = $i AND column_id = $c", ("$i", tableId), ("$c", colId)) is long x && x > 0)
            throw new SqlServerError(1752, $"Column '{d.Column}' in table '{table}' is invalid for creating a default constraint.");
        var id = db.NextObjectId();
        var name = d.Name ?? SystemName("DF", table, id, d.Column);
        CheckFreeName(db, schemaId, name);
        db.AddObject(id, name, schemaId, tableId, "D", ("parent_column_id", colId), ("definition", d.Definition), ("is_system_named", d.Name == null ? 1 : 0));
        db.Exec("UPDATE \"sys.columns\" SET default_object_id = $d WHERE object_id = $i AND column_id = $c", ("$d", id), ("$i", tableId), ("$c", colId));
    }

    private static void AddCheck(Db db, int tableId, CheckDef c)
    {
        var (_, schemaId, table) = TableHead(db, tableId);
        var id = db.NextObjectId();
        var name = c.Name ?? SystemName("CK", table, id, c.Column ?? table);
        CheckFreeName(db, schemaId, name);
        db.AddObject(id, name, schemaId, tableId, "C", ("parent_column_id", c.Column == null ? 0 : ColumnId(db, tableId, c.Column)), ("definition", c.Definition), ("is_system_named", c.Name == null ? 1 : 0));
    }

    private void AddForeignKey(Batch b, Db db, int tableId, FkDef f)
    {
        var (_, schemaId, table) = TableHead(db, tableId);
        var refSchema = f.RefName.Count > 1 && f.RefName[^2] != "" ? f.RefName[^2] : "dbo";
        var name = f.Name ?? SystemName("FK", table, db.NextObjectId(), f.RefName[^1]);
        var found = db.FindObject(refSchema, f.RefName[^1]);
        if (found is not { Type: "U" }) throw new SqlServerError(1767, $"Foreign key '{name}' references invalid table '{string.Join(".", f.RefName)}'.");
        var refId = found.Value.Id;
        var cols = f.Cols.Select(c => ColumnId(db, tableId, c, 1769)).ToList();
        var refCols = f.RefCols?.Select(c => ColumnId(db, refId, c, 1770)).ToList()
            ?? db.Rows("SELECT ic.column_id FROM \"sys.indexes\" i JOIN \"sys.index_columns\" ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id WHERE i.object_id = $i AND i.is_primary_key = 1 ORDER BY ic.key_ordinal", ("$i", refId))
                .Select(r => (int)(long)r[0]!).ToList();
        if (cols.Count != refCols.Count)
            throw new SqlServerError(8139, $"Number of referencing columns in foreign key differs from number of referenced columns, table '{table}'.");
        var keyIndex = db.UniqueIndexes(refId).FirstOrDefault(x => x.Columns.ToHashSet().SetEquals(refCols));
        if (keyIndex.Name == null)
            throw new SqlServerError(1776, $"There are no primary or candidate keys in the referenced table '{found.Value.Schema}.{found.Value.Name}' that match the referencing column list in the foreign key '{name}'.");
        CheckFreeName(db, schemaId, name);
        var id = db.NextObjectId();
        int Code(string a) => a switch { "CASCADE" => 1, "SET_NULL" => 2, "SET_DEFAULT" => 3, _ => 0 };
        db.AddObject(id, name, schemaId, tableId, "F", ("referenced_object_id", refId), ("key_index_id", keyIndex.IndexId),
            ("is_not_for_replication", f.NotForReplication ? 1 : 0), ("delete_referential_action", Code(f.OnDelete)), ("delete_referential_action_desc", f.OnDelete),
            ("update_referential_action", Code(f.OnUpdate)), ("update_referential_action_desc", f.OnUpdate), ("is_system_named", f.Name == null ? 1 : 0));
        for (int k = 0; k < cols.Count; k++)
            db.Insert("foreign_key_columns", ("constraint_object_id", id), ("constraint_column_id", k + 1), ("parent_object_id", tableId),
                ("parent_column_id", cols[k]), ("referenced_object_id", refId), ("referenced_column_id", refCols[k]));
    }

    // ---- indexes ----

    private StatementResult? CreateIndex(Batch b, int i, int e)
    {
        var t = b.T;
        var db = CurrentDb(b);
        bool unique = false, clustered = false;
        if (t[i].Is("UNIQUE")) { unique = true; i++; }
        if (t[i].Is("CLUSTERED")) { clustered = true; i++; }
        else if (t[i].Is("NONCLUSTERED")) i++;
        bool columnstore = t[i].Is("COLUMNSTORE");
        if (columnstore) i++;
        if (!t[i].Is("INDEX") || i + 3 >= e || !t[i + 2].Is("ON")) throw Translator.Syntax(t[Math.Min(i, e - 1)]);
        var name = t[i + 1].Value;
        int k = i + 3, nameStart = k;
        NewTranslator(b, db).Chain(ref k, e);
        var table = ResolveTable(b, db, t, nameStart, k);
        var keys = new List<(int, bool)>();
        var included = new List<int>();
        if (columnstore)
        {
            // A columnstore index keeps its columns as included ones, named without ASC or DESC; a
            // clustered one names none and takes every column of the table.
            if (clustered)
                included = db.Rows("SELECT column_id FROM \"sys.columns\" WHERE object_id = $i ORDER BY column_id", ("$i", table.ObjectId)).Select(r => (int)(long)r[0]!).ToList();
            else
            {
                var end = Lexer.Match(t, k, e);
                included = Lexer.SplitCommas(t, k + 1, end).Select(c => c.End - c.Start == 1 ? ColumnId(db, table.ObjectId, t[c.Start].Value) : throw Translator.Syntax(t[c.Start + 1])).ToList();
                k = end + 1;
            }
        }
        else
        {
            var close = Lexer.Match(t, k, e);
            keys = Lexer.SplitCommas(t, k + 1, close).Select(c => (ColumnId(db, table.ObjectId, t[c.Start].Value), c.End - c.Start > 1 && t[c.End - 1].Is("DESC"))).ToList();
            k = close + 1;
        }
        if (!columnstore && k < e && t[k].Is("INCLUDE"))
        {
            var close = Lexer.Match(t, k + 1, e);
            included = Lexer.SplitCommas(t, k + 2, close).Select(c => ColumnId(db, table.ObjectId, t[c.Start].Value)).ToList();
            k = close + 1;
        }
        (string, string)? filter = null;
        if (k < e && t[k].Is("WHERE"))
        {
            filter = (Wrap(t, b.Text, k + 1, e), NewTranslator(b, db).Range(k + 1, e));
            k = e;
        }
        // Without a WHERE, WITH options or an ON clause after the column list end in a syntax
        // error here; SQL Server accepts them.
        if (k != e) throw Translator.Syntax(t[k]);
        db.InTransaction(() => AddIndexRows(db, table.ObjectId, table.Schema, table.Name, name, clustered, unique, false, false, keys, included, filter, columnstore));
        return null;
    }

    // ---- ALTER TABLE ----

    private StatementResult? AlterTable(Batch b, int i, int e)
    {
        var t = b.T;
        var db = CurrentDb(b);
        int nameStart = i;
        NewTranslator(b, db).Chain(ref i, e);
        var table = ResolveTable(b, db, t, nameStart, i);
        // WITH NOCHECK is skipped here without effect, while SQL Server then marks a new foreign
        // key as not trusted.
        if (i + 1 < e && t[i].Is("WITH") && (t[i + 1].Is("CHECK") || t[i + 1].Is("NOCHECK"))) i += 2;
        if (i >= e) throw Translator.Syntax(t[e - 1]);
        if (t[i].Is("ADD"))
        {
            db.InTransaction(() =>
            {
                foreach (var (s, x) in Lexer.SplitCommas(t, i + 1, e))
                {
                    var cons = new Constraints();
                    if (IsConstraintStart(t[s])) ParseTableConstraint(b, db, s, x, cons);
                    else AddColumn(b, db, table, ParseColumn(b, db, s, x, cons));
                    // SQL Server adds keys and checks through ALTER TABLE ADD; this stub refuses
                    // them.
                    if (cons.Keys.Count + cons.Checks.Count > 0) throw Translator.Unsupported("ALTER TABLE ... ADD of a key or check");
                    foreach (var f in cons.ForeignKeys) AddForeignKey(b, db, table.ObjectId, f);
                }
            });
            return null;
        }
        if (t[i].Is("DROP") && i + 1 < e && t[i + 1].Is("CONSTRAINT"))
        {
            int k = i + 2;
            bool ifExists = k + 1 < e && t[k].Is("IF") && t[k + 1].Is("EXISTS");
            if (ifExists) k += 2;
            db.InTransaction(() =>
            {
                foreach (var (s, _) in Lexer.SplitCommas(t, k, e)) DropConstraint(db, table, t[s].Value, ifExists);
            });
            return null;
        }
        throw Translator.Unsupported("ALTER TABLE ... " + t[i].Value.ToUpperInvariant() + (i + 1 < e ? " " + t[i + 1].Value.ToUpperInvariant() : ""));
    }

    private void AddColumn(Batch b, Db db, TableMeta table, ColDef col)
    {
        // Plain columns cannot be added here, unlike SQL Server, which adds them with ALTER TABLE
        // ADD.
        if (col.Computed == null) throw Translator.Unsupported("ALTER TABLE ... ADD of a column that is not computed");
        if (table.Columns.Any(c => c.Name.Equals(col.Name, StringComparison.OrdinalIgnoreCase)))
            throw new SqlServerError(2705, $"Column names in each table must be unique. Column name '{col.Name}' in table '{table.FullName}' is specified more than once.");
        col.Id = (int)(long)db.Scalar("SELECT MAX(column_id) FROM \"sys.columns\" WHERE object_id = $i", ("$i", table.ObjectId))! + 1;
        db.Exec($"ALTER TABLE {table.Store} ADD COLUMN {AddColumnRows(b, db, table.ObjectId, col, [])}");
        db.Exec("UPDATE \"sys.tables\" SET max_column_id_used = $c WHERE object_id = $i", ("$c", col.Id), ("$i", table.ObjectId));
    }

    private void DropConstraint(Db db, TableMeta table, string name, bool ifExists)
    {
        var rows = db.Rows("SELECT object_id, type FROM \"sys.objects\" WHERE parent_object_id = $i AND name = $n AND type IN ('PK','UQ','C','D','F')", ("$i", table.ObjectId), ("$n", name));
        if (rows.Count == 0)
        {
            if (ifExists) return;
            throw new SqlServerError(3728, $"'{name}' is not a constraint.");
        }
        var id = (int)(long)rows[0][0]!;
        var type = (string)rows[0][1]!;
        if (type is "PK" or "UQ")
        {
            var indexId = (long)db.Scalar("SELECT unique_index_id FROM \"sys.key_constraints\" WHERE object_id = $i", ("$i", id))!;
            var fk = db.Rows("SELECT f.name, s.name, t.name FROM \"sys.foreign_keys\" f JOIN \"sys.objects\" t ON t.object_id = f.parent_object_id JOIN \"sys.schemas\" s ON s.schema_id = t.schema_id WHERE f.referenced_object_id = $i AND f.key_index_id = $x",
                ("$i", table.ObjectId), ("$x", indexId));
            if (fk.Count > 0) throw new SqlServerError(3725, $"The constraint '{name}' is being referenced by table '{fk[0][2]}', foreign key constraint '{fk[0][0]}'.");
            db.Exec("DELETE FROM \"sys.indexes\" WHERE object_id = $i AND index_id = $x", ("$i", table.ObjectId), ("$x", indexId));
            db.Exec("DELETE FROM \"sys.index_columns\" WHERE object_id = $i AND index_id = $x", ("$i", table.ObjectId), ("$x", indexId));
            db.Exec($"DROP INDEX IF EXISTS {Db.Q(table.Schema + "." + table.Name + ":" + name)}");
            if (indexId == 1) db.Insert("indexes", ("object_id", table.ObjectId), ("name", null), ("index_id", 0), ("type", 0), ("type_desc", "HEAP"));
        }
        if (type == "D") db.Exec("UPDATE \"sys.columns\" SET default_object_id = 0 WHERE object_id = $i AND default_object_id = $d", ("$i", table.ObjectId), ("$d", id));
        db.DeleteObjects([id]);
    }

    // ---- DROP ----

    private StatementResult? Drop(Batch b, int i, int e)
    {
        var t = b.T;
        var db = CurrentDb(b);
        var what = t[i].Value.ToUpperInvariant();
        i++;
        bool ifExists = i + 1 < e && t[i].Is("IF") && t[i + 1].Is("EXISTS");
        if (ifExists) i += 2;
        // DROP of indexes, schemas, types and databases is refused here; SQL Server supports them.
        var (kind, types) = what switch
        {
            "TABLE" => ("table", new[] { "U" }),
            "VIEW" => ("view", ["V"]),
            "PROC" or "PROCEDURE" => ("procedure", ["P"]),
            "FUNCTION" => ("function", ["FN", "IF", "TF"]),
            "TRIGGER" => ("trigger", ["TR"]),
            _ => throw Translator.Unsupported("DROP " + what)
        };
        db.InTransaction(() =>
        {
            foreach (var (s, x) in Lexer.SplitCommas(t, i, e))
            {
                int k = s;
                var parts = NewTranslator(b, db).Chain(ref k, x);
                if (k != x) throw Translator.Syntax(t[k]);
                var shown = string.Join(".", parts.Where(p => p != ""));
                var found = db.FindObject(parts.Count > 1 && parts[^2] != "" ? parts[^2] : "dbo", parts[^1]);
                if (found == null || !types.Contains(found.Value.Type))
                {
                    if (found != null && Db.ObjectTypes.ContainsKey(found.Value.Type) && found.Value.Type is "U" or "V" or "P" or "FN" or "IF" or "TF" or "TR")
                        throw new SqlServerError(3705, $"Cannot use DROP {what} with '{shown}' because '{shown}' is a {KindOf(found.Value.Type)}. Use DROP {KindOf(found.Value.Type).ToUpperInvariant()}.");
                    if (ifExists) continue;
                    throw new SqlServerError(3701, $"Cannot drop the {kind} '{shown}', because it does not exist or you do not have permission.", 11, 5);
                }
                var id = found.Value.Id;
                var bound = db.Rows("SELECT o.name FROM \"sys.sql_expression_dependencies\" d JOIN \"sys.objects\" o ON o.object_id = d.referencing_id WHERE d.referenced_id = $i AND d.is_schema_bound_reference = 1 AND d.referencing_id <> $i", ("$i", id));
                if (bound.Count > 0)
                    throw new SqlServerError(3729, $"Cannot DROP {what} '{found.Value.Schema}.{found.Value.Name}' because it is being referenced by object '{bound[0][0]}'.");
                if (found.Value.Type == "U")
                {
                    var fk = db.Rows("SELECT name FROM \"sys.foreign_keys\" WHERE referenced_object_id = $i AND parent_object_id <> $i", ("$i", id));
                    if (fk.Count > 0) throw new SqlServerError(3726, $"Could not drop object '{found.Value.Schema}.{found.Value.Name}' because it is referenced by a FOREIGN KEY constraint.");
                    db.Exec($"DROP TABLE {Db.Q(found.Value.Schema + "." + found.Value.Name)}");
                }
                var children = db.Rows("SELECT object_id FROM \"sys.objects\" WHERE parent_object_id = $i", ("$i", id)).Select(r => (int)(long)r[0]!);
                db.DeleteObjects(children.Append(id).ToList());
                functions.Clear();
            }
        });
        return null;
    }

    private static string KindOf(string type) => type switch
    {
        "U" => "table", "V" => "view", "P" => "procedure", "TR" => "trigger", _ => "function"
    };
}
