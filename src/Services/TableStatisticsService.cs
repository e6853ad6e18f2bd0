/*
 * Reads each user table's row count and data and index sizes from the SQL Server catalog views,
 * caches the list and answers ranking, lookup and threshold queries from it. Every query method
 * goes through GetAllTableStatisticsAsync, which runs one aggregate query on the first call and
 * stores the result. Later calls on the same instance get the same list back without going to the
 * server. A one-permit semaphore ensures that concurrent first callers load the data only once.
 */
using Microsoft.Data.SqlClient;
using Serilog;
using SqlCopy.Configuration;

namespace SqlCopy.Services;

/// <summary>
/// Service for retrieving table statistics from SQL Server
/// </summary>
public class TableStatisticsService
{
    private readonly string _connectionString;
    /// <summary>
    /// Stays null until a load succeeds, then holds the list returned to every later caller;
    /// nothing here clears or refreshes it.
    /// </summary>
    private List<TableStatistics>? _cachedAllStats;
    private readonly SemaphoreSlim _cacheLock = new(1, 1);

    public TableStatisticsService(ConnectionSettings settings)
    {
        _connectionString = ConnectionFactory.BuildConnectionString(settings);
    }

    /// <summary>
    /// Get statistics for all tables in the database
    /// </summary>
    public async Task<List<TableStatistics>> GetAllTableStatisticsAsync()
    {
        // Return cached result if available
        if (_cachedAllStats != null)
        {
            return _cachedAllStats;
        }

        // The unlocked check above is the fast path; callers that find the cache empty queue here,
        // so only one runs the query.
        await _cacheLock.WaitAsync();
        try
        {
            // Double-check pattern - another thread might have populated the cache
            if (_cachedAllStats != null)
            {
                return _cachedAllStats;
            }

            var statistics = new List<TableStatistics>();

            try
            {
                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync();

                // Index ids 0 and 1 are the heap or clustered index, so they count as data and all
                // other indexes as index size; pages are 8 KB, hence the * 8. Rows are summed only
                // for allocation unit type 1 (in-row data), so that a partition's row count is not
                // added again for its other allocation units.
                const string query = @"
            SELECT
                s.name AS SchemaName,
                t.name AS TableName,
                SUM(CASE WHEN i.index_id IN (0, 1) AND a.type = 1 THEN p.rows ELSE 0 END) AS [RowCount],
                SUM(a.total_pages) * 8 AS TotalSizeKB,
                SUM(a.used_pages) * 8 AS UsedSizeKB,
                SUM(CASE WHEN i.index_id IN (0, 1) THEN a.used_pages ELSE 0 END) * 8 AS DataSizeKB,
                SUM(CASE WHEN i.index_id NOT IN (0, 1) THEN a.used_pages ELSE 0 END) * 8 AS IndexSizeKB
            FROM
                sys.tables t
            INNER JOIN
                sys.schemas s ON t.schema_id = s.schema_id
            INNER JOIN
                sys.indexes i ON t.object_id = i.object_id
            INNER JOIN
                sys.partitions p ON i.object_id = p.object_id AND i.index_id = p.index_id
            INNER JOIN
                sys.allocation_units a ON p.partition_id = a.container_id
            WHERE
                t.is_ms_shipped = 0
                AND t.type = 'U'
            GROUP BY
                s.name, t.name
            ORDER BY
                s.name, t.name";

                await using var command = new SqlCommand(query, connection);
                await using var reader = await command.ExecuteReaderAsync();

                while (await reader.ReadAsync())
                {
                    // TotalSizeKB is not read from the query; the class derives it from the used
                    // data and index pages.
                    statistics.Add(new TableStatistics
                    {
                        Schema = reader.GetString(0),
                        TableName = reader.GetString(1),
                        RowCount = reader.GetInt64(2),
                        DataSizeKB = reader.GetInt64(5),
                        IndexSizeKB = reader.GetInt64(6)
                    });
                }

                Log.Information("Retrieved statistics for {Count} tables", statistics.Count);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error retrieving table statistics");
                // The exception is rethrown before the cache is set, so the cache stays null and
                // the next call retries the query; the finally block still releases the lock.
                throw;
            }

            _cachedAllStats = statistics;
            return statistics;
        }
        finally
        {
            _cacheLock.Release();
        }
    }

    /// <summary>
    /// Get statistics for top N tables by row count
    /// </summary>
    public async Task<List<TableStatistics>> GetTopTablesByRowCountAsync(int topN)
    {
        var allStats = await GetAllTableStatisticsAsync();
        // Take returns every table when topN exceeds the count, and an empty list when topN is
        // zero or negative.
        return allStats.OrderByDescending(s => s.RowCount).Take(topN).ToList();
    }

    /// <summary>
    /// Get statistics for top N tables by size
    /// </summary>
    public async Task<List<TableStatistics>> GetTopTablesBySizeAsync(int topN)
    {
        var allStats = await GetAllTableStatisticsAsync();
        return allStats.OrderByDescending(s => s.TotalSizeKB).Take(topN).ToList();
    }

    /// <summary>
    /// Get statistics for a specific table
    /// </summary>
    public async Task<TableStatistics?> GetTableStatisticsAsync(string schema, string tableName)
    {
        var allStats = await GetAllTableStatisticsAsync();
        // Schema and table names are matched case-insensitively, and null is returned when no
        // table matches.
        return allStats.FirstOrDefault(s =>
            s.Schema.Equals(schema, StringComparison.OrdinalIgnoreCase) &&
            s.TableName.Equals(tableName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Get tables that exceed specified thresholds
    /// </summary>
    public async Task<List<TableStatistics>> GetTablesExceedingThresholdsAsync(
        long? maxRows = null,
        long? maxSizeKB = null)
    {
        var allStats = await GetAllTableStatisticsAsync();
        // A table is included if it exceeds either limit that was given; when both limits are
        // null, the result is empty.
        return allStats.Where(s =>
            (maxRows.HasValue && s.RowCount > maxRows.Value) ||
            (maxSizeKB.HasValue && s.TotalSizeKB > maxSizeKB.Value)).ToList();
    }

    /// <summary>
    /// Statistics about a database table
    /// </summary>
    public class TableStatistics
    {
        public string Schema { get; set; } = string.Empty;
        public string TableName { get; set; } = string.Empty;
        public long RowCount { get; set; }
        public long DataSizeKB { get; set; }
        public long IndexSizeKB { get; set; }
        /// <summary>
        /// Example: 800 KB of data plus 224 KB of index gives 1024 KB, which is 1.0 MB and about
        /// 0.00098 GB.
        /// </summary>
        public long TotalSizeKB => DataSizeKB + IndexSizeKB;
        public double TotalSizeMB => TotalSizeKB / 1024.0;
        public double TotalSizeGB => TotalSizeMB / 1024.0;
    }
}
