using System.Diagnostics;
using Serilog;
using SqlCopy.Configuration;
using SqlCopy.Models;
using SqlCopy.Services.Interfaces;

namespace SqlCopy.Services;

/// <summary>
/// Orchestrates the copy-rows pipeline for the tables declared by the user
/// in <see cref="CopyRowsConfig.Tables"/>, either in that explicit order or
/// in foreign-key dependency order.
/// </summary>
public class CopyRowsOrchestrator
{
    /// <summary>
    /// Checks every table exists in the source (and the destination unless this is a dry run),
    /// resolves the order, then either counts or copies. A missing table throws before any row is
    /// read or deleted.
    /// </summary>
    public async Task<CopyResult> RunAsync(
        CopyRowsConfig config,
        bool dryRun,
        IProgressReporter progress,
        CancellationToken cancellationToken = default)
    {
        var result = new CopyResult();
        var stopwatch = Stopwatch.StartNew();

        var sourceSettings = config.Source.ToConnectionSettings();
        var destSettings = config.Destination.ToConnectionSettings();

        var transferSettings = new TransferSettings
        {
            BatchSize = config.Options.BatchSize,
            BulkCopyTimeout = config.Options.Timeout,
            ContinueOnError = config.Options.ContinueOnError,
            MaxErrors = config.Options.MaxErrors,
        };

        progress.ReportPhase("Validating source tables", totalItems: config.Tables.Count);
        await VerifyTablesExistAsync(sourceSettings, config.Tables, "source", progress, cancellationToken);

        // A dry run only reads the source, so the destination is not checked.
        if (!dryRun)
        {
            progress.ReportPhase("Validating destination tables", totalItems: config.Tables.Count);
            await VerifyTablesExistAsync(destSettings, config.Tables, "destination", progress, cancellationToken);
        }

        progress.ReportPhase("Resolving order", totalItems: 1);
        var ordered = await ResolveOrderAsync(config, sourceSettings, cancellationToken);
        Log.Information("Execution order ({Mode}): {Order}",
            config.Options.RespectExplicitOrder ? "explicit" : "FK-auto",
            string.Join(" -> ", ordered.Select(t => t.Name)));

        if (dryRun)
        {
            await RunDryAsync(ordered, sourceSettings, progress, result, cancellationToken);
        }
        else
        {
            await RunCopyAsync(
                ordered, sourceSettings, destSettings, transferSettings,
                config.Options.TruncateBeforeInsert,
                progress, result, cancellationToken);
        }

        // Each failing table adds exactly one error here, so FailedObjects equals failed tables.
        // A dry run counts every table, so 10 tables with 3 errors gives 7 successful; a copy
        // counts only the tables it copied, since the max-errors limit leaves the rest unattempted.
        result.TotalObjects = ordered.Count;
        result.FailedObjects = result.Errors.Count;
        result.SuccessfulObjects = dryRun ? Math.Max(0, result.TotalObjects - result.FailedObjects) : result.Statistics.TablesProcessed;
        result.Duration = stopwatch.Elapsed;
        return result;
    }

    private static async Task VerifyTablesExistAsync(
        ConnectionSettings settings,
        List<TableEntry> tables,
        string label,
        IProgressReporter progress,
        CancellationToken cancellationToken)
    {
        var connStr = ConnectionFactory.BuildConnectionString(settings);
        await using var conn = new Microsoft.Data.SqlClient.SqlConnection(connStr);
        await conn.OpenAsync(cancellationToken);

        int idx = 0;
        foreach (var t in tables)
        {
            cancellationToken.ThrowIfCancellationRequested();
            idx++;
            var (schema, tableName) = t.SplitName();
            await using var cmd = conn.CreateCommand();
            // Type 'U' matches only user tables, so a view with the given name counts as missing.
            // The name goes in as a parameter.
            cmd.CommandText = "SELECT CASE WHEN OBJECT_ID(@n, 'U') IS NULL THEN 0 ELSE 1 END";
            cmd.Parameters.AddWithValue("@n", $"[{schema.Replace("]", "]]")}].[{tableName.Replace("]", "]]")}]");
            // A null scalar falls back to 0 and is treated as a missing table.
            var exists = Convert.ToInt32(await cmd.ExecuteScalarAsync(cancellationToken) ?? 0) == 1;
            if (!exists)
            {
                throw new InvalidOperationException(
                    $"Table '{t.Name}' does not exist at {label} ({settings.Server}/{settings.Database})");
            }
            progress.ReportProgress(t.Name, idx, tables.Count);
        }
    }

    private static async Task<List<TableEntry>> ResolveOrderAsync(
        CopyRowsConfig config,
        ConnectionSettings sourceSettings,
        CancellationToken cancellationToken)
    {
        if (config.Options.RespectExplicitOrder)
        {
            // Explicit order returns the configured list itself, so the run follows it exactly.
            return config.Tables;
        }

        var resolver = new DependencyResolver(sourceSettings);
        var sortedNames = await resolver.GetTableOrderAsync(config.Tables.Select(t => t.Name).ToList());
        // Lookup is case-insensitive, so two configured names differing only in case make
        // ToDictionary throw in FK-auto mode.
        var lookup = config.Tables.ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);
        var sorted = new List<TableEntry>(config.Tables.Count);
        foreach (var name in sortedNames)
        {
            // Names the resolver returns that are not configured are dropped.
            if (lookup.TryGetValue(name, out var t)) sorted.Add(t);
        }
        // Append any tables that weren't part of the dependency graph (e.g. disconnected/catalog-only).
        foreach (var t in config.Tables)
        {
            // Leftover tables keep their configured order and go after all resolved ones. The
            // match ignores case, like the lookup.
            if (!sorted.Any(r => string.Equals(r.Name, t.Name, StringComparison.OrdinalIgnoreCase)))
                sorted.Add(t);
        }
        return sorted;
    }

    private static async Task RunDryAsync(
        List<TableEntry> tables,
        ConnectionSettings sourceSettings,
        IProgressReporter progress,
        CopyResult result,
        CancellationToken cancellationToken)
    {
        progress.ReportPhase($"Dry-run COUNT for {tables.Count} table(s)", totalItems: tables.Count);
        var connStr = ConnectionFactory.BuildConnectionString(sourceSettings);
        await using var conn = new Microsoft.Data.SqlClient.SqlConnection(connStr);
        await conn.OpenAsync(cancellationToken);

        int idx = 0;
        long totalRows = 0;
        foreach (var t in tables)
        {
            cancellationToken.ThrowIfCancellationRequested();
            idx++;
            var (schema, tableName) = t.SplitName();
            // The WHERE text is the same one the copy uses, so the count matches what a real run
            // would select.
            string sql = $"SELECT COUNT_BIG(*) FROM [{schema.Replace("]", "]]")}].[{tableName.Replace("]", "]]")}]";
            if (!string.IsNullOrWhiteSpace(t.Where))
            {
                sql += $" WHERE {t.Where}";
            }

            try
            {
                await using var cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                // Counts use a fixed 300-second timeout, not the configured one.
                cmd.CommandTimeout = 300;
                var count = Convert.ToInt64(await cmd.ExecuteScalarAsync(cancellationToken) ?? 0L);
                totalRows += count;
                Log.Information("[dry-run] {Pos}/{Total} {Table} -> {Rows} rows | WHERE: {Where}",
                    idx, tables.Count, t.Name, count, t.Where ?? "(none)");
                progress.ReportProgress($"{t.Name}: {count:N0} rows", idx, tables.Count);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Dry-run failed for {Table}: {Sql}", t.Name, sql);
                result.Errors.Add(new OperationError(
                    t.Name, DatabaseObjectType.Table,
                    ex.Message, ex.ToString(),
                    DateTime.UtcNow,
                    "Dry-run COUNT", "Source"));
            }
        }
        // In a dry run this holds the rows that would be copied, not rows actually written.
        result.Statistics.RowsCopied = totalRows;
    }

    private static async Task RunCopyAsync(
        List<TableEntry> tables,
        ConnectionSettings sourceSettings,
        ConnectionSettings destSettings,
        TransferSettings transferSettings,
        bool truncateBeforeInsert,
        IProgressReporter progress,
        CopyResult result,
        CancellationToken cancellationToken)
    {
        // NOTE: The bulk-copy pipeline relies on the existing per-table WHERE support in
        // CustomDataTransferService.TransferTableDataAsync.
        progress.ReportPhase($"Copying rows ({tables.Count} table(s))", totalItems: tables.Count);

        // One service serves every table, so its statistics cache is loaded at most once per run.
        var dataService = new CustomDataTransferService(transferSettings, sourceSettings, destSettings);

        int idx = 0;
        long totalRows = 0;
        foreach (var t in tables)
        {
            cancellationToken.ThrowIfCancellationRequested();
            idx++;
            var (schema, table) = t.SplitName();

            try
            {
                // The DELETE runs on its own connection and finishes before the copy starts. If
                // the copy then fails, the deleted rows stay deleted. The same WHERE text is
                // evaluated against the destination's columns.
                if (truncateBeforeInsert)
                {
                    await DeleteWhereAsync(destSettings, schema, table, t.Where, transferSettings.BulkCopyTimeout, cancellationToken);
                }

                // The callback receives a running total, not a delta. The last value reported is
                // the table's final count.
                long rowsForThisTable = 0;
                await dataService.TransferTableDataAsync(
                    schema, table,
                    skipBlobs: false,
                    onRowsCopied: copied => Interlocked.Exchange(ref rowsForThisTable, copied),
                    whereClause: t.Where);

                totalRows += rowsForThisTable;
                result.Statistics.TablesProcessed++;
                Log.Information("{Pos}/{Total} {Table} -> {Rows} rows | WHERE: {Where}",
                    idx, tables.Count, t.Name, rowsForThisTable, t.Where ?? "(none)");
                progress.ReportProgress($"{t.Name} ({rowsForThisTable:N0} rows)", idx, tables.Count);
            }
            catch (Exception ex)
            {
                // Transfer failures arrive wrapped with the side that failed. They are unwrapped
                // so the logged message is the underlying error. Side stays null for failures
                // outside the transfer, such as the pre-insert DELETE.
                var side = (ex as TransferSideException)?.Side;
                var inner = ex is TransferSideException tse ? tse.InnerException! : ex;
                result.Errors.Add(new OperationError(
                    t.Name, DatabaseObjectType.Table,
                    inner.Message, inner.ToString(),
                    DateTime.UtcNow,
                    "Copy rows", side));
                Log.Error(ex, "Copy failed for {Table}", t.Name);
                // Rethrowing ends the run; tables after this one are not processed.
                if (!transferSettings.ContinueOnError) throw;
                // A MaxErrors of zero or less means no limit. With MaxErrors 3, the third recorded
                // error stops the loop, and later tables are not attempted.
                if (transferSettings.MaxErrors > 0 && result.Errors.Count >= transferSettings.MaxErrors)
                {
                    Log.Warning("Max errors reached ({Max}); stopping", transferSettings.MaxErrors);
                    break;
                }
            }
        }

        result.Statistics.RowsCopied = totalRows;
    }

    private static async Task DeleteWhereAsync(
        ConnectionSettings destSettings,
        string schema,
        string table,
        string? whereClause,
        int timeoutSeconds,
        CancellationToken cancellationToken)
    {
        // An empty or whitespace filter deletes every row in the destination table.
        string sql = $"DELETE FROM [{schema.Replace("]", "]]")}].[{table.Replace("]", "]]")}]";
        if (!string.IsNullOrWhiteSpace(whereClause))
        {
            sql += $" WHERE {whereClause}";
        }
        var connStr = ConnectionFactory.BuildConnectionString(destSettings);
        await using var conn = new Microsoft.Data.SqlClient.SqlConnection(connStr);
        await conn.OpenAsync(cancellationToken);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.CommandTimeout = timeoutSeconds;
        var affected = await cmd.ExecuteNonQueryAsync(cancellationToken);
        Log.Information("Pre-insert DELETE on [{Schema}].[{Table}] removed {Count} rows", schema, table, affected);
    }
}
