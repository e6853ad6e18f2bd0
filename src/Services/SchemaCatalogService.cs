/*
 * Reads schema names, user-defined types and the database collation from one SQL Server database
 * with Dapper. Each method opens and disposes its own connection, so the calls are independent and
 * can run in any order.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using SqlCopy.Configuration;

namespace SqlCopy.Services;

/// <summary>
/// Catalog reads needed to sync schemas / types before objects.
/// </summary>
public class SchemaCatalogService
{
    private readonly string _connectionString;

    public SchemaCatalogService(ConnectionSettings settings)
    {
        _connectionString = ConnectionFactory.BuildConnectionString(settings);
    }

    public async Task<List<SchemaInfo>> GetSchemasAsync(CancellationToken cancellationToken = default)
    {
        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync(cancellationToken);

        // Excludes a schema_id range and a list of built-in schema names, dbo among them, so dbo
        // is never returned. The inner join also drops any schema whose principal_id has no
        // matching database principal.
        const string sql = """
            SELECT s.name AS [Name]
            FROM sys.schemas s
            INNER JOIN sys.database_principals p ON s.principal_id = p.principal_id
            WHERE s.schema_id NOT BETWEEN 16384 AND 16399
              AND s.name NOT IN ('sys','INFORMATION_SCHEMA','guest','db_owner','db_accessadmin',
                                 'db_securityadmin','db_ddladmin','db_backupoperator','db_datareader',
                                 'db_datawriter','db_denydatareader','db_denydatawriter','dbo')
            ORDER BY s.name
            """;

        // Dapper maps the Name column onto SchemaInfo by property name.
        var schemas = await conn.QueryAsync<SchemaInfo>(sql);
        return schemas.ToList();
    }

    public async Task<List<UserDefinedTypeInfo>> GetUserDefinedTypesAsync(
        CancellationToken cancellationToken = default)
    {
        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync(cancellationToken);

        // The base-type row must be a system type whose user and system ids are equal, which skips
        // system aliases such as sysname that share a system_type_id. The LEFT JOIN keeps a type
        // that has no such row, with BaseType null. Sorting on is_table_type puts scalar alias
        // types, which table type columns can use, before table types.
        const string sql = """
            SELECT
                s.name AS [Schema],
                t.name AS [Name],
                bt.name AS [BaseType],
                t.max_length AS [MaxLength],
                t.precision AS [Precision],
                t.scale AS [Scale],
                t.is_nullable AS [IsNullable],
                t.is_table_type AS [IsTableType]
            FROM sys.types t
            INNER JOIN sys.schemas s ON t.schema_id = s.schema_id
            LEFT JOIN sys.types bt ON t.system_type_id = bt.user_type_id
                                   AND bt.is_user_defined = 0
                                   AND bt.user_type_id = bt.system_type_id
            WHERE t.is_user_defined = 1
            ORDER BY t.is_table_type, s.name, t.name
            """;

        // The column aliases match UserDefinedTypeInfo property names so Dapper can map them.
        var types = await conn.QueryAsync<UserDefinedTypeInfo>(sql);
        return types.ToList();
    }

    /// <summary>
    /// Returns the database's collation (human-readable string like "Latin1_General_CI_AS"),
    /// or null if the database reports none.
    /// </summary>
    public async Task<string> GetDatabaseCollationAsync(CancellationToken cancellationToken = default)
    {
        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync(cancellationToken);
        // DATABASEPROPERTYEX returns sql_variant; cast to nvarchar for Dapper's string mapping.
        return (await conn.ExecuteScalarAsync<string>(
            "SELECT CAST(DATABASEPROPERTYEX(DB_NAME(), 'Collation') AS nvarchar(128))"))!;
    }
}
