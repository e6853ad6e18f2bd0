using Microsoft.Data.SqlClient;
using Dapper;
using Serilog;
using SqlCopy.Configuration;

namespace SqlCopy.Services;

/// <summary>
/// Queries SQL Server database catalog to discover all database objects.
/// Filters to user objects only and classifies them by type.
/// </summary>
public class DatabaseCatalogQueryService
{
    private readonly string _connectionString;

    public DatabaseCatalogQueryService(ConnectionSettings settings)
    {
        _connectionString = ConnectionFactory.BuildConnectionString(settings);
    }

    /// <summary>
    /// Gets all user objects: tables, views, stored procedures, and functions.
    /// </summary>
    public async Task<List<DbObjectInfo>> GetAllUserObjectsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync(cancellationToken);

            // is_ms_shipped = 0 excludes system objects. The type codes cover tables, views,
            // procedures, the three function kinds and triggers. Ordering by type groups the
            // results by kind.
            var results = (await connection.QueryAsync<DbObjectInfo>(new CommandDefinition(
                @"SELECT s.name AS [Schema], o.name AS [Name], o.type_desc AS [TypeDesc]
FROM sys.objects o
INNER JOIN sys.schemas s ON o.schema_id = s.schema_id
WHERE o.is_ms_shipped = 0 AND o.type IN ('U','V','P','FN','IF','TF','TR')
ORDER BY o.type, s.name, o.name", cancellationToken: cancellationToken))).ToList();

            Log.Information("Catalog query returned {Count} user objects", results.Count);
            return results;
        }
        catch (Exception ex)
        {
            // The error is logged, then rethrown so the caller still sees it.
            Log.Error(ex, "Error querying database catalog");
            throw;
        }
    }
}

/// <summary>
/// Represents a single database object from the catalog.
/// </summary>
public class DbObjectInfo
{
    public string Schema { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string TypeDesc { get; set; } = string.Empty;

    /// <summary>
    /// These compare type_desc exactly, so only the values the catalog query returns can set a
    /// flag.
    /// </summary>
    public bool IsTable => TypeDesc == "USER_TABLE";
    public bool IsView => TypeDesc == "VIEW";
    public bool IsStoredProcedure => TypeDesc == "SQL_STORED_PROCEDURE";
    /// <summary>
    /// Scalar, inline and multi-statement table-valued functions all count as functions.
    /// </summary>
    public bool IsFunction => TypeDesc
        is "SQL_SCALAR_FUNCTION"
        or "SQL_INLINE_TABLE_VALUED_FUNCTION"
        or "SQL_TABLE_VALUED_FUNCTION";
    public bool IsTrigger => TypeDesc == "SQL_TRIGGER";
}
