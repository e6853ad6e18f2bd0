using Microsoft.SqlServer.Management.Smo;
using Serilog;
using SqlCopy.Configuration;
using SqlCopy.Models;
using SqlCopy.Services.Interfaces;

namespace SqlCopy.Services;

/// <summary>
/// Handles direct SQL Server to SQL Server transfers using SMO's Transfer class
///
/// When custom data requirements exist (skip-blobs, structure-only mode,
/// or data-only mode with specific tables), falls back to CustomDataTransferService for
/// the data phase while still using SMO Transfer for schema creation.
/// </summary>
public class DirectTransferService : IDirectTransferService
{
    /// <summary>
    /// Transfers an entire database directly from source to destination server
    /// </summary>
    public async Task<CopyResult> TransferDatabaseAsync(
        Database sourceDatabase,
        ConnectionSettings destinationSettings,
        TransferSettings transferSettings,
        IObjectFilterService filter,
        IProgressReporter progress,
        IObjectFilterService? tableFilter = null,
        CancellationToken cancellationToken = default)
    {
        // Counts in the result are filled in as objects are loaded, and the failure figures are
        // derived only at the end.
        var result = new CopyResult();
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        // Determine if we need custom data transfer:
        // - SKIP-BLOB tables/columns: table structure transferred, specified blob columns set to NULL
        // - STRUCTURE-ONLY tables: configured tables or threshold-based selection (rows/size),
        //   only schema transferred
        // - Data-only mode with specific tables: SMO only handles tables, not views/procedures
        //   so custom data copier handles direct table-to-table copy without missing those objects
        var hasCustomDataRequirements =
            transferSettings.SkipBlobTables.Count > 0 ||
            transferSettings.SkipBlobColumns.Count > 0 ||
            transferSettings.StructureOnlyTables.Count > 0 ||
            transferSettings.StructureOnlyMinRows != null ||
            transferSettings.StructureOnlyMinSizeMB != null ||
            transferSettings.IsDataTablesMode;

        // Build source connection settings from the existing Database object
        var sourceConnectionSettings = new ConnectionSettings
        {
            Server = sourceDatabase.Parent.ConnectionContext.ServerInstance,
            Database = sourceDatabase.Name,
            UseWindowsAuthentication = sourceDatabase.Parent.ConnectionContext.LoginSecure,
            Username = sourceDatabase.Parent.ConnectionContext.Login,
            Password = sourceDatabase.Parent.ConnectionContext.Password,
            ConnectionTimeout = sourceDatabase.Parent.ConnectionContext.ConnectTimeout,
            TrustServerCertificate = sourceDatabase.Parent.ConnectionContext.TrustServerCertificate,
            Encrypt = sourceDatabase.Parent.ConnectionContext.EncryptConnection
        };

        // Ensure destination database exists before SMO Transfer runs
        progress.ReportPhase("Validating destination...", 1);
        // The destination must exist before SMO Transfer runs, because CreateTargetDatabase is
        // turned off below.
        var destService = new DestinationDatabaseService();
        destService.EnsureDatabaseExists(
            destinationSettings,
            transferSettings.CreateTargetDatabase,
            sourceDatabase.Collation,
            transferSettings.DestinationDataPath,
            transferSettings.DestinationLogPath);

        // Create SMO Transfer object
        var transfer = new Transfer(sourceDatabase);

        // Configure destination server connection
        transfer.DestinationServer = destinationSettings.Server;
        transfer.DestinationDatabase = destinationSettings.Database;
        transfer.DestinationLoginSecure = destinationSettings.UseWindowsAuthentication;

        if (!destinationSettings.UseWindowsAuthentication)
        {
            transfer.DestinationLogin = destinationSettings.Username;
            transfer.DestinationPassword = destinationSettings.Password;
        }
        // This connection carries the encryption and certificate trust settings as well; SMO uses
        // it in place of the server and login above.
        transfer.DestinationServerConnection = new DatabaseConnectionService().ConnectToServer(destinationSettings).ConnectionContext;

        // Configure transfer options
        transfer.CreateTargetDatabase = false;
        // Only the objects in ObjectList are scripted, and dependencies are not added, so each
        // filter decides exactly what reaches the destination.
        transfer.DropDestinationObjectsFirst = transferSettings.DropDestinationObjectsFirst;
        transfer.CopySchema = transferSettings.CopySchema;
        // When custom requirements exist, SMO copies schema only and table data is copied later by
        // CustomDataTransferService.
        transfer.CopyData = !hasCustomDataRequirements && transferSettings.CopyData;
        transfer.CopyAllObjects = false;

        // Script options
        transfer.Options.WithDependencies = false;
        transfer.Options.DriAll = true;
        transfer.Options.Indexes = true;
        transfer.Options.Triggers = true;
        // ContinueScriptingOnError mirrors ContinueOnError, so a failed object does not stop the
        // remaining scripts.
        transfer.Options.ContinueScriptingOnError = transferSettings.ContinueOnError;

        // Query full source catalog and selectively fetch only filtered objects
        progress.ReportPhase("Querying database catalog...", 1);
        // The catalog query lists names cheaply; SMO objects are then fetched one by one instead
        // of loading whole collections.
        var catalogService = new DatabaseCatalogQueryService(sourceConnectionSettings);
        var allCatalogObjects = await catalogService.GetAllUserObjectsAsync(cancellationToken);

        // Apply schema filter first to get eligible objects
        var eligibleObjects = allCatalogObjects
            .Where(obj => filter.ShouldInclude(obj.Name, obj.Schema))
            .ToList();

        // Separate by type (tables get additional table filtering)
        var eligibleTables = eligibleObjects
            .Where(obj => obj.IsTable)
            .Where(obj => tableFilter == null || tableFilter.ShouldInclude(obj.Name, obj.Schema))
            .ToList();

        // The table filter is not applied to non-table objects, so views and procedures pass with
        // the schema filter alone.
        var eligibleNonTables = eligibleObjects
            .Where(obj => !obj.IsTable)
            .ToList();

        // Count objects excluded by filters for reporting
        result.SkippedObjects = allCatalogObjects.Count - eligibleTables.Count - eligibleNonTables.Count;

        progress.ReportPhase("Loading filtered objects...", eligibleTables.Count + eligibleNonTables.Count);

        // Add objects to Transfer using SMO named indexers (targeted lookup, no full collection load)
        var objectCount = 0;
        var eligibleTableNames = new List<(string Schema, string Name)>();

        // Tables
        progress.ReportProgress("Loading tables...", 0, eligibleTables.Count + eligibleNonTables.Count);
        foreach (var objInfo in eligibleTables)
        {
            // A table that is in the catalog but missing from SMO is warned about and left out of
            // both the transfer and the data copy.
            var table = sourceDatabase.Tables[objInfo.Name, objInfo.Schema];
            if (table != null)
            {
                transfer.ObjectList.Add(table);
                result.TotalObjects++;
                result.Statistics.TablesProcessed++;
                eligibleTableNames.Add((objInfo.Schema, objInfo.Name));
                ++objectCount;
            }
            else
            {
                Log.Warning("Table {Schema}.{Name} found in catalog but not in SMO", objInfo.Schema, objInfo.Name);
            }
        }

        // Views
        progress.ReportProgress("Loading views...", objectCount, eligibleTables.Count + eligibleNonTables.Count);
        foreach (var objInfo in eligibleNonTables.Where(o => o.IsView))
        {
            var view = sourceDatabase.Views[objInfo.Name, objInfo.Schema];
            if (view != null)
            {
                transfer.ObjectList.Add(view);
                result.TotalObjects++;
                result.Statistics.ViewsProcessed++;
                ++objectCount;
            }
        }

        // Stored Procedures
        progress.ReportProgress("Loading procedures...", objectCount, eligibleTables.Count + eligibleNonTables.Count);
        foreach (var objInfo in eligibleNonTables.Where(o => o.IsStoredProcedure))
        {
            var proc = sourceDatabase.StoredProcedures[objInfo.Name, objInfo.Schema];
            if (proc != null)
            {
                transfer.ObjectList.Add(proc);
                result.TotalObjects++;
                result.Statistics.StoredProceduresProcessed++;
                ++objectCount;
            }
        }

        // Functions
        progress.ReportProgress("Loading functions...", objectCount, eligibleTables.Count + eligibleNonTables.Count);
        foreach (var objInfo in eligibleNonTables.Where(o => o.IsFunction))
        {
            var func = sourceDatabase.UserDefinedFunctions[objInfo.Name, objInfo.Schema];
            if (func != null)
            {
                transfer.ObjectList.Add(func);
                result.TotalObjects++;
                result.Statistics.FunctionsProcessed++;
                ++objectCount;
            }
        }

        // Triggers (DDL triggers at database level, matched by name)
        progress.ReportProgress("Loading triggers...", objectCount, eligibleTables.Count + eligibleNonTables.Count);
        foreach (var objInfo in eligibleNonTables.Where(o => o.IsTrigger))
        {
            DatabaseDdlTrigger? trigger = null;
            // Database DDL triggers are found by linear search using a case-insensitive name
            // match, and the schema is ignored.
            foreach (DatabaseDdlTrigger t in sourceDatabase.Triggers)
            {
                if (string.Equals(t.Name, objInfo.Name, StringComparison.OrdinalIgnoreCase))
                {
                    trigger = t;
                    break;
                }
            }

            if (trigger != null)
            {
                transfer.ObjectList.Add(trigger);
                result.TotalObjects++;
                result.Statistics.TriggersProcessed++;
                ++objectCount;
            }
        }

        Log.Information("Loaded {Count} objects via direct lookup (skipped {Skipped})",
            objectCount, result.SkippedObjects);

        // Transfer schema
        progress.ReportPhase("Transferring schema...", objectCount);

        var schemaProgress = 0;
        // The counter advances on every event, so it can go above objectCount.
        transfer.DataTransferEvent += (sender, e) =>
        {
            progress.ReportProgress(
                $"{e.DataTransferEventType}: object {++schemaProgress}/{objectCount}",
                schemaProgress,
                objectCount);
        };

        try
        {
            // The token is only checked before the task starts; once TransferData runs it cannot
            // be cancelled.
            await Task.Run(() => { transfer.TransferData(); }, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A schema failure is recorded as one error, then rethrown unless ContinueOnError is
            // set. A cancellation is not a failure and always ends the run.
            result.Errors.Add(new OperationError(
                "Schema transfer",
                DatabaseObjectType.Table,
                GetFullExceptionMessage(ex),
                ex.ToString(),
                DateTime.UtcNow,
                "Schema transfer",
                "Destination"));

            if (!transferSettings.ContinueOnError)
            {
                throw;
            }
        }

        // Transfer data using custom copier when requested:
        // - When skip-blob/structure-only features are enabled
        // - On --data-only with --tables (SMO's CopyData only handles tables, not views/procs)
        try
        {
            // The data phase runs even after a schema error when ContinueOnError is set, so tables
            // that failed to create fail again here.
            if (hasCustomDataRequirements && transferSettings.CopyData)
            {
                var customDataService = new CustomDataTransferService(
                    transferSettings,
                    sourceConnectionSettings,
                    destinationSettings);
                progress.ReportPhase("Transferring data with custom options", result.Statistics.TablesProcessed);
                await TransferTablesDataAsync(
                    sourceConnectionSettings,
                    customDataService,
                    progress,
                    eligibleTableNames,
                    result,
                    transferSettings,
                    cancellationToken);
            }
        }
        catch (MaxErrorsReachedException)
        {
            // Reaching the error limit ends the data phase without rethrowing, and the partial
            // result is still returned.
            Log.Warning("Transfer stopped: maximum error count ({MaxErrors}) reached", transferSettings.MaxErrors);
        }
        catch (Exception ex) when (transferSettings.ContinueOnError && ex is not OperationCanceledException)
        {
            result.Errors.Add(new OperationError(
                "Data transfer",
                DatabaseObjectType.Table,
                GetFullExceptionMessage(ex),
                ex.ToString(),
                DateTime.UtcNow,
                "Data transfer",
                null));
        }

        // Errors from different phases are counted together, so FailedObjects can exceed
        // TotalObjects; Max keeps SuccessfulObjects from going below 0.
        result.FailedObjects = result.Errors.Count;
        result.SuccessfulObjects = Math.Max(0, result.TotalObjects - result.FailedObjects);
        result.Duration = stopwatch.Elapsed;

        return result;
    }

    /// <summary>
    /// Transfers table data using the custom copier, respecting dependency order,
    /// skip-blob settings, and structure-only tables.
    /// </summary>
    private static async Task TransferTablesDataAsync(
        ConnectionSettings sourceSettings,
        CustomDataTransferService customDataService,
        IProgressReporter progress,
        List<(string Schema, string Name)> eligibleTables,
        CopyResult result,
        TransferSettings transferSettings,
        CancellationToken cancellationToken)
    {
        // Resolve dependency order for eligible tables
        var fullTableNames = eligibleTables.Select(t => $"{t.Schema}.{t.Name}").ToList();
        progress.ReportProgress("Resolving table dependencies...", 0, eligibleTables.Count);
        var resolver = new DependencyResolver(sourceSettings);
        // Tables are copied in dependency order, so referenced tables are filled before the tables
        // that point to them.
        var orderedTables = await resolver.GetTableOrderAsync(fullTableNames, cancellationToken);

        // Build lookup by full name
        var nameLookup = eligibleTables.ToDictionary(
            t => $"{t.Schema}.{t.Name}",
            t => t,
            StringComparer.OrdinalIgnoreCase);

        var tableIndex = 0;
        var totalTables = orderedTables.Count;

        foreach (var fullName in orderedTables)
        {
            // A cancellation stops the copy before the next table.
            cancellationToken.ThrowIfCancellationRequested();
            // Names from the resolver that are not in the eligible set are skipped, and the lookup
            // ignores case.
            if (!nameLookup.TryGetValue(fullName, out var tableInfo))
                continue;

            var isStructureOnly = await customDataService.ShouldBeStructureOnlyAsync(tableInfo.Schema, tableInfo.Name);
            var tableSkipBlobs = customDataService.ShouldSkipBlobs(tableInfo.Schema, tableInfo.Name);
            tableIndex++;

            if (isStructureOnly)
            {
                progress.ReportProgress($"Table {tableIndex}/{totalTables}: {fullName} (structure-only)", tableIndex, totalTables);
                continue;
            }

            // While a table is copying, progress shows the previous count and reaches tableIndex
            // only after it completes.
            progress.ReportProgress($"Table {tableIndex}/{totalTables}: {fullName}", tableIndex - 1, totalTables);

            try
            {
                // Capturing idx freezes the index for the callback, which must report the table it
                // was started for.
                var idx = tableIndex; // capture for lambda
                await customDataService.TransferTableDataAsync(
                    tableInfo.Schema,
                    tableInfo.Name,
                    tableSkipBlobs,
                    rowsCopied =>
                    {
                        progress.ReportProgress($"Table {idx}/{totalTables}: {fullName} - {rowsCopied:N0} rows", idx - 1, totalTables);
                    });
                progress.ReportProgress($"Table {tableIndex}/{totalTables}: {fullName}", tableIndex, totalTables);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error transferring data for table {TableName}", fullName);

                // A TransferSideException is unwrapped, so the error records the real cause and
                // whether the source or destination side failed.
                var side = (ex as TransferSideException)?.Side;
                var actualEx = ex is TransferSideException tse ? tse.InnerException : ex;

                // The failure count is raised here, but it is overwritten with Errors.Count once
                // the transfer ends.
                result.FailedObjects++;
                result.Errors.Add(new OperationError(
                    fullName,
                    DatabaseObjectType.Table,
                    GetFullExceptionMessage(actualEx),
                    actualEx.ToString(),
                    DateTime.UtcNow,
                    "Data transfer",
                    side));

                // With MaxErrors 3, the third error throws; when MaxErrors is 0 there is no limit.
                if (transferSettings.MaxErrors > 0 && result.Errors.Count >= transferSettings.MaxErrors)
                {
                    throw new MaxErrorsReachedException(transferSettings.MaxErrors);
                }

                if (!transferSettings.ContinueOnError)
                    throw;
            }
        }
    }

    /// <summary>
    /// Flattens an exception chain into a single readable message.
    /// </summary>
    private static string GetFullExceptionMessage(Exception ex)
    {
        var messages = new List<string>();
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            messages.Add(e.Message);
        }
        // Messages are joined from outer to inner, as in "Outer → Inner".
        return string.Join(" → ", messages);
    }
}
