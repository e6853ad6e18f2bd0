/*
 * Reads one table's definition from the SQL Server catalog views and renders it as T-SQL text.
 * GenerateAsync resolves the table to an object id once, then runs each Get*Async query on that
 * same open connection, keyed by the id. Each query maps rows into small private row classes, and
 * these are grouped into the info objects that the Build* methods turn into text. The result
 * separates the CREATE TABLE (columns, primary key, unique and check constraints) from three
 * lists: CREATE INDEX statements, foreign-key ALTER TABLE statements, and ALTER TABLE statements
 * that add computed columns. Identifiers pass through Esc, while expressions read from the catalog
 * are copied into the text unchanged.
 */
using System.Text;
using System.Text.RegularExpressions;

using Dapper;

using Microsoft.Data.SqlClient;

using Serilog;

using SqlCopy.Configuration;

namespace SqlCopy.Services;

/// <summary>
/// Emits a name-agnostic CREATE TABLE plus post-data indexes and FK ALTER TABLE statements
/// that can be executed against any empty database on the target server to recreate a source
/// table's shape.
/// </summary>
public class TableDdlGenerator
{
    /// <summary>
    /// Created in the constructor from the same settings used to build the connection string below.
    /// Supplies the column list that GenerateAsync checks and BuildCreateTable renders.
    /// </summary>
    private readonly ColumnMetadataService _columns;
    private readonly string _connectionString;

    /// <summary>
    /// Computed columns whose definition contains a function call (e.g. <c>dbo.f(x)</c>) may
    /// reference objects created after the table — defer those via post-data ALTER, same
    /// treatment we give indexes and FKs.
    /// </summary>
    private static bool IsDeferredComputed(ColumnInfo col)
    {
        // Needs a computed column with non-empty definition text. The regex then looks for a
        // two-part name followed by an opening parenthesis. For example, ([dbo].[f]([x])) matches
        // on "[dbo].[f](" and is deferred. ([a]+[b]) and (upper([x])) contain no dotted name
        // before a "(", so they stay inline in the CREATE TABLE.
        return col.IsComputed && !string.IsNullOrEmpty(col.ComputedDefinition)
               && DeferredCallPattern.IsMatch(col.ComputedDefinition);
    }

    /// <summary>
    /// Placed below the method that reads it, which is harmless: static field initializers run
    /// before any static method of the class executes.
    /// </summary>
    private static readonly Regex DeferredCallPattern =
        new(@"\[?\w+\]?\.\[?\w+\]?\s*\(", RegexOptions.Compiled);

    /// <summary>
    /// Stores only configuration and opens no connection. Each public method opens and disposes its
    /// own SqlConnection.
    /// </summary>
    public TableDdlGenerator(ConnectionSettings settings)
    {
        _columns = new ColumnMetadataService(settings);
        _connectionString = ConnectionFactory.BuildConnectionString(settings);
    }

    /// <summary>
    /// Throws InvalidOperationException when the name does not resolve or the table yields no
    /// columns. Otherwise it always returns a bundle, even for temporal or memory-optimized tables,
    /// whose special options are reported as warnings rather than emitted.
    /// </summary>
    public async Task<TableDdlBundle> GenerateAsync(string schema, string tableName, CancellationToken cancellationToken = default)
    {
        // Doubling "]" keeps names that contain it parseable by OBJECT_ID. For example, schema dbo
        // and table a]b become [dbo].[a]]b].
        var fullName = $"[{Esc(schema)}].[{Esc(tableName)}]";
        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync(cancellationToken);

        // The LEFT JOIN to sys.indexes with index_id <= 1 picks the heap (0) or clustered index
        // (1) row, which holds the table's data space. If no data space name is found, ISNULL
        // falls back to 'PRIMARY'.
        var meta = await conn.QueryFirstOrDefaultAsync<TableMeta>(@"SELECT t.object_id AS ObjectId, t.temporal_type AS TemporalType,
       t.is_memory_optimized AS IsMemoryOptimized,
       ISNULL(ds.name, 'PRIMARY') AS FileGroupName,
       t.lock_escalation_desc AS LockEscalation
FROM sys.tables t
LEFT JOIN sys.indexes i ON i.object_id = t.object_id AND i.index_id <= 1
LEFT JOIN sys.data_spaces ds ON ds.data_space_id = i.data_space_id
WHERE t.object_id = OBJECT_ID(@fullName)", new { fullName });
        // OBJECT_ID returns NULL for a name that does not resolve, and sys.tables only holds
        // tables, so both cases leave no row here.
        if (meta == null)
            throw new InvalidOperationException($"Table {fullName} not found");

        var warnings = new List<string>();
        // Any non-zero temporal_type triggers this warning, and the table is still generated
        // without versioning clauses.
        if (meta.TemporalType != 0) // 0 = non-temporal
            warnings.Add($"{fullName}: temporal table (system-versioned) — emitting plain CREATE TABLE only");
        if (meta.IsMemoryOptimized)
            warnings.Add($"{fullName}: memory-optimized — emitting plain CREATE TABLE only");
        // Warnings are both logged here and returned in the bundle, so callers see them without
        // reading the log.
        foreach (var w in warnings) Log.Warning(w);

        var columns = await _columns.GetColumnsAsync(schema, tableName, cancellationToken);
        if (columns.Count == 0)
            throw new InvalidOperationException($"Table {fullName} has no columns");

        // These run one after another because a single SqlConnection cannot run overlapping
        // commands. Every later query depends on meta.ObjectId from the first lookup.
        var pk = await GetPrimaryKeyAsync(conn, meta.ObjectId);
        var uniqueConstraints = await GetUniqueConstraintsAsync(conn, meta.ObjectId);
        var checks = await GetCheckConstraintsAsync(conn, meta.ObjectId);
        var indexes = await GetIndexesAsync(conn, meta.ObjectId);
        var fks = await GetForeignKeysAsync(conn, meta.ObjectId);

        // BuildCreateTable fills this list as a side effect, so it must exist before the call. It
        // ends up in DeferredComputedColumnScripts.
        var deferredScripts = new List<string>();
        var createTable = BuildCreateTable(schema, tableName, columns, pk, uniqueConstraints,
                                           checks, meta.FileGroupName, deferredScripts);
        // When the table has no primary key, pk?.IndexId is null and no index is skipped on that
        // basis.
        var indexScripts = BuildIndexScripts(schema, tableName, indexes, pk?.IndexId, uniqueConstraints);
        var fkScripts = BuildForeignKeyScripts(schema, tableName, fks);

        return new TableDdlBundle
        {
            Schema = schema,
            TableName = tableName,
            ObjectId = meta.ObjectId,
            CreateTable = createTable,
            IndexScripts = indexScripts,
            ForeignKeyScripts = fkScripts,
            DeferredComputedColumnScripts = deferredScripts,
            Warnings = warnings
        };
    }

    /// <summary>
    /// is_ms_shipped = 0 drops tables that ship with the server. Rows come back sorted by schema,
    /// then by table name.
    /// </summary>
    public async Task<List<TableInfo>> ListTablesAsync(CancellationToken cancellationToken = default)
    {
        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync(cancellationToken);
        var rows = await conn.QueryAsync<TableInfo>(@"SELECT s.name AS [Schema], t.name AS [Name], t.object_id AS [ObjectId]
FROM sys.tables t
INNER JOIN sys.schemas s ON t.schema_id = s.schema_id
WHERE t.is_ms_shipped = 0
ORDER BY s.name, t.name");
        return rows.ToList();
    }

    /// <summary>
    /// Clause order is kept-inline columns, then primary key, then unique constraints, then check
    /// constraints. Joining the parts with commas avoids a trailing comma after the last one.
    /// </summary>
    private static string BuildCreateTable(string schema, string table,
        List<ColumnInfo> columns,
        PrimaryKeyInfo? pk,
        List<UniqueConstraintInfo> uniqueConstraints,
        List<CheckConstraintInfo> checks,
        string fileGroup,
        List<string> deferredScripts)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"CREATE TABLE [{Esc(schema)}].[{Esc(table)}] (");

        var parts = new List<string>();
        foreach (var col in columns)
        {
            // A deferred column is left out of the CREATE TABLE and added later by ALTER TABLE
            // ADD. In the rebuilt table it therefore sits after every inline column, whatever its
            // source position.
            if (IsDeferredComputed(col))
            {
                deferredScripts.Add(BuildAlterAddComputed(schema, table, col));
                continue;
            }
            parts.Add("    " + BuildColumnDefinition(col));
        }

        if (pk != null)
            parts.Add("    " + BuildPrimaryKeyClause(pk));

        foreach (var uq in uniqueConstraints)
            parts.Add("    " + BuildUniqueClause(uq));

        foreach (var ck in checks)
            parts.Add("    " + BuildCheckClause(ck));

        // The parts are joined with a literal "\n" while AppendLine uses the platform newline. SQL
        // Server treats either as whitespace.
        sb.AppendLine(string.Join(",\n", parts));
        sb.Append(") ");

        // An empty name or PRIMARY in any letter case gives ON [PRIMARY]. Any other name is
        // bracket-quoted, so FG_Data gives ON [FG_Data].
        if (!string.IsNullOrEmpty(fileGroup) && !string.Equals(fileGroup, "PRIMARY", StringComparison.OrdinalIgnoreCase))
            sb.Append($"ON [{Esc(fileGroup)}]");
        else
            sb.Append("ON [PRIMARY]");

        sb.AppendLine(";");
        return sb.ToString();
    }

    /// <summary>
    /// Computed columns return early with only AS, PERSISTED and NOT NULL. Type, collation,
    /// identity and default apply only to ordinary columns.
    /// </summary>
    private static string BuildColumnDefinition(ColumnInfo col)
    {
        var sb = new StringBuilder();
        sb.Append($"[{Esc(col.Name)}] ");

        if (col.IsComputed && !string.IsNullOrEmpty(col.ComputedDefinition))
        {
            sb.Append($"AS {col.ComputedDefinition}");
            // IsPersisted is nullable and compared with true, so null counts as not persisted. NOT
            // NULL is added only after PERSISTED, the one place T-SQL accepts it on a computed
            // column.
            if (col.IsPersisted == true)
            {
                sb.Append(" PERSISTED");
                if (!col.IsNullable)
                    sb.Append(" NOT NULL");
            }
            return sb.ToString();
        }

        sb.Append(TypeFormatter.Format(col));

        // COLLATE is written only for the six character types matched by IsTextType. Any other
        // type gets none, even when a collation name is present.
        if (!string.IsNullOrEmpty(col.CollationName) && IsTextType(col.TypeName))
            sb.Append($" COLLATE {col.CollationName}");

        // A missing seed or increment falls back to 1. Seed 1000 with increment 5 renders
        // IDENTITY(1000,5); both null render IDENTITY(1,1).
        if (col.IsIdentity)
            sb.Append($" IDENTITY({col.IdentitySeed ?? 1},{col.IdentityIncrement ?? 1})");

        // Rowversion columns get neither NULL nor NOT NULL.
        if (!col.IsRowVersion)
            sb.Append(col.IsNullable ? " NULL" : " NOT NULL");

        if (!col.IsComputed && !string.IsNullOrEmpty(col.DefaultDefinition))
        {
            // Keeping the source constraint name gives the target the same default-constraint
            // name. Without a name, only DEFAULT is written and the server names the constraint
            // itself.
            if (!string.IsNullOrEmpty(col.DefaultConstraintName))
                sb.Append($" CONSTRAINT [{Esc(col.DefaultConstraintName)}]");
            sb.Append($" DEFAULT {col.DefaultDefinition}");
        }

        return sb.ToString();
    }

    /// <summary>
    /// The match is exact and case-sensitive against lowercase type names.
    /// </summary>
    private static bool IsTextType(string typeName) =>
        typeName is "char" or "nchar" or "varchar" or "nvarchar" or "text" or "ntext";

    /// <summary>
    /// Produces the same AS / PERSISTED / NOT NULL text as the computed branch of
    /// BuildColumnDefinition, wrapped in a standalone ALTER TABLE statement.
    /// </summary>
    private static string BuildAlterAddComputed(string schema, string table, ColumnInfo col)
    {
        var sb = new StringBuilder();
        sb.Append($"ALTER TABLE [{Esc(schema)}].[{Esc(table)}] ADD [{Esc(col.Name)}] AS {col.ComputedDefinition}");
        if (col.IsPersisted == true)
        {
            sb.Append(" PERSISTED");
            if (!col.IsNullable) sb.Append(" NOT NULL");
        }
        sb.Append(';');
        return sb.ToString();
    }

    /// <summary>
    /// Columns arrive in key_ordinal order from GetPrimaryKeyAsync. CLUSTERED or NONCLUSTERED is
    /// always spelled out, so the target does not fall back to its default. Example: clustered
    /// PK_Orders on Id ascending gives CONSTRAINT [PK_Orders] PRIMARY KEY CLUSTERED ([Id] ASC).
    /// </summary>
    private static string BuildPrimaryKeyClause(PrimaryKeyInfo pk)
    {
        var clustered = pk.IsClustered ? "CLUSTERED" : "NONCLUSTERED";
        var cols = string.Join(", ", pk.Columns.Select(c => "[" + Esc(c.Name) + "] " + (c.IsDescending ? "DESC" : "ASC")));
        return $"CONSTRAINT [{Esc(pk.Name)}] PRIMARY KEY {clustered} ({cols})";
    }

    /// <summary>
    /// Same shape as the primary key clause, for each unique constraint, so its backing index is
    /// created with the table.
    /// </summary>
    private static string BuildUniqueClause(UniqueConstraintInfo uq)
    {
        var clustered = uq.IsClustered ? "CLUSTERED" : "NONCLUSTERED";
        var cols = string.Join(", ", uq.Columns.Select(c => "[" + Esc(c.Name) + "] " + (c.IsDescending ? "DESC" : "ASC")));
        return $"CONSTRAINT [{Esc(uq.Name)}] UNIQUE {clustered} ({cols})";
    }

    private static string BuildCheckClause(CheckConstraintInfo ck)
    {
        // The catalog's definition is appended unchanged, so it must already be the parenthesized
        // expression CHECK requires, such as ([Qty]>(0)).
        return $"CONSTRAINT [{Esc(ck.Name)}] CHECK {ck.Definition}";
    }

    private static List<string> BuildIndexScripts(string schema, string table,
        List<IndexInfo> indexes, int? pkIndexId, List<UniqueConstraintInfo> uqs)
    {
        // Indexes that back unique constraints were already declared inline by BuildUniqueClause.
        // Their ids are collected so they are not created a second time.
        var uqIndexIds = uqs.Select(u => u.IndexId).ToHashSet();
        var scripts = new List<string>();

        foreach (var idx in indexes)
        {
            // The primary key index is excluded both by its flag and by id. Either test alone is
            // enough to skip it.
            if (idx.IsPrimaryKey) continue;
            if (pkIndexId.HasValue && idx.IndexId == pkIndexId.Value) continue;
            if (uqIndexIds.Contains(idx.IndexId)) continue;
            // Hypothetical indexes hold no data and are not recreated.
            if (idx.IsHypothetical) continue;
            if (idx.Type == 0) continue; // heap

            var sb = new StringBuilder();
            sb.Append("CREATE ");
            // Example: unique nonclustered IX_A on key A with B included renders CREATE UNIQUE
            // NONCLUSTERED INDEX [IX_A] ON [dbo].[T] ([A] ASC) INCLUDE ([B]). A clustered
            // columnstore CCI renders CREATE CLUSTERED COLUMNSTORE INDEX [CCI] ON [dbo].[T].
            if (idx.IsUnique) sb.Append("UNIQUE ");
            if (idx.IsClustered) sb.Append("CLUSTERED ");
            else sb.Append("NONCLUSTERED ");
            if (idx.IsColumnStore)
                sb.Append("COLUMNSTORE INDEX ");
            else
                sb.Append("INDEX ");

            sb.Append($"[{Esc(idx.Name)}] ON [{Esc(schema)}].[{Esc(table)}]");
            // A columnstore index keeps its columns as included ones and takes them with no ASC or
            // DESC and no INCLUDE; a clustered one covers the whole table and names none.
            if (idx.IsColumnStore)
            {
                if (!idx.IsClustered)
                    sb.Append(" (" + string.Join(", ", idx.KeyColumns.Concat(idx.IncludedColumns).Select(c => "[" + Esc(c.Name) + "]")) + ")");
            }
            else
            {
                sb.Append(" (");
                sb.Append(string.Join(", ", idx.KeyColumns.Select(c => "[" + Esc(c.Name) + "] " + (c.IsDescending ? "DESC" : "ASC"))));
                sb.Append(')');

                // An INCLUDE clause is written only when the index has included columns.
                if (idx.IncludedColumns.Count > 0)
                {
                    sb.Append(" INCLUDE (");
                    sb.Append(string.Join(", ", idx.IncludedColumns.Select(c => "[" + Esc(c.Name) + "]")));
                    sb.Append(')');
                }
            }

            // The filter text is appended unchanged after WHERE, as read from the catalog.
            if (!string.IsNullOrEmpty(idx.FilterDefinition))
                sb.Append($" WHERE {idx.FilterDefinition}");

            sb.Append(';');
            scripts.Add(sb.ToString());
        }
        return scripts;
    }

    /// <summary>
    /// Emits one ALTER TABLE per foreign key. Child and referenced column lists are built from the
    /// same ordered pairs, so position n in one matches position n in the other.
    /// </summary>
    private static List<string> BuildForeignKeyScripts(string schema, string table, List<ForeignKeyInfo> fks)
    {
        var scripts = new List<string>();
        foreach (var fk in fks)
        {
            var cols = string.Join(", ", fk.Columns.Select(c => "[" + Esc(c.ChildColumn) + "]"));
            var parentCols = string.Join(", ", fk.Columns.Select(c => "[" + Esc(c.ParentColumn) + "]"));

            var sb = new StringBuilder();
            sb.Append($"ALTER TABLE [{Esc(schema)}].[{Esc(table)}] ");
            sb.Append($"ADD CONSTRAINT [{Esc(fk.Name)}] FOREIGN KEY ({cols}) ");
            sb.Append($"REFERENCES [{Esc(fk.ParentSchema)}].[{Esc(fk.ParentTable)}] ({parentCols})");
            // NO_ACTION is the T-SQL default and is omitted. Other values have "_" turned into a
            // space, so SET_NULL becomes ON DELETE SET NULL, while CASCADE passes through
            // unchanged.
            if (!string.IsNullOrEmpty(fk.OnDeleteAction) && fk.OnDeleteAction != "NO_ACTION")
                sb.Append($" ON DELETE {fk.OnDeleteAction.Replace('_', ' ')}");
            if (!string.IsNullOrEmpty(fk.OnUpdateAction) && fk.OnUpdateAction != "NO_ACTION")
                sb.Append($" ON UPDATE {fk.OnUpdateAction.Replace('_', ' ')}");
            if (fk.IsNotForReplication) sb.Append(" NOT FOR REPLICATION");
            sb.Append(';');
            scripts.Add(sb.ToString());
        }
        return scripts;
    }

    /// <summary>
    /// Dapper fills these properties by the column aliases in GenerateAsync's query.
    /// </summary>
    private class TableMeta
    {
        public int ObjectId { get; set; }
        public int TemporalType { get; set; }
        public bool IsMemoryOptimized { get; set; }
        public string FileGroupName { get; set; } = "PRIMARY";
        public string? LockEscalation { get; set; }
    }

    /// <summary>
    /// Returns one row per key column (included columns are filtered out), ordered by key_ordinal.
    /// Name, index id and clustering come from the first row, since they repeat on every row. Index
    /// type 1 is clustered. Returns null when the table has no primary key.
    /// </summary>
    private static async Task<PrimaryKeyInfo?> GetPrimaryKeyAsync(SqlConnection conn, int objectId)
    {
        var rows = (await conn.QueryAsync<PkRow>(@"SELECT
    kc.name AS [Name],
    i.index_id AS [IndexId],
    i.type AS [Type],
    c.name AS [ColumnName],
    ic.is_descending_key AS [IsDescending],
    ic.key_ordinal AS [KeyOrdinal]
FROM sys.key_constraints kc
INNER JOIN sys.indexes i ON kc.parent_object_id = i.object_id AND kc.unique_index_id = i.index_id
INNER JOIN sys.index_columns ic ON i.object_id = ic.object_id AND i.index_id = ic.index_id
INNER JOIN sys.columns c ON ic.object_id = c.object_id AND ic.column_id = c.column_id
WHERE kc.type = 'PK' AND kc.parent_object_id = @objectId AND ic.is_included_column = 0
ORDER BY ic.key_ordinal", new { objectId })).ToList();

        if (rows.Count == 0) return null;
        return new PrimaryKeyInfo
        {
            Name = rows[0].Name,
            IndexId = rows[0].IndexId,
            IsClustered = rows[0].Type == 1,
            Columns = rows.Select(r => new IndexColumn { Name = r.ColumnName, IsDescending = r.IsDescending }).ToList()
        };
    }

    /// <summary>
    /// Shared by the primary-key and unique-constraint queries. The byte properties receive tinyint
    /// catalog columns.
    /// </summary>
    private class PkRow
    {
        public string Name { get; set; } = string.Empty;
        public int IndexId { get; set; }
        public byte Type { get; set; }
        public string ColumnName { get; set; } = string.Empty;
        public bool IsDescending { get; set; }
        public byte KeyOrdinal { get; set; }
    }

    private static async Task<List<UniqueConstraintInfo>> GetUniqueConstraintsAsync(SqlConnection conn, int objectId)
    {
        var rows = (await conn.QueryAsync<PkRow>(@"SELECT
    kc.name AS [Name],
    i.index_id AS [IndexId],
    i.type AS [Type],
    c.name AS [ColumnName],
    ic.is_descending_key AS [IsDescending],
    ic.key_ordinal AS [KeyOrdinal]
FROM sys.key_constraints kc
INNER JOIN sys.indexes i ON kc.parent_object_id = i.object_id AND kc.unique_index_id = i.index_id
INNER JOIN sys.index_columns ic ON i.object_id = ic.object_id AND i.index_id = ic.index_id
INNER JOIN sys.columns c ON ic.object_id = c.object_id AND ic.column_id = c.column_id
WHERE kc.type = 'UQ' AND kc.parent_object_id = @objectId AND ic.is_included_column = 0
ORDER BY kc.name, ic.key_ordinal", new { objectId })).ToList();

        // Ordering by name, then key_ordinal, keeps each constraint's columns contiguous and in
        // key order, and GroupBy preserves that order inside every group. Constraint-level fields
        // come from the first row of each group.
        return rows.GroupBy(r => r.Name).Select(g => new UniqueConstraintInfo
        {
            Name = g.Key,
            IndexId = g.First().IndexId,
            IsClustered = g.First().Type == 1,
            Columns = g.Select(r => new IndexColumn { Name = r.ColumnName, IsDescending = r.IsDescending }).ToList()
        }).ToList();
    }

    private static async Task<List<CheckConstraintInfo>> GetCheckConstraintsAsync(SqlConnection conn, int objectId)
    {
        // parent_column_id = 0 keeps the table-level checks. The column-level checks follow them:
        // CREATE TABLE declares those at table level too, which holds the same rule.
        var checks = (await conn.QueryAsync<CheckConstraintInfo>(@"SELECT name AS [Name], definition AS [Definition], is_not_for_replication AS [IsNotForReplication]
FROM sys.check_constraints
WHERE parent_object_id = @objectId AND parent_column_id = 0", new { objectId })).ToList();
        checks.AddRange(await conn.QueryAsync<CheckConstraintInfo>(@"SELECT name AS [Name], definition AS [Definition], is_not_for_replication AS [IsNotForReplication]
FROM sys.check_constraints
WHERE parent_object_id = @objectId AND parent_column_id <> 0", new { objectId }));
        return checks;
    }

    private class IndexRow
    {
        public int IndexId { get; set; }
        public string? Name { get; set; }
        public byte Type { get; set; }
        public bool IsUnique { get; set; }
        public bool IsPrimaryKey { get; set; }
        public bool IsUniqueConstraint { get; set; }
        public bool IsHypothetical { get; set; }
        public string? FilterDefinition { get; set; }
    }

    private class IndexColRow
    {
        public int IndexId { get; set; }
        public string ColumnName { get; set; } = string.Empty;
        public bool IsDescending { get; set; }
        public bool IsIncluded { get; set; }
        public byte KeyOrdinal { get; set; }
    }

    /// <summary>
    /// Runs two queries: index headers, where type &gt; 0 leaves out the heap entry, and all index
    /// columns for the table. Columns are grouped by index id into a dictionary. An index with no
    /// column rows gets empty key and included lists.
    /// </summary>
    private static async Task<List<IndexInfo>> GetIndexesAsync(SqlConnection conn, int objectId)
    {
        var indexes = (await conn.QueryAsync<IndexRow>(@"SELECT
    i.index_id AS [IndexId],
    i.name AS [Name],
    i.type AS [Type],
    i.is_unique AS [IsUnique],
    i.is_primary_key AS [IsPrimaryKey],
    i.is_unique_constraint AS [IsUniqueConstraint],
    i.is_hypothetical AS [IsHypothetical],
    i.filter_definition AS [FilterDefinition]
FROM sys.indexes i
WHERE i.object_id = @objectId AND i.type > 0", new { objectId })).ToList();

        var columns = (await conn.QueryAsync<IndexColRow>(@"SELECT
    ic.index_id AS [IndexId],
    c.name AS [ColumnName],
    ic.is_descending_key AS [IsDescending],
    ic.is_included_column AS [IsIncluded],
    ic.key_ordinal AS [KeyOrdinal]
FROM sys.index_columns ic
INNER JOIN sys.columns c ON ic.object_id = c.object_id AND ic.column_id = c.column_id
WHERE ic.object_id = @objectId
ORDER BY ic.index_id, ic.is_included_column, ic.key_ordinal", new { objectId })).ToList();

        var byIndex = columns.GroupBy(c => c.IndexId).ToDictionary(g => g.Key, g => g.ToList());

        // Type 1 and 5 count as clustered, and 5 and 6 as columnstore. So type 2 is nonclustered
        // rowstore, 5 clustered columnstore, and 6 nonclustered columnstore.
        return indexes.Select(i => new IndexInfo
        {
            IndexId = i.IndexId,
            Name = i.Name ?? string.Empty,
            Type = i.Type,
            IsUnique = i.IsUnique,
            IsClustered = i.Type is 1 or 5,
            IsColumnStore = i.Type is 5 or 6,
            IsPrimaryKey = i.IsPrimaryKey,
            IsUniqueConstraint = i.IsUniqueConstraint,
            IsHypothetical = i.IsHypothetical,
            FilterDefinition = i.FilterDefinition,
            KeyColumns = byIndex.GetValueOrDefault(i.IndexId, new())
                .Where(c => !c.IsIncluded)
                .Select(c => new IndexColumn { Name = c.ColumnName, IsDescending = c.IsDescending })
                .ToList(),
            IncludedColumns = byIndex.GetValueOrDefault(i.IndexId, new())
                .Where(c => c.IsIncluded)
                .Select(c => new IndexColumn { Name = c.ColumnName, IsDescending = c.IsDescending })
                .ToList()
        }).ToList();
    }

    /// <summary>
    /// One row per column pair of a foreign key. The constraint-level fields repeat on every row of
    /// the same key.
    /// </summary>
    private class FkRow
    {
        public string Name { get; set; } = string.Empty;
        public string OnDeleteAction { get; set; } = string.Empty;
        public string OnUpdateAction { get; set; } = string.Empty;
        public bool IsNotForReplication { get; set; }
        public string ParentSchema { get; set; } = string.Empty;
        public string ParentTable { get; set; } = string.Empty;
        public string ChildColumn { get; set; } = string.Empty;
        public string ParentColumn { get; set; } = string.Empty;
        public int ColumnOrdinal { get; set; }
    }

    private static async Task<List<ForeignKeyInfo>> GetForeignKeysAsync(SqlConnection conn, int objectId)
    {
        // The properties named ParentSchema, ParentTable and ParentColumn come from the referenced
        // table (referenced_object_id). ChildColumn comes from this table's own column.
        var rows = (await conn.QueryAsync<FkRow>(@"SELECT
    fk.name AS [Name],
    fk.delete_referential_action_desc AS [OnDeleteAction],
    fk.update_referential_action_desc AS [OnUpdateAction],
    fk.is_not_for_replication AS [IsNotForReplication],
    ps.name AS [ParentSchema],
    pt.name AS [ParentTable],
    cc.name AS [ChildColumn],
    pc.name AS [ParentColumn],
    fkc.constraint_column_id AS [ColumnOrdinal]
FROM sys.foreign_keys fk
INNER JOIN sys.foreign_key_columns fkc ON fk.object_id = fkc.constraint_object_id
INNER JOIN sys.tables pt ON fk.referenced_object_id = pt.object_id
INNER JOIN sys.schemas ps ON pt.schema_id = ps.schema_id
INNER JOIN sys.columns pc ON fkc.referenced_object_id = pc.object_id AND fkc.referenced_column_id = pc.column_id
INNER JOIN sys.columns cc ON fkc.parent_object_id = cc.object_id AND fkc.parent_column_id = cc.column_id
WHERE fk.parent_object_id = @objectId
ORDER BY fk.name, fkc.constraint_column_id", new { objectId })).ToList();

        // Grouping by name is safe for one table's keys because constraint names are unique within
        // a schema. Ordering by constraint_column_id keeps every child column paired with its
        // referenced column.
        return rows.GroupBy(r => r.Name).Select(g => new ForeignKeyInfo
        {
            Name = g.Key,
            ParentSchema = g.First().ParentSchema,
            ParentTable = g.First().ParentTable,
            OnDeleteAction = g.First().OnDeleteAction,
            OnUpdateAction = g.First().OnUpdateAction,
            IsNotForReplication = g.First().IsNotForReplication,
            Columns = g.Select(r => new ForeignKeyColumn { ChildColumn = r.ChildColumn, ParentColumn = r.ParentColumn }).ToList()
        }).ToList();
    }

    /// <summary>
    /// Only "]" needs doubling inside bracket quotes, so a]b becomes a]]b and "[" is left alone. A
    /// null identifier throws NullReferenceException.
    /// </summary>
    private static string Esc(string identifier) => identifier.Replace("]", "]]");
}
