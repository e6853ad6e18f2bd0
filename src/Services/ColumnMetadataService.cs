using Dapper;
using Microsoft.Data.SqlClient;
using SqlCopy.Configuration;

namespace SqlCopy.Services;

/// <summary>
/// Reads a table's columns from sys.columns and sys.types with their identity, computed and default
/// details.
/// </summary>
public class ColumnMetadataService
{
    private readonly string _connectionString;

    public ColumnMetadataService(ConnectionSettings settings)
    {
        _connectionString = ConnectionFactory.BuildConnectionString(settings);
    }

    /// <summary>
    /// One entry per column in column_id order; empty when the table does not exist.
    /// </summary>
    public async Task<List<ColumnInfo>> GetColumnsAsync(string schema, string tableName, CancellationToken cancellationToken = default)
    {
        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync(cancellationToken);

        var fullName = $"[{schema.Replace("]", "]]")}].[{tableName.Replace("]", "]]")}]";
        // bt is the system type under the column's type, so an alias type keeps its base type.
        const string sql = """
            SELECT
                c.column_id AS ColumnId,
                c.name AS Name,
                t.name AS TypeName,
                SCHEMA_NAME(t.schema_id) AS TypeSchema,
                t.is_user_defined AS IsUserDefinedType,
                bt.name AS BaseTypeName,
                c.max_length AS MaxLength,
                c.precision AS Precision,
                c.scale AS Scale,
                c.is_nullable AS IsNullable,
                c.is_identity AS IsIdentity,
                CAST(ic.seed_value AS bigint) AS IdentitySeed,
                CAST(ic.increment_value AS bigint) AS IdentityIncrement,
                c.is_computed AS IsComputed,
                cc.definition AS ComputedDefinition,
                cc.is_persisted AS IsPersisted,
                dc.name AS DefaultConstraintName,
                dc.definition AS DefaultDefinition,
                c.collation_name AS CollationName
            FROM sys.columns c
            INNER JOIN sys.types t ON t.user_type_id = c.user_type_id
            LEFT JOIN sys.types bt ON bt.user_type_id = c.system_type_id
            LEFT JOIN sys.identity_columns ic ON ic.object_id = c.object_id AND ic.column_id = c.column_id
            LEFT JOIN sys.computed_columns cc ON cc.object_id = c.object_id AND cc.column_id = c.column_id
            LEFT JOIN sys.default_constraints dc ON dc.parent_object_id = c.object_id AND dc.parent_column_id = c.column_id
            WHERE c.object_id = OBJECT_ID(@fullName)
            ORDER BY c.column_id
            """;

        var columns = await conn.QueryAsync<ColumnInfo>(
            new CommandDefinition(sql, new { fullName }, cancellationToken: cancellationToken));
        return columns.ToList();
    }
}
