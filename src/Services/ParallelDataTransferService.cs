using Serilog;
using SqlCopy.Configuration;
using SqlCopy.Models;
using SqlCopy.Services.Interfaces;

namespace SqlCopy.Services;

/// <summary>
/// Runs CustomDataTransferService in parallel within each FK-dependency tier.
/// Tier 0 = tables with no incoming FK in the dataset; tier N = tables whose FK
/// parents are all in tiers &lt; N. Within a tier, up to <c>Parallelism</c> tables run
/// concurrently.
/// </summary>
public class ParallelDataTransferService
{
    private readonly TransferSettings _transferSettings;
    private readonly ConnectionSettings _sourceSettings;
    private readonly ConnectionSettings _destSettings;

    public ParallelDataTransferService(TransferSettings transferSettings,
        ConnectionSettings sourceSettings, ConnectionSettings destSettings)
    {
        _transferSettings = transferSettings;
        _sourceSettings = sourceSettings;
        _destSettings = destSettings;
    }

    /// <summary>
    /// Transfer all listed tables, organized into FK-dependency tiers and run
    /// <see cref="TransferSettings.Parallelism"/> tables at a time within each tier.
    /// The list of (Schema, TableName) pairs is translated to fully-qualified names
    /// internally.
    /// </summary>
    public async Task TransferAllAsync(
        List<(string Schema, string TableName)> tables,
        IProgressReporter progress,
        CopyResult result,
        CancellationToken cancellationToken = default)
    {
        // Tiers are read from the source database.
        var resolver = new DependencyResolver(_sourceSettings);
        var fullNames = tables.Select(t => t.Schema + "." + t.TableName).ToList();

        progress.ReportPhase("Resolving FK dependency tiers", 1);
        var tiers = await resolver.GetTableLevelsAsync(fullNames, cancellationToken);

        // fullName -> (schema, name) so we can pass the original (case-sensitive) names back to the service
        var nameLookup = tables.ToDictionary(
            t => t.Schema + "." + t.TableName,
            t => t,
            StringComparer.OrdinalIgnoreCase);

        var totalTables = tables.Count;
        var completed = 0;
        var lockObj = new object();

        // Tiers run one after another. A tier starts only after every table in the previous tier
        // has finished, so parent rows exist before child rows are inserted.
        for (var tierIdx = 0; tierIdx < tiers.Count; tierIdx++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var tier = tiers[tierIdx];
            // MaxDegreeOfParallelism -1 means no limit, and 0 makes Parallel.ForEachAsync throw.
            progress.ReportPhase($"Tier {tierIdx + 1}/{tiers.Count} ({tier.Count} tables, parallelism={_transferSettings.Parallelism})", tier.Count);

            await Parallel.ForEachAsync(tier, new ParallelOptions
            {
                MaxDegreeOfParallelism = _transferSettings.Parallelism,
                CancellationToken = cancellationToken
            }, async (fullName, ct) =>
            {
                // A name returned by the resolver that is not in the input list is skipped and
                // never counted in progress.
                if (!nameLookup.TryGetValue(fullName, out var tableInfo))
                    return;

                // Each parallel task gets its own CustomDataTransferService.
                var customDataService = new CustomDataTransferService(_transferSettings, _sourceSettings, _destSettings);

                try
                {
                    if (await customDataService.ShouldBeStructureOnlyAsync(tableInfo.Schema, tableInfo.TableName))
                    {
                        Log.Information("Table {Table} structure-only (skipped data)", fullName);
                    }
                    else
                    {
                        var skipBlobs = customDataService.ShouldSkipBlobs(tableInfo.Schema, tableInfo.TableName);
                        await customDataService.TransferTableDataAsync(
                            tableInfo.Schema, tableInfo.TableName, skipBlobs);
                    }

                    int done;
                    // completed is shared by concurrent tasks. The lock ensures each task reports
                    // a distinct count, e.g. 3/10 and 4/10, never 3/10 twice.
                    lock (lockObj) { done = ++completed; }
                    progress.ReportProgress($"Transferred {fullName} ({done}/{totalTables})", done, totalTables);
                }
                catch (Exception ex)
                {
                    // Concurrent failures modify the shared result, so FailedObjects and Errors
                    // change only under this lock.
                    lock (lockObj)
                    {
                        ++completed;
                        result.FailedObjects++;
                        var side = (ex as TransferSideException)?.Side;
                        // A TransferSideException is unwrapped: its Side is recorded, and its
                        // inner exception supplies the message and details.
                        var inner = ex is TransferSideException tsex ? tsex.InnerException! : ex;
                        result.Errors.Add(new OperationError(
                            fullName, DatabaseObjectType.Table, FullMessage(inner),
                            inner.ToString(), DateTime.UtcNow, "Data transfer", side));
                        // A MaxErrors of 0 or below means no limit. This exception skips the
                        // logging and ContinueOnError check below. Parallel.ForEachAsync then
                        // starts no further tables and rethrows.
                        if (_transferSettings.MaxErrors > 0 && result.Errors.Count >= _transferSettings.MaxErrors)
                        {
                            throw new MaxErrorsReachedException(_transferSettings.MaxErrors);
                        }
                    }

                    Log.Error(ex, "Error transferring data for {Table}", fullName);
                    // With ContinueOnError set, a failed table is counted and recorded, and the
                    // remaining tables keep going.
                    if (!_transferSettings.ContinueOnError)
                    {
                        throw;
                    }
                }
            });
        }
    }

    /// <summary>
    /// For example, "outer" wrapping "inner" gives "outer → inner".
    /// </summary>
    private static string FullMessage(Exception ex)
    {
        // Concatenate the messages of the exception and all its inner exceptions.
        var parts = new List<string>();
        var current = ex;
        while (current != null)
        {
            parts.Add(current.Message);
            current = current.InnerException;
        }
        return string.Join(" → ", parts);
    }
}
