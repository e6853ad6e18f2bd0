using Dapper;
using Microsoft.Data.SqlClient;
using Serilog;
using SqlCopy.Configuration;

namespace SqlCopy.Services;

/// <summary>
/// Orders tables by their foreign keys (sys.foreign_keys), parents before children.
/// </summary>
public class DependencyResolver
{
    private sealed class FkRow
    {
        public string ChildSchema { get; set; } = string.Empty;
        public string ChildTable { get; set; } = string.Empty;
        public string ParentSchema { get; set; } = string.Empty;
        public string ParentTable { get; set; } = string.Empty;
    }

    private readonly string _connectionString;

    public DependencyResolver(ConnectionSettings settings)
    {
        _connectionString = ConnectionFactory.BuildConnectionString(settings);
    }

    /// <summary>
    /// The given names, as given, with every FK parent before its children; names are
    /// "schema.table", "[schema].[table]" or "table" (schema dbo).
    /// </summary>
    public async Task<List<string>> GetTableOrderAsync(IReadOnlyList<string> tableNames, CancellationToken cancellationToken = default)
    {
        var levels = await GetTableLevelsAsync(tableNames, cancellationToken);
        return levels.SelectMany(level => level).ToList();
    }

    /// <summary>
    /// Tiers of the given names: tier 0 has no FK parent among them, tier N only parents in lower
    /// tiers. Self-references are ignored; tables left in a cycle form one last tier. Within a tier
    /// the input order is kept, and a name given twice appears once.
    /// </summary>
    public async Task<List<List<string>>> GetTableLevelsAsync(IReadOnlyList<string> tableNames, CancellationToken cancellationToken = default)
    {
        // Key (normalized "schema.table") -> name as given; the first spelling wins.
        var byKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var order = new List<string>();
        foreach (var name in tableNames)
        {
            var key = Key(name);
            if (byKey.TryAdd(key, name)) order.Add(key);
        }
        if (order.Count == 0) return new List<List<string>>();

        var parents = order.ToDictionary(k => k, _ => new HashSet<string>(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
        foreach (var fk in await GetForeignKeysAsync(cancellationToken))
        {
            var child = $"{fk.ChildSchema}.{fk.ChildTable}";
            var parent = $"{fk.ParentSchema}.{fk.ParentTable}";
            if (string.Equals(child, parent, StringComparison.OrdinalIgnoreCase)) continue;
            if (parents.TryGetValue(child, out var set) && byKey.ContainsKey(parent))
                set.Add(parent);
        }

        var levels = new List<List<string>>();
        var placed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var remaining = order;
        while (remaining.Count > 0)
        {
            var level = remaining.Where(k => parents[k].All(placed.Contains)).ToList();
            if (level.Count == 0)
            {
                Log.Warning("Foreign-key cycle among {Count} tables; they form the last tier: {Tables}",
                    remaining.Count, string.Join(", ", remaining.Select(k => byKey[k])));
                level = remaining;
            }
            levels.Add(level.Select(k => byKey[k]).ToList());
            placed.UnionWith(level);
            remaining = remaining.Where(k => !placed.Contains(k)).ToList();
        }
        return levels;
    }

    private static string Key(string name)
    {
        var (schema, table) = TableEntry.Split(name);
        return $"{schema}.{table}";
    }

    private async Task<List<FkRow>> GetForeignKeysAsync(CancellationToken cancellationToken)
    {
        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync(cancellationToken);

        const string sql = """
            SELECT DISTINCT
                cs.name AS ChildSchema,
                ct.name AS ChildTable,
                ps.name AS ParentSchema,
                pt.name AS ParentTable
            FROM sys.foreign_keys fk
            INNER JOIN sys.tables ct ON ct.object_id = fk.parent_object_id
            INNER JOIN sys.schemas cs ON cs.schema_id = ct.schema_id
            INNER JOIN sys.tables pt ON pt.object_id = fk.referenced_object_id
            INNER JOIN sys.schemas ps ON ps.schema_id = pt.schema_id
            """;
        var rows = await conn.QueryAsync<FkRow>(new CommandDefinition(sql, cancellationToken: cancellationToken));
        return rows.ToList();
    }
}
