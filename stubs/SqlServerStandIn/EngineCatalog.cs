// Stand-in for SQL Server: one database as a SQLite connection, with the sys catalog views kept as
// SQLite tables (named e.g. "sys.objects") whose columns carry the SQL Server types.
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

/// <summary>A column of a user table as the engine needs it.</summary>
internal sealed record ColumnMeta(int Id, string Name, TypeInfo Type, bool Nullable, bool Identity, bool Computed,
    long Seed, long Increment, string? Default);

/// <summary>A user table: its object id, names and columns.</summary>
internal sealed record TableMeta(int ObjectId, string Schema, string Name, List<ColumnMeta> Columns)
{
    /// <summary>The SQLite table that holds the rows.</summary>
    public string Store => Db.Q(Schema + "." + Name);
    public string FullName => Schema + "." + Name;
}

/// <summary>One database: a SQLite connection and its catalog.</summary>
internal sealed class Db : IDisposable
{
    public const string DefaultCollation = "SQL_Latin1_General_CP1_CI_AS";
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private const string Obj = "name sysname, object_id int, principal_id int=NULL, schema_id int, parent_object_id int=0, type char(2), type_desc nvarchar(60), create_date datetime, modify_date datetime, is_ms_shipped bit";
    private const string Col = "object_id int, name sysname, column_id int, system_type_id tinyint, user_type_id int, max_length smallint, precision tinyint, scale tinyint, collation_name sysname, is_nullable bit, is_ansi_padded bit, is_identity bit, is_computed bit, default_object_id int=0";

    /// <summary>The catalog views the stand-in keeps, with their columns ("name type[=default]"; bits default to 0).</summary>
    public static readonly Dictionary<string, string> CatalogViews = new(StringComparer.OrdinalIgnoreCase)
    {
        ["objects"] = Obj,
        ["tables"] = Obj + ", max_column_id_used int=0, uses_ansi_nulls bit=1, lock_escalation_desc nvarchar(60)='TABLE', is_memory_optimized bit, temporal_type tinyint=0",
        ["views"] = Obj,
        ["procedures"] = Obj,
        ["triggers"] = "name sysname, object_id int, parent_id int, type char(2)='TR', type_desc nvarchar(60)='SQL_TRIGGER', create_date datetime, modify_date datetime, is_ms_shipped bit, is_disabled bit, is_not_for_replication bit, is_instead_of_trigger bit",
        ["key_constraints"] = Obj + ", unique_index_id int, is_system_named bit",
        ["check_constraints"] = Obj + ", is_disabled bit, is_not_for_replication bit, parent_column_id int=0, definition nvarchar(max), is_system_named bit",
        ["default_constraints"] = Obj + ", parent_column_id int, definition nvarchar(max), is_system_named bit",
        ["foreign_keys"] = Obj + ", referenced_object_id int, key_index_id int, is_disabled bit, is_not_for_replication bit, delete_referential_action tinyint=0, delete_referential_action_desc nvarchar(60)='NO_ACTION', update_referential_action tinyint=0, update_referential_action_desc nvarchar(60)='NO_ACTION', is_system_named bit",
        ["foreign_key_columns"] = "constraint_object_id int, constraint_column_id int, parent_object_id int, parent_column_id int, referenced_object_id int, referenced_column_id int",
        ["schemas"] = "name sysname, schema_id int, principal_id int",
        ["database_principals"] = "name sysname, principal_id int, type char(1), type_desc nvarchar(60)",
        ["types"] = "name sysname, system_type_id tinyint, user_type_id int, schema_id int=4, principal_id int, max_length smallint, precision tinyint, scale tinyint, collation_name sysname, is_nullable bit=1, is_user_defined bit, default_object_id int=0, is_table_type bit",
        ["columns"] = Col,
        ["computed_columns"] = Col + ", is_persisted bit, definition nvarchar(max)",
        ["identity_columns"] = Col + ", seed_value bigint, increment_value bigint, last_value bigint, is_not_for_replication bit",
        ["indexes"] = "object_id int, name sysname, index_id int, type tinyint, type_desc nvarchar(60), is_unique bit, data_space_id int=1, is_primary_key bit, is_unique_constraint bit, is_disabled bit, is_hypothetical bit, has_filter bit, filter_definition nvarchar(max)",
        ["index_columns"] = "object_id int, index_id int, index_column_id int, column_id int, key_ordinal tinyint, is_descending_key bit, is_included_column bit",
        ["data_spaces"] = "name sysname, data_space_id int, type char(2), type_desc nvarchar(60), is_default bit",
        ["sql_modules"] = "object_id int, definition nvarchar(max), uses_ansi_nulls bit, uses_quoted_identifier bit, is_schema_bound bit, null_on_null_input bit, execute_as_principal_id int",
        ["sql_expression_dependencies"] = "referencing_id int, referencing_minor_id int=0, is_schema_bound_reference bit, referenced_database_name sysname, referenced_schema_name sysname, referenced_entity_name sysname, referenced_id int, is_caller_dependent bit, is_ambiguous bit",
        ["partitions"] = "partition_id bigint, object_id int, index_id int, hobt_id bigint, rows bigint",
        ["allocation_units"] = "allocation_unit_id bigint, type tinyint, type_desc nvarchar(60), container_id bigint, data_space_id int=1, total_pages bigint, used_pages bigint, data_pages bigint",
    };

    /// <summary>Object type codes with their type_desc and the catalog view that also lists them.</summary>
    public static readonly Dictionary<string, (string Desc, string? View)> ObjectTypes = new()
    {
        ["U"] = ("USER_TABLE", "tables"), ["V"] = ("VIEW", "views"), ["P"] = ("SQL_STORED_PROCEDURE", "procedures"),
        ["FN"] = ("SQL_SCALAR_FUNCTION", null), ["IF"] = ("SQL_INLINE_TABLE_VALUED_FUNCTION", null),
        ["TF"] = ("SQL_TABLE_VALUED_FUNCTION", null), ["TR"] = ("SQL_TRIGGER", null),
        ["PK"] = ("PRIMARY_KEY_CONSTRAINT", "key_constraints"), ["UQ"] = ("UNIQUE_CONSTRAINT", "key_constraints"),
        ["C"] = ("CHECK_CONSTRAINT", "check_constraints"), ["D"] = ("DEFAULT_CONSTRAINT", "default_constraints"),
        ["F"] = ("FOREIGN_KEY_CONSTRAINT", "foreign_keys"),
    };

    public string Name { get; }
    public SqliteConnection Conn { get; }
    public SqliteTransaction? Tx { get; private set; }

    /// <summary>How deep trigger bodies are nested; inside one, inserted and deleted name its rows.</summary>
    public int TriggerDepth { get; set; }

    public Db(string name, string? file)
    {
        Name = name;
        Conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file ?? ":memory:", Pooling = false }.ToString());
        Conn.Open();
        Conn.CreateCollation("CI", (a, b) => CompareText(a, b));
        Conn.CreateCollation("DT", CompareDates);
    }

    /// <summary>Text compares as under a case-insensitive collation, trailing spaces ignored.</summary>
    public static int CompareText(string a, string b) =>
        CultureInfo.InvariantCulture.CompareInfo.Compare(a.TrimEnd(' '), b.TrimEnd(' '), CompareOptions.IgnoreCase | CompareOptions.IgnoreWidth | CompareOptions.IgnoreKanaType);

    private static int CompareDates(string a, string b)
    {
        if (a.Length >= 10 && b.Length >= 10 && a[4] == '-' && b[4] == '-' && a.Length > 10 == b.Length > 10) return string.CompareOrdinal(a, b);
        try { return TypeInfo.ParseDate(a).CompareTo(TypeInfo.ParseDate(b)); }
        catch (FormatException) { return string.CompareOrdinal(a, b); }
    }

    /// <summary>Creates the catalog tables and their fixed rows when the database is new.</summary>
    public void EnsureCatalog()
    {
        if (Scalar("SELECT COUNT(*) FROM sqlite_master WHERE name = 'sys.objects'") is long n && n > 0) return;
        InTransaction(() =>
        {
            foreach (var (view, spec) in CatalogViews)
            {
                var cols = ParseSpec(spec).Select(c =>
                {
                    var def = $"{Q(c.Name)} {c.Type.DeclType(true)}{(c.Type.Collation is { } coll ? " COLLATE " + coll : "")}";
                    return c.Default != null ? def + " DEFAULT " + c.Default : c.Type.Name == "bit" ? def + " DEFAULT 0" : def;
                });
                Exec($"CREATE TABLE {Q("sys." + view)} ({string.Join(", ", cols)})");
            }
            Exec($"CREATE INDEX {Q("sys.columns:ix")} ON {Q("sys.columns")} (object_id)");
            Exec($"CREATE INDEX {Q("sys.objects:ix")} ON {Q("sys.objects")} (object_id)");
            foreach (var (name, id) in new[] { ("dbo", 1), ("guest", 2), ("INFORMATION_SCHEMA", 3), ("sys", 4) })
            {
                Insert("schemas", ("name", name), ("schema_id", id), ("principal_id", id));
                Insert("database_principals", ("name", name), ("principal_id", id), ("type", "S"), ("type_desc", "SQL_USER"));
            }
            foreach (var t in TypeInfo.System)
                Insert("types", ("name", t.Name), ("system_type_id", t.Id), ("user_type_id", t.Name == "sysname" ? 256 : t.Id),
                    ("max_length", t.Length), ("precision", t.Precision), ("scale", t.Scale),
                    ("collation_name", t.Name is "text" or "ntext" or "varchar" or "char" or "nvarchar" or "nchar" or "sysname" ? DefaultCollation : null),
                    ("is_nullable", t.Name == "sysname" ? 0 : 1));
            Insert("data_spaces", ("name", "PRIMARY"), ("data_space_id", 1), ("type", "FG"), ("type_desc", "ROWS_FILEGROUP"), ("is_default", 1));
        });
    }

    /// <summary>Reads a column spec: "name type[=default], ...".</summary>
    public static IEnumerable<(string Name, TypeInfo Type, string? Default)> ParseSpec(string spec)
    {
        foreach (var part in spec.Split(", "))
        {
            var sp = part.IndexOf(' ');
            var name = part[..sp];
            var type = part[(sp + 1)..];
            string? dflt = null;
            var eq = type.IndexOf('=');
            if (eq >= 0) { dflt = type[(eq + 1)..]; type = type[..eq]; }
            var paren = type.IndexOf('(');
            var args = paren < 0 ? [] : type[(paren + 1)..^1].Split(',');
            yield return (name, TypeInfo.FromName(paren < 0 ? type : type[..paren], args)!, dflt);
        }
    }

    // ---- plain SQL helpers ----

    /// <summary>A SQLite identifier in backquotes (never read as a string literal, unlike double quotes).</summary>
    public static string Q(string name) => "`" + name.Replace("`", "``") + "`";

    public static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffffff", Inv);

    public SqliteCommand Cmd(string sql, params (string Name, object? Value)[] args)
    {
        var cmd = Conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.Transaction = Tx;
        foreach (var (n, v) in args) cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
        return cmd;
    }

    public int Exec(string sql, params (string, object?)[] args)
    {
        using var cmd = Cmd(sql, args);
        return cmd.ExecuteNonQuery();
    }

    public object? Scalar(string sql, params (string, object?)[] args)
    {
        using var cmd = Cmd(sql, args);
        var v = cmd.ExecuteScalar();
        return v is DBNull ? null : v;
    }

    public List<object?[]> Rows(string sql, params (string, object?)[] args)
    {
        using var cmd = Cmd(sql, args);
        using var r = cmd.ExecuteReader();
        var list = new List<object?[]>();
        while (r.Read())
        {
            var row = new object?[r.FieldCount];
            for (int i = 0; i < row.Length; i++) row[i] = r.IsDBNull(i) ? null : r.GetValue(i);
            list.Add(row);
        }
        return list;
    }

    /// <summary>Inserts a row into a catalog view ("objects" means "sys.objects").</summary>
    public void Insert(string view, params (string Col, object? Val)[] values)
    {
        var sql = $"INSERT INTO {Q("sys." + view)} ({string.Join(", ", values.Select(v => Q(v.Col)))}) VALUES ({string.Join(", ", values.Select((_, i) => "$p" + i))})";
        Exec(sql, values.Select((v, i) => ("$p" + i, v.Val)).ToArray());
    }

    /// <summary>Runs work in one SQLite transaction (or inside the one already open).</summary>
    public T InTransaction<T>(Func<T> work)
    {
        if (Tx != null) return work();
        Tx = Conn.BeginTransaction();
        try
        {
            var result = work();
            Tx.Commit();
            return result;
        }
        catch
        {
            Tx.Rollback();
            throw;
        }
        finally
        {
            Tx.Dispose();
            Tx = null;
        }
    }

    public void InTransaction(Action work) => InTransaction(() => { work(); return 0; });

    // ---- catalog reads and writes ----

    public int? SchemaId(string name) => Scalar("SELECT schema_id FROM \"sys.schemas\" WHERE name = $n", ("$n", name)) is long l ? (int)l : null;

    public string? SchemaName(int id) => Scalar("SELECT name FROM \"sys.schemas\" WHERE schema_id = $i", ("$i", id)) as string;

    /// <summary>Finds a schema-scoped object: (object_id, type, canonical schema, canonical name).</summary>
    public (int Id, string Type, string Schema, string Name)? FindObject(string schema, string name)
    {
        var rows = Rows("SELECT o.object_id, o.type, s.name, o.name FROM \"sys.objects\" o JOIN \"sys.schemas\" s ON s.schema_id = o.schema_id WHERE s.name = $s AND o.name = $n",
            ("$s", schema), ("$n", name));
        return rows.Count == 0 ? null : ((int)(long)rows[0][0]!, (string)rows[0][1]!, (string)rows[0][2]!, (string)rows[0][3]!);
    }

    public int NextObjectId() => (int)Math.Max(1000003L, (Scalar("SELECT MAX(object_id) FROM \"sys.objects\"") as long? ?? 0) + 1);

    /// <summary>Adds an object to sys.objects and to the catalog view of its kind.</summary>
    public void AddObject(int id, string name, int schemaId, int parentId, string type, params (string, object?)[] extras)
    {
        var now = Now();
        var (desc, view) = ObjectTypes[type];
        (string, object?)[] common = [("name", name), ("object_id", id), ("schema_id", schemaId), ("parent_object_id", parentId),
            ("type", type), ("type_desc", desc), ("create_date", now), ("modify_date", now)];
        Insert("objects", common);
        if (view != null) Insert(view, common.Concat(extras).ToArray());
    }

    /// <summary>Removes objects and every catalog row that belongs to them.</summary>
    public void DeleteObjects(IEnumerable<int> ids)
    {
        var list = string.Join(",", ids);
        if (list.Length == 0) return;
        foreach (var (view, spec) in CatalogViews)
        {
            if (spec.StartsWith("object_id ") || spec.Contains(", object_id ") || spec.StartsWith("name sysname, object_id"))
                Exec($"DELETE FROM {Q("sys." + view)} WHERE object_id IN ({list})");
        }
        Exec($"DELETE FROM \"sys.foreign_key_columns\" WHERE constraint_object_id IN ({list})");
        Exec($"DELETE FROM \"sys.sql_expression_dependencies\" WHERE referencing_id IN ({list})");
    }

    /// <summary>The columns of a user table, in column order.</summary>
    public TableMeta Table(int objectId)
    {
        var head = Rows("SELECT s.name, o.name FROM \"sys.objects\" o JOIN \"sys.schemas\" s ON s.schema_id = o.schema_id WHERE o.object_id = $i", ("$i", objectId))[0];
        var cols = Rows(@"SELECT c.column_id, c.name, c.system_type_id, c.user_type_id, c.max_length, c.precision, c.scale, c.is_nullable,
                c.is_identity, c.is_computed, i.seed_value, i.increment_value, d.definition
            FROM ""sys.columns"" c
            LEFT JOIN ""sys.identity_columns"" i ON i.object_id = c.object_id AND i.column_id = c.column_id
            LEFT JOIN ""sys.default_constraints"" d ON d.object_id = c.default_object_id
            WHERE c.object_id = $i ORDER BY c.column_id", ("$i", objectId))
            .Select(r => new ColumnMeta((int)(long)r[0]!, (string)r[1]!,
                TypeInfo.FromCatalog((byte)(long)r[2]!, (int)(long)r[3]!, (short)(long)r[4]!, (byte)(long)r[5]!, (byte)(long)r[6]!),
                (long)r[7]! != 0, (long)r[8]! != 0, (long)r[9]! != 0, r[10] as long? ?? 1, r[11] as long? ?? 1, r[12] as string))
            .ToList();
        return new TableMeta(objectId, (string)head[0]!, (string)head[1]!, cols);
    }

    /// <summary>The unique indexes of a table: index_id, name, whether a constraint, primary key, and key column ids.</summary>
    public List<(int IndexId, string Name, bool Constraint, bool Primary, List<int> Columns)> UniqueIndexes(int objectId) =>
        Rows("SELECT index_id, name, is_unique_constraint OR is_primary_key, is_primary_key FROM \"sys.indexes\" WHERE object_id = $i AND is_unique = 1 ORDER BY index_id", ("$i", objectId))
            .Select(r => ((int)(long)r[0]!, (string)r[1]!, (long)r[2]! != 0, (long)r[3]! != 0,
                Rows("SELECT column_id FROM \"sys.index_columns\" WHERE object_id = $i AND index_id = $x AND is_included_column = 0 ORDER BY key_ordinal",
                    ("$i", objectId), ("$x", r[0])).Select(c => (int)(long)c[0]!).ToList()))
            .ToList();

    // ---- storage statistics ----

    /// <summary>
    /// Recomputes sys.partitions and sys.allocation_units from the rows stored: the real row count and
    /// pages that follow the bytes of the rows (8 KB pages, 8096 bytes of rows each), with pages of
    /// their own for each nonclustered index and for large values.
    /// </summary>
    public void RefreshStorage()
    {
        Exec("DELETE FROM \"sys.partitions\"");
        Exec("DELETE FROM \"sys.allocation_units\"");
        foreach (var row in Rows("SELECT object_id FROM \"sys.tables\""))
        {
            var table = Table((int)(long)row[0]!);
            var cols = table.Columns.Where(c => !c.Computed).ToDictionary(c => c.Id);
            string Len(ColumnMeta c) => c.Type.IsUnicode ? $"2*length({Q(c.Name)})" : c.Type.IsText ? $"length(CAST({Q(c.Name)} AS BLOB))" : $"length({Q(c.Name)})";
            string InRow(ColumnMeta c) => !c.Type.IsVariable ? c.Type.FixedSize.ToString(Inv)
                : c.Type.IsLob ? $"IFNULL(CASE WHEN {Len(c)} > 8000 THEN 26 ELSE {Len(c)} + 2 END, 0)" : $"IFNULL({Len(c)} + 2, 0)";
            string Lob(ColumnMeta c) => $"IFNULL(CASE WHEN {Len(c)} > 8000 THEN {Len(c)} ELSE 0 END, 0)";
            var overhead = 10 + (cols.Count + 7) / 8;
            var indexes = Rows("SELECT index_id, type FROM \"sys.indexes\" WHERE object_id = $i ORDER BY index_id", ("$i", table.ObjectId))
                .Select(r => (Id: (int)(long)r[0]!, Type: (int)(long)r[1]!)).ToList();
            var keyCols = indexes.ToDictionary(x => x.Id, x => Rows("SELECT column_id FROM \"sys.index_columns\" WHERE object_id = $i AND index_id = $x", ("$i", table.ObjectId), ("$x", x.Id))
                .Select(r => (int)(long)r[0]!).Where(cols.ContainsKey).Select(id => cols[id]).ToList());
            var clustered = indexes.FirstOrDefault(x => x.Id == 1);
            var locator = clustered.Id == 1 && keyCols[1].Count > 0 ? string.Join(" + ", keyCols[1].Select(InRow)) : "8";
            var exprs = new List<string> { "COUNT(*)", $"TOTAL({overhead} + {(cols.Count == 0 ? "0" : string.Join(" + ", cols.Values.Select(InRow)))})" };
            var lobCols = cols.Values.Where(c => c.Type.IsLob).ToList();
            exprs.Add(lobCols.Count == 0 ? "0" : $"TOTAL({string.Join(" + ", lobCols.Select(Lob))})");
            foreach (var x in indexes.Where(x => x.Id > 1))
                exprs.Add($"TOTAL(9 + {locator}{string.Concat(keyCols[x.Id].Select(c => " + " + InRow(c)))})");
            var sums = Rows($"SELECT {string.Join(", ", exprs)} FROM {table.Store}")[0];
            var rows = (long)sums[0]!;
            int k = 3;
            foreach (var x in indexes)
            {
                var partition = table.ObjectId * 65536L + x.Id;
                Insert("partitions", ("partition_id", partition), ("object_id", table.ObjectId), ("index_id", x.Id), ("hobt_id", partition), ("rows", rows));
                if (x.Id <= 1)
                {
                    var dataPages = Pages(Convert.ToDouble(sums[1], Inv), 8096);
                    var upper = x.Id == 1 && dataPages > 1 ? Pages(dataPages * 16.0, 8096) : 0;
                    AddUnit(partition, 1, dataPages, upper);
                    if (lobCols.Count > 0) AddUnit(partition, 2, Pages(Convert.ToDouble(sums[2], Inv), 8040), 0);
                }
                else
                {
                    var leaf = Pages(Convert.ToDouble(sums[k++], Inv), 8096);
                    AddUnit(partition, 1, leaf, leaf > 1 ? Pages(leaf * 16.0, 8096) : 0);
                }
            }
        }
    }

    private static long Pages(double bytes, int perPage) => (long)Math.Ceiling(bytes / perPage);

    private void AddUnit(long partition, int type, long dataPages, long upperPages)
    {
        var used = dataPages == 0 ? 0 : dataPages + upperPages + 1;
        var total = used == 0 ? 0 : 1 + (used + 6) / 8 * 8;
        Insert("allocation_units", ("allocation_unit_id", partition * 4 + type), ("type", type),
            ("type_desc", type == 1 ? "IN_ROW_DATA" : "LOB_DATA"), ("container_id", partition),
            ("total_pages", total), ("used_pages", used), ("data_pages", dataPages));
    }

    public void Dispose() => Conn.Dispose();
}
