// Stand-in for SQL Server: views, procedures, functions and triggers, kept as text in sys.sql_modules
// with the references found in their text in sys.sql_expression_dependencies.
namespace SqlServerStandIn;

public sealed partial class SqliteEngine
{
    /// <summary>A scalar function that the stand-in can run: BEGIN RETURN expression END.</summary>
    private sealed record ScalarFunction(string Name, List<(string Name, TypeInfo Type)> Parameters, TypeInfo Returns, string? Sql, string? Problem);

    private readonly Dictionary<(string Db, int Id), ScalarFunction> functions = [];

    private static readonly string[] ModuleKinds = ["VIEW", "PROC", "PROCEDURE", "FUNCTION", "TRIGGER"];

    /// <summary>True for CREATE [OR ALTER] of a view, procedure, function or trigger at index s.</summary>
    private static bool IsModuleStart(List<Token> t, int s)
    {
        if (s + 1 >= t.Count || !t[s].Is("CREATE")) return false;
        var k = s + 1;
        if (k + 2 < t.Count && t[k].Is("OR") && t[k + 1].Is("ALTER")) k += 2;
        return ModuleKinds.Any(t[k].Is);
    }

    private static bool IsModuleDefinition(List<Token> t) => t.Count > 1 && IsModuleStart(t, 0);

    private StatementResult? CreateModule(Batch b)
    {
        var t = b.T;
        var db = CurrentDb(b);
        int i = 1;
        bool alter = false;
        if (t[i].Is("OR")) { alter = true; i += 2; }
        var kind = t[i].Value.ToUpperInvariant();
        i++;
        var parts = NewTranslator(b, db).Chain(ref i, t.Count);
        if (parts.Count == 3 && parts[0] != "" && !parts[0].Equals(db.Name, StringComparison.OrdinalIgnoreCase))
            throw Translator.Unsupported("Creating objects in another database");
        var name = parts[^1];
        int parentId = 0;
        string? schema = parts.Count > 1 && parts[^2] != "" ? parts[^2] : null;
        string type = kind switch { "VIEW" => "V", "TRIGGER" => "TR", "FUNCTION" => "FN", _ => "P" };
        bool insteadOf = false;
        if (kind == "TRIGGER")
        {
            if (i >= t.Count || !t[i].Is("ON")) throw Translator.Syntax(t[Math.Min(i, t.Count - 1)]);
            i++;
            if (t[i].Is("DATABASE") || t[i].Is("ALL")) throw Translator.Unsupported("DDL triggers");
            var tableParts = NewTranslator(b, db).Chain(ref i, t.Count);
            var parent = db.FindObject(tableParts.Count > 1 ? tableParts[^2] : "dbo", tableParts[^1]);
            if (parent is not { Type: "U" or "V" })
                throw new SqlServerError(8197, $"The object '{string.Join(".", tableParts)}' does not exist or is invalid for this operation.");
            parentId = parent.Value.Id;
            schema ??= parent.Value.Schema;
            if (!schema.Equals(parent.Value.Schema, StringComparison.OrdinalIgnoreCase))
                throw new SqlServerError(2103, $"Cannot create trigger '{schema}.{name}' because its schema is different from the schema of the target table or view.");
        }
        schema ??= "dbo";
        var schemaId = db.SchemaId(schema) ?? throw new SqlServerError(2760, $"The specified schema name \"{schema}\" either does not exist or you do not have permission to use it.");
        schema = db.SchemaName(schemaId)!;
        // the header runs to the first AS at depth 0; it holds RETURNS and the WITH options
        int asAt = -1, depth = 0, returnsAt = -1;
        for (int k = i; k < t.Count && asAt < 0; k++)
        {
            if (t[k].IsOp("(")) depth++;
            else if (t[k].IsOp(")")) depth--;
            else if (depth == 0 && t[k].Is("RETURNS")) returnsAt = k;
            else if (depth == 0 && t[k].Is("AS") && !(t[k - 1].Is("EXECUTE") || t[k - 1].Is("EXEC"))) asAt = k;
            if (depth == 0 && (t[k].Is("INSTEAD"))) insteadOf = true;
        }
        if (asAt < 0) throw new SqlServerError(102, "Incorrect syntax near the end of the module header; AS expected.", 15);
        if (kind == "FUNCTION")
        {
            if (returnsAt < 0) throw Translator.Syntax(t[asAt]);
            if (t[returnsAt + 1].Is("TABLE")) type = "IF";
            else if (t[returnsAt + 1].Kind == Tk.Variable) type = "TF";
        }
        bool encrypted = false, schemaBound = false;
        for (int k = i; k < asAt; k++)
        {
            if (t[k].Is("ENCRYPTION")) encrypted = true;
            if (t[k].Is("SCHEMABINDING")) schemaBound = true;
        }
        var existing = db.FindObject(schema, name);
        if (existing != null && !alter) throw new SqlServerError(2714, $"There is already an object named '{name}' in the database.");
        if (existing != null && KindOf(existing.Value.Type) != KindOf(type))
            throw new SqlServerError(2010, $"Cannot perform alter on '{schema}.{name}' because it is an incompatible object type.");
        var references = References(db, t, asAt + 1, t.Count, schema, kind == "VIEW", existing?.Id);
        var definition = b.Text.Trim();
        db.InTransaction(() =>
        {
            int id;
            var now = Db.Now();
            if (existing != null)
            {
                id = existing.Value.Id;
                db.Exec("UPDATE \"sys.objects\" SET modify_date = $d, type = $t, type_desc = $td WHERE object_id = $i",
                    ("$d", now), ("$t", type), ("$td", Db.ObjectTypes[type].Desc), ("$i", id));
                foreach (var view in new[] { "views", "procedures", "triggers" })
                    db.Exec($"UPDATE {Db.Q("sys." + view)} SET modify_date = $d WHERE object_id = $i", ("$d", now), ("$i", id));
                db.Exec("DELETE FROM \"sys.sql_modules\" WHERE object_id = $i", ("$i", id));
                db.Exec("DELETE FROM \"sys.sql_expression_dependencies\" WHERE referencing_id = $i", ("$i", id));
            }
            else
            {
                id = db.NextObjectId();
                db.AddObject(id, name, schemaId, parentId, type);
                if (type == "TR")
                    db.Insert("triggers", ("name", name), ("object_id", id), ("parent_id", parentId), ("create_date", now), ("modify_date", now),
                        ("is_instead_of_trigger", insteadOf ? 1 : 0));
            }
            // null_on_null_input is always 0 and execute_as_principal_id always null here,
            // whatever the header says; SQL Server records RETURNS NULL ON NULL INPUT as 1 and
            // EXECUTE AS OWNER as -2.
            db.Insert("sql_modules", ("object_id", id), ("definition", encrypted ? null : definition), ("uses_ansi_nulls", b.Session.AnsiNulls ? 1 : 0),
                ("uses_quoted_identifier", b.Session.QuotedIdentifier ? 1 : 0), ("is_schema_bound", schemaBound ? 1 : 0),
                ("null_on_null_input", 0), ("execute_as_principal_id", null));
            foreach (var (refSchema, entity, refId) in references)
                db.Insert("sql_expression_dependencies", ("referencing_id", id), ("is_schema_bound_reference", schemaBound ? 1 : 0),
                    ("referenced_schema_name", refSchema), ("referenced_entity_name", entity), ("referenced_id", refId),
                    ("is_caller_dependent", refSchema == null && kind == "PROCEDURE" ? 1 : 0));
        });
        functions.Clear();
        return null;
    }

    /// <summary>
    /// The objects of the database that a module's text names: two-part names whose schema exists,
    /// and one-part names after FROM, JOIN, INTO, UPDATE or EXEC (kept without a schema, as the
    /// server records them). A view must name only objects that exist (error 208 otherwise).
    /// </summary>
    private List<(string? Schema, string Entity, int? Id)> References(Db db, List<Token> t, int s, int e, string moduleSchema, bool mustExist, int? self)
    {
        var list = new List<(string?, string, int?)>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var schemas = db.Rows("SELECT name FROM \"sys.schemas\"").Select(r => (string)r[0]!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var tr = new Translator(t, db, new HashSet<string>(), (x, y) => null);
        for (int i = s; i < e;)
        {
            if (!t[i].IsName || (i > s && t[i - 1].IsOp(".")) || (t[i].Kind == Tk.Ident && Translator.IsReserved(t[i]) && !(i + 1 < e && t[i + 1].IsOp("."))))
            {
                i++;
                continue;
            }
            var prev = i > s ? t[i - 1] : null;
            var tablePosition = prev != null && (prev.Is("FROM") || prev.Is("JOIN") || prev.Is("INTO") || prev.Is("UPDATE") || prev.Is("EXEC") || prev.Is("EXECUTE") || prev.Is("APPLY"));
            List<string> parts;
            try { parts = tr.Chain(ref i, e); }
            catch (SqlServerError) { i++; continue; }
            string? schema = null;
            string entity;
            if (parts.Count >= 3 && parts[0].Equals(db.Name, StringComparison.OrdinalIgnoreCase)) { schema = parts[1]; entity = parts[2]; }
            else if (parts.Count >= 2 && schemas.Contains(parts[0])) { schema = parts[0]; entity = parts[1]; }
            else if (parts.Count == 1 && tablePosition && !parts[0].StartsWith('#') && !parts[0].StartsWith('@')
                     && !parts[0].Equals("inserted", StringComparison.OrdinalIgnoreCase) && !parts[0].Equals("deleted", StringComparison.OrdinalIgnoreCase)) entity = parts[0];
            else
            {
                if (mustExist && tablePosition && parts.Count == 2)
                    throw new SqlServerError(208, $"Invalid object name '{string.Join(".", parts)}'.");
                continue;
            }
            if (schema != null && (schema.Equals("sys", StringComparison.OrdinalIgnoreCase) || schema.Equals("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase))) continue;
            var found = db.FindObject(schema ?? moduleSchema, entity) ?? (schema == null ? db.FindObject("dbo", entity) : null);
            if (found == null && mustExist)
                throw new SqlServerError(208, $"Invalid object name '{(schema == null ? entity : schema + "." + entity)}'.");
            if (found?.Id == self) continue;
            if (seen.Add((schema ?? "") + "." + entity)) list.Add((schema, found?.Name ?? entity, found?.Id));
        }
        return list;
    }

    /// <summary>Reads a scalar function from its definition (cached until modules change).</summary>
    private ScalarFunction FunctionOf(Db db, int id)
    {
        if (functions.TryGetValue((db.Name, id), out var cached)) return cached;
        var row = db.Rows("SELECT m.definition, m.uses_quoted_identifier, s.name, o.name FROM \"sys.sql_modules\" m JOIN \"sys.objects\" o ON o.object_id = m.object_id JOIN \"sys.schemas\" s ON s.schema_id = o.schema_id WHERE m.object_id = $i", ("$i", id));
        if (row.Count == 0) throw new SqlServerError(4121, $"Cannot find the user-defined function with id {id}.");
        var fullName = $"{row[0][2]}.{row[0][3]}";
        if (row[0][0] is not string definition)
            return functions[(db.Name, id)] = new ScalarFunction(fullName, [], TypeInfo.FromName("sql_variant", [])!, null, $"The function '{fullName}' is encrypted; the SQL Server stand-in cannot run it.");
        var t = Lexer.Tokenize(definition, (long)row[0][1]! != 0);
        var tr = new Translator(t, db, new HashSet<string>(), (x, y) => null);
        int i = 0;
        while (i < t.Count && !t[i].Is("FUNCTION")) i++;
        i++;
        tr.Chain(ref i, t.Count);
        var parameters = new List<(string, TypeInfo)>();
        if (!t[i].IsOp("(")) throw Translator.Syntax(t[i]);
        var close = Lexer.Match(t, i, t.Count);
        foreach (var (ps, pe) in Lexer.SplitCommas(t, i + 1, close))
        {
            int end = pe;
            for (int k = ps + 1; k < pe; k++) if (t[k].IsOp("=") || t[k].Is("READONLY")) { end = k; break; }
            var typeStart = t[ps + 1].Is("AS") ? ps + 2 : ps + 1;
            parameters.Add((t[ps].Value.ToLowerInvariant(), tr.ParseTypeInfo(typeStart, end, (sc, n) => AliasType(db, sc, n)?.Type)));
        }
        i = close + 1;
        if (!t[i].Is("RETURNS")) throw Translator.Syntax(t[i]);
        int typeEnd = i + 1;
        while (typeEnd < t.Count && !t[typeEnd].Is("AS") && !t[typeEnd].Is("WITH")) typeEnd++;
        var returns = tr.ParseTypeInfo(i + 1, typeEnd, (sc, n) => AliasType(db, sc, n)?.Type);
        while (typeEnd < t.Count && !t[typeEnd].Is("AS")) typeEnd++;
        int b0 = typeEnd + 1, b1 = t.Count;
        string? sql = null, problem = null;
        if (b0 < b1 && t[b0].Is("BEGIN") && t[b1 - 1].Is("END")) { b0++; b1--; }
        while (b1 > b0 && t[b1 - 1].IsOp(";")) b1--;
        // Only a body that is a single RETURN is translated; any other body is kept with a problem
        // text, though SQL Server runs multi-statement function bodies.
        if (b0 < b1 && t[b0].Is("RETURN") && !Enumerable.Range(b0, b1 - b0).Any(k => t[k].IsOp(";")))
        {
            try
            {
                var body = new Translator(t, db, parameters.Select(p => p.Item1).ToHashSet(), (x, y) => FindObject(db, x, y));
                sql = $"SELECT STANDIN_CAST({body.Range(b0 + 1, b1)}, {Translator.Literal(returns.ToString())})";
            }
            catch (SqlServerError e) { problem = e.Message; }
        }
        else problem = $"The function '{fullName}' has a body the SQL Server stand-in cannot run (it runs BEGIN RETURN expression END).";
        return functions[(db.Name, id)] = new ScalarFunction(fullName, parameters, returns, sql, problem);
    }

    /// <summary>A trigger of a table: its body and the statements it fires for.</summary>
    private sealed record TriggerInfo(string Name, string Body, bool QuotedIdentifier, bool AnsiNulls, HashSet<string> Events, bool InsteadOf);

    private static List<TriggerInfo> TriggersOf(Db db, int tableId)
    {
        var list = new List<TriggerInfo>();
        foreach (var r in db.Rows("SELECT t.name, m.definition, m.uses_quoted_identifier, m.uses_ansi_nulls, t.is_instead_of_trigger FROM \"sys.triggers\" t JOIN \"sys.sql_modules\" m ON m.object_id = t.object_id WHERE t.parent_id = $i AND t.is_disabled = 0", ("$i", tableId)))
        {
            var name = (string)r[0]!;
            if (r[1] is not string definition) throw Translator.Unsupported($"Running the encrypted trigger '{name}'");
            var t = Lexer.Tokenize(definition, (long)r[2]! != 0);
            int i = 0;
            while (i < t.Count && !t[i].Is("ON")) i++;
            var events = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (i < t.Count && !t[i].Is("AS"))
            {
                if (t[i].Is("INSERT") || t[i].Is("UPDATE") || t[i].Is("DELETE")) events.Add(t[i].Value);
                i++;
            }
            if (i + 1 >= t.Count) continue;
            list.Add(new TriggerInfo(name, definition[t[i + 1].Start..], (long)r[2]! != 0, (long)r[3]! != 0, events, (long)r[4]! != 0));
        }
        return list;
    }

    /// <summary>Refuses a statement that would have to fire triggers the stand-in does not run.</summary>
    private static void CheckTriggers(List<TriggerInfo> triggers, string statement)
    {
        // Any UPDATE or DELETE trigger, and any INSTEAD OF trigger, stops the statement here with
        // error 50000, where SQL Server runs the trigger.
        foreach (var tr in triggers.Where(x => x.Events.Contains(statement) && (x.InsteadOf || statement != "INSERT")))
            throw Translator.Unsupported($"Firing the {(tr.InsteadOf ? "INSTEAD OF" : statement)} trigger '{tr.Name}'");
    }

    /// <summary>
    /// Runs the AFTER INSERT triggers of a table for the rows an INSERT statement added (those past
    /// rowid before), with those rows as the inserted table.
    /// </summary>
    private void FireInsertTriggers(Db db, TableMeta table, long before, List<TriggerInfo> triggers)
    {
        var depth = ++db.TriggerDepth;
        try
        {
            if (depth > 32) throw new SqlServerError(217, "Maximum stored procedure, function, trigger, or view nesting level exceeded (limit 32).");
            db.Exec($"CREATE TEMP TABLE {Db.Q("inserted_" + depth)} AS SELECT * FROM {table.Store} WHERE rowid > $r", ("$r", before));
            db.Exec($"CREATE TEMP TABLE {Db.Q("deleted_" + depth)} AS SELECT * FROM {table.Store} WHERE 0");
            foreach (var tr in triggers.Where(x => x.Events.Contains("INSERT")))
                RunBatch(new Session(db.Name) { AnsiNulls = tr.AnsiNulls, QuotedIdentifier = tr.QuotedIdentifier }, tr.Body, [], _ => { });
        }
        finally
        {
            db.Exec($"DROP TABLE IF EXISTS temp.{Db.Q("inserted_" + depth)}");
            db.Exec($"DROP TABLE IF EXISTS temp.{Db.Q("deleted_" + depth)}");
            db.TriggerDepth--;
        }
    }
}
