using Microsoft.Data.SqlClient;
using Serilog;
using SqlCopy.Configuration;

namespace SqlCopy.Services;

public class CustomDataTransferService
{
    private readonly TransferSettings _transferSettings;
    private readonly ConnectionSettings _sourceSettings;
    private readonly ConnectionSettings _destSettings;
    private readonly TableStatisticsService _statsService;
    private readonly ColumnMetadataService _columnService;
    private readonly SemaphoreSlim _statsCacheLock = new(1, 1);
    private Dictionary<string, TableStatisticsService.TableStatistics>? _statsCache;

    public CustomDataTransferService(TransferSettings transferSettings, ConnectionSettings sourceSettings, ConnectionSettings destSettings)
    {
        _transferSettings = transferSettings;
        _sourceSettings = sourceSettings;
        _destSettings = destSettings;
        _columnService = new ColumnMetadataService(sourceSettings);
        // Statistics are only needed for the size and row thresholds. Without either, the service
        // stays null and lookups return null.
        if (_transferSettings.StructureOnlyMinRows.HasValue || _transferSettings.StructureOnlyMinSizeMB.HasValue)
        {
            _statsService = new TableStatisticsService(_sourceSettings);
        }
    }

    /// <summary>
    /// Precedence: data-tables mode alone decides; otherwise the explicit list, then the row
    /// threshold, then the size threshold. Thresholds are strict: with a threshold of 1000, a table
    /// of exactly 1000 rows still gets data. A table absent from the statistics gets data.
    /// </summary>
    public async Task<bool> ShouldBeStructureOnlyAsync(string schema, string tableName)
    {
        var tableFullName = $"{schema}.{tableName}";
        if (_transferSettings.IsDataTablesMode)
        {
            if (IsTableInList(_transferSettings.DataTables!, schema, tableName))
            {
                Log.Information("Table {TableName} will receive data (data-tables mode)", tableFullName);
                return false;
            }
            Log.Information("Table {TableName} marked for structure-only transfer (not in data-tables list)", tableFullName);
            return true;
        }

        if (IsTableInList(_transferSettings.StructureOnlyTables, schema, tableName))
        {
            Log.Information("Table {TableName} marked for structure-only transfer (explicit)", tableFullName);
            return true;
        }

        TableStatisticsService.TableStatistics? stats = null;
        if (_transferSettings.StructureOnlyMinRows.HasValue || _transferSettings.StructureOnlyMinSizeMB.HasValue)
        {
            stats = await GetTableStatisticsAsync(schema, tableName);
        }

        if (_transferSettings.StructureOnlyMinRows.HasValue && stats != null)
        {
            if (stats.RowCount > _transferSettings.StructureOnlyMinRows.Value)
            {
                Log.Information("Table {TableName} marked for structure-only transfer (rows: {RowCount} > {Threshold})", tableFullName, stats.RowCount, _transferSettings.StructureOnlyMinRows.Value);
                return true;
            }
        }
        if (_transferSettings.StructureOnlyMinSizeMB.HasValue && stats != null)
        {
            if (stats.TotalSizeMB > _transferSettings.StructureOnlyMinSizeMB.Value)
            {
                Log.Information("Table {TableName} marked for structure-only transfer (size: {SizeMB:F2} MB > {Threshold} MB)", tableFullName, stats.TotalSizeMB, _transferSettings.StructureOnlyMinSizeMB.Value);
                return true;
            }
        }
        return false;
    }

    public bool ShouldSkipBlobs(string schema, string tableName)
    {
        return IsTableInList(_transferSettings.SkipBlobTables, schema, tableName);
    }

    /// <summary>
    /// Transfer a table's rows. When <paramref name="whereClause"/> is supplied, it is
    /// appended to the SELECT so only matching rows are transferred.
    /// </summary>
    public async Task TransferTableDataAsync(
        string schema,
        string tableName,
        bool skipBlobs,
        Action<long>? onRowsCopied = null,
        string? whereClause = null)
    {
        var tableFullName = $"{schema}.{tableName}";
        // Side is reassigned before each step, so the value at the moment of failure names the end
        // that threw.
        string side = "Source";
        try
        {
            var columns = await _columnService.GetColumnsAsync(schema, tableName);
            var columnsToTransfer = GetColumnsToTransfer(columns, schema, tableName, skipBlobs);
            // Returning here never calls onRowsCopied, so the caller's count stays 0.
            if (columnsToTransfer.Count == 0)
            {
                Log.Warning("No columns to transfer for table {TableName}", tableFullName);
                return;
            }

            var columnList = string.Join(", ", columnsToTransfer.Select(c => $"[{c.Name.Replace("]", "]]")}]"));
            var selectQuery = $"SELECT {columnList} FROM [{schema.Replace("]", "]]")}].[{tableName.Replace("]", "]]")}]";
            if (!string.IsNullOrWhiteSpace(whereClause))
            {
                selectQuery += $" WHERE {whereClause}";
            }

            var sourceConnectionString = ConnectionFactory.BuildConnectionString(_sourceSettings);
            var destConnectionString = ConnectionFactory.BuildConnectionString(_destSettings);

            using var sourceConnection = new SqlConnection(sourceConnectionString);
            using var destConnection = new SqlConnection(destConnectionString);
            side = "Source";
            await sourceConnection.OpenAsync();
            side = "Destination";
            await destConnection.OpenAsync();

            side = "Source";
            using var command = new SqlCommand(selectQuery, sourceConnection)
            {
                CommandTimeout = _transferSettings.BulkCopyTimeout
            };

            using var reader = await command.ExecuteReaderAsync();
            side = "Destination";
            // KeepIdentity inserts source identity values unchanged. No external transaction is
            // passed, so batches already written can remain if a later batch fails.
            using var bulkCopy = new SqlBulkCopy(destConnection, SqlBulkCopyOptions.KeepIdentity, null)
            {
                DestinationTableName = $"[{schema.Replace("]", "]]")}].[{tableName.Replace("]", "]]")}]",
                BatchSize = _transferSettings.BatchSize,
                BulkCopyTimeout = _transferSettings.BulkCopyTimeout
            };

            // Mapping by name makes column order irrelevant. Skipped columns receive whatever the
            // destination supplies for them.
            foreach (var column in columnsToTransfer)
            {
                bulkCopy.ColumnMappings.Add(column.Name, column.Name);
            }

            if (onRowsCopied != null)
            {
                // With BatchSize 5000 and 12,345 rows, the callback sees 5000 and 10000, and the
                // final call below reports 12345.
                bulkCopy.NotifyAfter = _transferSettings.BatchSize;
                bulkCopy.SqlRowsCopied += (_, e) => onRowsCopied(e.RowsCopied);
            }

            await bulkCopy.WriteToServerAsync(reader);
            onRowsCopied?.Invoke(bulkCopy.RowsCopied);

            if (skipBlobs)
            {
                Log.Information("Transferred data for table {TableName} (skipped blob columns)", tableFullName);
            }
            else
            {
                Log.Information("Transferred data for table {TableName}", tableFullName);
            }
        }
        catch (Exception ex)
        {
            throw new TransferSideException(side, ex);
        }
    }

    private List<ColumnInfo> GetColumnsToTransfer(List<ColumnInfo> allColumns, string schema, string tableName, bool skipBlobs)
    {
        var columnsToTransfer = new List<ColumnInfo>();
        foreach (var column in allColumns)
        {
            // Computed and rowversion values are generated by the server and cannot be inserted.
            if (column.IsComputed)
            {
                Log.Debug("Skipping computed column {ColumnName} in table {SchemaName}.{TableName}", column.Name, schema, tableName);
                continue;
            }
            if (column.IsRowVersion)
            {
                Log.Debug("Skipping rowversion column {ColumnName} in table {SchemaName}.{TableName}", column.Name, schema, tableName);
                continue;
            }
            if (ShouldSkipColumnData(schema, tableName, column, skipBlobs))
            {
                continue;
            }
            columnsToTransfer.Add(column);
        }
        return columnsToTransfer;
    }

    private bool ShouldSkipColumnData(string schema, string tableName, ColumnInfo column, bool skipBlobs)
    {
        var columnFullName = $"{schema}.{tableName}.{column.Name}";
        if (skipBlobs && column.IsBlob)
        {
            Log.Debug("Skipping blob column {ColumnName} in table {SchemaName}.{TableName}", column.Name, schema, tableName);
            return true;
        }
        // Listed columns are skipped whatever their type and whether or not skipBlobs is set.
        if (IsColumnInList(_transferSettings.SkipBlobColumns, schema, tableName, column.Name))
        {
            if (!column.IsBlob)
            {
                Log.Warning("Column {ColumnName} marked to skip but is not a blob type; skipping anyway", columnFullName);
            }
            else
            {
                Log.Debug("Skipping blob column {ColumnName} in table {SchemaName}.{TableName} (explicit)", column.Name, schema, tableName);
            }
            return true;
        }
        return false;
    }

    private async Task<TableStatisticsService.TableStatistics?> GetTableStatisticsAsync(string schema, string tableName)
    {
        if (_statsService == null) return null;
        var stats = await GetStatsCacheAsync();
        var key = BuildTableKey(schema, tableName);
        return stats.TryGetValue(key, out var result) ? result : null;
    }

    private async Task<Dictionary<string, TableStatisticsService.TableStatistics>> GetStatsCacheAsync()
    {
        // Double-checked load: the lock is taken only until the cache exists, and one catalog
        // query serves every table.
        if (_statsCache != null) return _statsCache;
        await _statsCacheLock.WaitAsync();
        try
        {
            if (_statsCache != null) return _statsCache;
            var allStats = await _statsService!.GetAllTableStatisticsAsync();
            // Keys ignore case; two statistics rows whose keys differ only in case make
            // ToDictionary throw.
            _statsCache = allStats.ToDictionary(s => BuildTableKey(s.Schema, s.TableName), StringComparer.OrdinalIgnoreCase);
            return _statsCache;
        }
        finally
        {
            _statsCacheLock.Release();
        }
    }

    private static string BuildTableKey(string schema, string tableName) => $"{schema}.{tableName}";

    /// <summary>
    /// An entry matches as "schema.table.column" or as "table.column". The schema-less form applies
    /// in every schema. Case handling follows the set's comparer.
    /// </summary>
    private static bool IsColumnInList(HashSet<string> columnList, string schema, string tableName, string columnName)
    {
        if (columnList.Count == 0) return false;
        var fullName = $"{schema}.{tableName}.{columnName}";
        var schemaLessName = $"{tableName}.{columnName}";
        return columnList.Contains(fullName) || columnList.Contains(schemaLessName);
    }

    /// <summary>
    /// "table" alone matches that table name in any schema; an empty list matches nothing.
    /// </summary>
    private static bool IsTableInList(HashSet<string> tableList, string schema, string tableName)
    {
        if (tableList.Count == 0) return false;
        var fullName = $"{schema}.{tableName}";
        return tableList.Contains(fullName) || tableList.Contains(tableName);
    }
}

/// <summary>
/// Wraps a transfer failure with the side ("Source" or "Destination") that raised it.
/// </summary>
public class TransferSideException : Exception
{
    public TransferSideException(string side, Exception inner) : base(inner.Message, inner)
    {
        Side = side;
    }

    public string Side { get; }
}
