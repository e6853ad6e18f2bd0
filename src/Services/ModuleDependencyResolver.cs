/*
 * Orders SQL modules so each comes after the modules it references, using the rows in
 * sys.sql_expression_dependencies. OrderAsync loads those rows through
 * GetExpressionDependenciesAsync, keeps only edges between modules in the given set, and sorts
 * them with Kahn's algorithm. Modules caught in cycles are appended at the end in input order. If
 * the query fails there are no edges, and every module is emitted unconstrained.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Serilog;
using SqlCopy.Configuration;

namespace SqlCopy.Services;

public class ModuleDependencyResolver
{
    private sealed class DependencyRow
    {
        public int ChildId { get; set; }
        /// <summary>
        /// Null when the query's string concatenation meets a NULL part.
        /// </summary>
        public string? ParentFullName { get; set; }
    }

    private readonly string _connectionString;

    public ModuleDependencyResolver(ConnectionSettings settings)
    {
        _connectionString = ConnectionFactory.BuildConnectionString(settings);
    }

    public async Task<List<ModuleDefinition>> OrderAsync(IEnumerable<ModuleDefinition> modules, CancellationToken cancellationToken = default)
    {
        var moduleList = modules.ToList();
        // An empty input is returned as is, without querying the server.
        if (moduleList.Count == 0) return moduleList;

        // ToDictionary throws on a duplicate ObjectId, so ids must be unique within the set.
        var byId = moduleList.ToDictionary(m => m.ObjectId);
        // A lookup is used because several modules can share a full name under case-insensitive
        // comparison. A name that is not in the set yields an empty sequence.
        var byFullName = moduleList.ToLookup(m => m.FullName, StringComparer.OrdinalIgnoreCase);

        var deps = await GetExpressionDependenciesAsync(cancellationToken);

        // parent -> dependent children within the module set, plus indegree per child
        var parentsOf = new Dictionary<int, HashSet<int>>();
        var indegree = new Dictionary<int, int>();
        foreach (var m in moduleList)
        {
            parentsOf[m.ObjectId] = new HashSet<int>();
            indegree[m.ObjectId] = 0;
        }

        foreach (var (childId, parentFullName) in deps)
        {
            // Referencing objects outside the set are skipped. References to non-modules such as
            // tables find no entry in byFullName, so only module-to-module edges remain.
            if (!byId.ContainsKey(childId)) continue;
            foreach (var candidateParent in byFullName[parentFullName].ToList())
            {
                // A self-reference, such as a recursive procedure, would keep the module's
                // indegree above zero and leave it out of the sort.
                if (candidateParent.ObjectId == childId) continue;
                // Add returns false for an edge already stored, so a repeated row does not raise
                // indegree twice. Example: view dbo.A referencing dbo.B gives parentsOf[B] = {A}
                // and indegree[A] = 1.
                if (parentsOf[candidateParent.ObjectId].Add(childId))
                {
                    indegree[childId]++;
                }
            }
        }

        // Kahn's algorithm
        var queue = new Queue<int>();
        foreach (var (moduleId, degree) in indegree)
        {
            if (degree == 0) queue.Enqueue(moduleId);
        }

        var ordered = new List<ModuleDefinition>();
        // Continuing the example, B starts in the queue and is emitted first. That drops A's
        // indegree to 0 and enqueues it, so the order is B then A.
        while (queue.Count > 0)
        {
            var id = queue.Dequeue();
            ordered.Add(byId[id]);
            foreach (var child in parentsOf[id])
            {
                indegree[child]--;
                if (indegree[child] == 0) queue.Enqueue(child);
            }
        }

        // Nodes in a cycle never reach indegree 0. Appending them keeps every input module in the
        // result.
        if (ordered.Count < moduleList.Count)
        {
            var remaining = moduleList.Where(m => !ordered.Contains(m)).ToList();
            Log.Warning("Circular or late-binding module dependencies for {Count} modules; will rely on retry-on-error pass", remaining.Count);
            ordered.AddRange(remaining);
        }

        return ordered;
    }

    private async Task<List<(int ChildId, string ParentFullName)>> GetExpressionDependenciesAsync(CancellationToken cancellationToken)
    {
        var deps = new List<(int, string)>();
        try
        {
            await using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync(cancellationToken);

            // An unqualified reference has a NULL referenced_schema_name, so the referencing
            // object's schema is assumed. If the LEFT JOIN finds no object, SCHEMA_NAME gives NULL
            // and the + concatenation yields NULL, which the loop below drops.
            var sql = @"
SELECT DISTINCT
    d.referencing_id AS ChildId,
    ISNULL(d.referenced_schema_name, SCHEMA_NAME(o.schema_id)) + '.' + d.referenced_entity_name AS ParentFullName
FROM sys.sql_expression_dependencies d
LEFT JOIN sys.objects o ON o.object_id = d.referencing_id
WHERE d.referenced_entity_name IS NOT NULL
  AND (d.referenced_database_name IS NULL OR d.referenced_database_name = DB_NAME())
  AND d.is_ambiguous = 0";

            var rows = await conn.QueryAsync<DependencyRow>(sql);
            foreach (var row in rows)
            {
                if (row.ParentFullName != null)
                    deps.Add((row.ChildId, row.ParentFullName));
            }
            Log.Information("Found {Count} module dependencies", deps.Count);
        }
        catch (Exception ex)
        {
            // Any failure is logged and an empty list is returned, so ordering continues with no
            // edges.
            Log.Warning(ex, "Could not extract module dependencies; falling back to retry-pass only");
        }

        return deps;
    }
}
