using System.Diagnostics;
using System.Runtime.ExceptionServices;
using Microsoft.Data.SqlClient;
using Serilog;
using SqlCopy.Configuration;
using SqlCopy.Models;
using SqlCopy.Services.Interfaces;

namespace SqlCopy.Services;

/// <summary>
/// Copies a database from source to destination in phases: destination check, catalog, drops,
/// schemas and alias types, tables, data by foreign-key tiers, functions, deferred computed
/// columns, indexes, the other modules, and foreign keys. Failures become errors with their phase
/// and side; ContinueOnError and MaxErrors apply as in the data transfer.
/// </summary>
public class TransferOrchestrator
{
    /// <summary>
    /// Runs the transfer. Failures of single objects are recorded in the result; a source or
    /// destination that cannot be reached throws.
    /// </summary>
    public async Task<CopyResult> RunAsync(
        ConnectionSettings source,
        ConnectionSettings destination,
        TransferSettings transferSettings,
        IObjectFilterService filter,
        IProgressReporter progress,
        IObjectFilterService? tableFilter = null,
        CancellationToken cancellationToken = default)
    {
        var result = new CopyResult();
        var stopwatch = Stopwatch.StartNew();

        // SMO is used only to create the database; otherwise opening the connection below fails
        // with the server's own error when the database does not exist.
        if (transferSettings.CreateTargetDatabase)
        {
            progress.ReportPhase("Preparing destination database", 1);
            var collation = await new SchemaCatalogService(source).GetDatabaseCollationAsync(cancellationToken);
            new DestinationDatabaseService().EnsureDatabaseExists(
                destination, true, collation, transferSettings.DestinationDataPath, transferSettings.DestinationLogPath);
            progress.IncrementProgress();
        }

        await using var destConnection = new SqlConnection(ConnectionFactory.BuildConnectionString(destination));
        await destConnection.OpenAsync(cancellationToken);

        var run = new TransferRun(source, destination, transferSettings, progress, result,
            new TsqlBatchExecutor(destConnection), cancellationToken);
        try
        {
            await run.ExecuteAsync(filter, tableFilter);
        }
        catch (MaxErrorsReachedException)
        {
            // The remaining phases are not run; the partial result is returned.
            Log.Warning("Transfer stopped: maximum error count ({MaxErrors}) reached", transferSettings.MaxErrors);
        }

        // Errors of every phase count, so FailedObjects can exceed TotalObjects.
        result.FailedObjects = result.Errors.Count;
        result.SuccessfulObjects = Math.Max(0, result.TotalObjects - result.FailedObjects);
        result.Duration = stopwatch.Elapsed;
        Log.Information("Transfer finished: {Total} objects, {Failed} errors, {Skipped} skipped in {Duration}",
            result.TotalObjects, result.FailedObjects, result.SkippedObjects, result.Duration);
        return result;
    }

    /// <summary>
    /// The state of one run, so the phases share the result, settings and destination executor.
    /// </summary>
    private sealed class TransferRun(
        ConnectionSettings source,
        ConnectionSettings destination,
        TransferSettings settings,
        IProgressReporter progress,
        CopyResult result,
        TsqlBatchExecutor executor,
        CancellationToken cancellationToken)
    {
        public async Task ExecuteAsync(IObjectFilterService filter, IObjectFilterService? tableFilter)
        {
            progress.ReportPhase("Reading source catalog", 1);
            var all = await new DatabaseCatalogQueryService(source).GetAllUserObjectsAsync();
            var kept = all.Where(o => filter.ShouldInclude(o.Name, o.Schema)).ToList();
            var tables = kept
                .Where(o => o.IsTable && (tableFilter == null || tableFilter.ShouldInclude(o.Name, o.Schema)))
                .ToList();
            var modules = kept.Where(o => !o.IsTable && !(settings.SkipTriggers && o.IsTrigger)).ToList();
            result.SkippedObjects = all.Count - tables.Count - modules.Count;
            progress.IncrementProgress();
            Log.Information("Transfer covers {Tables} tables and {Modules} modules ({Skipped} skipped)",
                tables.Count, modules.Count, result.SkippedObjects);

            if (settings.CopySchema || settings.CopyData)
            {
                result.TotalObjects += tables.Count;
                result.Statistics.TablesProcessed = tables.Count;
            }

            var bundles = new List<TableDdlBundle>();
            var dataTables = tables;
            if (settings.CopySchema)
            {
                var existingTables = await PrepareDestinationAsync(tables, modules);
                await CreateSchemasAndTypesAsync();
                (bundles, dataTables) = await CreateTablesAsync(tables, existingTables);
            }

            if (settings.CopyData && dataTables.Count > 0)
            {
                var dataService = new ParallelDataTransferService(settings, source, destination);
                await dataService.TransferAllAsync(
                    dataTables.Select(t => (t.Schema, t.Name)).ToList(), progress, result, cancellationToken);
            }

            var definitions = new List<ModuleDefinition>();
            if ((settings.CopySchema || settings.ModulesOnly) && modules.Count > 0)
                definitions = await ReadModulesAsync(modules);

            if (settings.CopySchema)
            {
                // Same order as executing scripted files: functions before the computed columns
                // that call them, and foreign keys last.
                await ApplyModulesAsync("Creating functions", definitions.Where(m => m.Kind == ModuleKind.Function).ToList());
                await RunScriptsAsync("Adding deferred computed columns", "Deferred columns", bundles
                    .SelectMany(b => b.DeferredComputedColumnScripts.Select(s => (Name(b), DatabaseObjectType.Table, s))).ToList());
                await RunScriptsAsync("Creating indexes", "Indexes", bundles
                    .SelectMany(b => b.IndexScripts.Select(s => (Name(b), DatabaseObjectType.Index, s))).ToList());
                await ApplyModulesAsync("Creating views, procedures and triggers",
                    definitions.Where(m => m.Kind != ModuleKind.Function).ToList());
                if (settings.ApplyForeignKeysAfterData)
                {
                    await RunScriptsAsync("Creating foreign keys", "Foreign keys", bundles
                        .SelectMany(b => b.ForeignKeyScripts.Select(s => (Name(b), DatabaseObjectType.Constraint, s))).ToList());
                }
            }
            else if (settings.ModulesOnly)
            {
                await ApplyModulesAsync("Applying modules", definitions);
            }
        }

        /// <summary>
        /// Drops the destination's tables and modules of this run when asked to, and returns the
        /// names of the run's tables that are still at the destination.
        /// </summary>
        private async Task<HashSet<string>> PrepareDestinationAsync(List<DbObjectInfo> tables, List<DbObjectInfo> modules)
        {
            var runNames = tables.Concat(modules).Select(Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var present = (await new DatabaseCatalogQueryService(destination).GetAllUserObjectsAsync())
                .Where(o => runNames.Contains(Name(o)))
                .ToList();
            var presentTables = present.Where(o => o.IsTable).Select(Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (!settings.DropDestinationObjectsFirst || present.Count == 0)
                return presentTables;

            progress.ReportPhase("Dropping destination objects", present.Count);

            // Triggers, procedures and views first, since they may be bound to the tables; functions
            // after the tables, whose computed columns may call them.
            foreach (var m in present.Where(o => !o.IsTable && !o.IsFunction).OrderBy(DropRank))
                await DropModuleAsync(m);

            // Tables children before parents, by the destination's own foreign keys.
            var byName = present.Where(o => o.IsTable).ToDictionary(Name, StringComparer.OrdinalIgnoreCase);
            var levels = await new DependencyResolver(destination).GetTableLevelsAsync(byName.Keys.ToList(), cancellationToken);
            for (var i = levels.Count - 1; i >= 0; i--)
            {
                foreach (var name in levels[i])
                {
                    if (await RunOneAsync(name, DatabaseObjectType.Table, $"DROP TABLE {Quote(byName[name])}", "Drop"))
                        presentTables.Remove(name);
                }
            }
            foreach (var m in present.Where(o => o.IsFunction))
                await DropModuleAsync(m);
            return presentTables;
        }

        private async Task DropModuleAsync(DbObjectInfo m)
        {
            var kind = m.IsTrigger ? "TRIGGER" : m.IsStoredProcedure ? "PROCEDURE" : m.IsView ? "VIEW" : "FUNCTION";
            await RunOneAsync(Name(m), ObjectType(m), $"DROP {kind} {Quote(m)}", "Drop");
        }

        private static int DropRank(DbObjectInfo o) =>
            o.IsTrigger ? 0 : o.IsStoredProcedure ? 1 : 2;

        /// <summary>
        /// Creates the source's schemas (when missing) and the alias types the destination lacks.
        /// </summary>
        private async Task CreateSchemasAndTypesAsync()
        {
            var catalog = new SchemaCatalogService(source);
            var schemas = await catalog.GetSchemasAsync(cancellationToken);
            var types = (await catalog.GetUserDefinedTypesAsync(cancellationToken)).Where(u => !u.IsTableType).ToList();
            var destinationTypes = (await new SchemaCatalogService(destination).GetUserDefinedTypesAsync(cancellationToken))
                .Select(u => u.FullName)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            progress.ReportPhase("Creating schemas and types", schemas.Count + types.Count);
            foreach (var s in schemas)
            {
                // The statement ScriptCommand writes: CREATE SCHEMA must be alone in its batch.
                var sql = $"IF NOT EXISTS (SELECT 1 FROM sys.schemas WHERE name = N'{s.Name.Replace("'", "''")}') " +
                          $"EXEC('CREATE SCHEMA [{s.Name.Replace("]", "]]").Replace("'", "''")}]')";
                await RunOneAsync(s.Name, DatabaseObjectType.Schema, sql, "Schemas");
            }

            foreach (var u in types)
            {
                if (destinationTypes.Contains(u.FullName))
                {
                    progress.ReportObjectProcessed(u.FullName, true);
                    continue;
                }
                var nullability = u.IsNullable ? "NULL" : "NOT NULL";
                var sql = $"CREATE TYPE [{Esc(u.Schema)}].[{Esc(u.Name)}] FROM {TypeFormatter.FormatUserType(u)} {nullability};";
                await RunOneAsync(u.FullName, DatabaseObjectType.UserDefinedType, sql, "Types");
            }
        }

        /// <summary>
        /// Creates each table that is not at the destination yet. Returns the bundles of the created
        /// tables and the tables that go on to the data phase (all but those whose creation failed).
        /// </summary>
        private async Task<(List<TableDdlBundle> Bundles, List<DbObjectInfo> DataTables)> CreateTablesAsync(
            List<DbObjectInfo> tables, HashSet<string> existingTables)
        {
            var generator = new TableDdlGenerator(source);
            var bundles = new List<TableDdlBundle>();
            var failed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            progress.ReportPhase("Creating tables", tables.Count);
            foreach (var t in tables)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var name = Name(t);
                if (existingTables.Contains(name))
                {
                    // An existing table keeps its definition, indexes and keys; only data is copied.
                    Log.Warning("Table {Table} already exists at the destination; it is not created again", name);
                    progress.ReportObjectProcessed(name, true);
                    continue;
                }

                TableDdlBundle bundle;
                try
                {
                    bundle = await generator.GenerateAsync(t.Schema, t.Name, cancellationToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    failed.Add(name);
                    Record(name, DatabaseObjectType.Table, ex, "Create table", "Source");
                    continue;
                }

                if (await RunOneAsync(name, DatabaseObjectType.Table, bundle.CreateTable, "Create table"))
                    bundles.Add(bundle);
                else
                    failed.Add(name);
            }

            return (bundles, tables.Where(t => !failed.Contains(Name(t))).ToList());
        }

        /// <summary>
        /// Reads the run's module definitions from the source in dependency order. Modules that
        /// cannot be read (encrypted) count as skipped.
        /// </summary>
        private async Task<List<ModuleDefinition>> ReadModulesAsync(List<DbObjectInfo> modules)
        {
            progress.ReportPhase("Reading module definitions", 1);
            ModuleKind[]? kinds = settings.SkipTriggers
                ? [ModuleKind.View, ModuleKind.StoredProcedure, ModuleKind.Function]
                : null;
            var service = new ModuleDdlService(source, settings.DecryptViaSql, settings.GetEncryptedObjectsSql);
            var definitions = await service.ExtractAllAsync(kinds, modules.Select(Name), cancellationToken);
            definitions = await new ModuleDependencyResolver(source).OrderAsync(definitions, cancellationToken);
            progress.IncrementProgress();

            result.SkippedObjects += modules.Count - definitions.Count;
            result.TotalObjects += definitions.Count;
            result.Statistics.ViewsProcessed += definitions.Count(m => m.Kind == ModuleKind.View);
            result.Statistics.StoredProceduresProcessed += definitions.Count(m => m.Kind == ModuleKind.StoredProcedure);
            result.Statistics.FunctionsProcessed += definitions.Count(m => m.Kind == ModuleKind.Function);
            result.Statistics.TriggersProcessed += definitions.Count(m => m.Kind == ModuleKind.Trigger);
            return definitions;
        }

        /// <summary>
        /// Applies modules with retry passes; each module still failing becomes an error.
        /// </summary>
        private async Task ApplyModulesAsync(string phaseName, List<ModuleDefinition> modules)
        {
            if (modules.Count == 0) return;

            progress.ReportPhase(phaseName, modules.Count);
            var applier = new ModuleApplier(executor, useCreateOrAlter: settings.UseCreateOrAlter);
            var applied = await applier.ApplyAsync(
                modules,
                (m, ok) => { if (ok) progress.ReportObjectProcessed(m.FullName, true); },
                cancellationToken);

            foreach (var (module, error) in applied.Failed)
                Record(module.FullName, ObjectType(module.Kind), error, "Modules", "Destination");
        }

        private async Task RunScriptsAsync(string phaseName, string errorPhase,
            List<(string Name, DatabaseObjectType Type, string Sql)> scripts)
        {
            if (scripts.Count == 0) return;

            progress.ReportPhase(phaseName, scripts.Count);
            foreach (var (name, type, sql) in scripts)
                await RunOneAsync(name, type, sql, errorPhase);
        }

        /// <summary>
        /// Runs one script on the destination; a failure is recorded and false returned.
        /// </summary>
        private async Task<bool> RunOneAsync(string name, DatabaseObjectType type, string sql, string phase)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                await executor.ExecuteAsync(sql, cancellationToken);
                progress.ReportObjectProcessed(name, true);
                return true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Record(name, type, ex, phase, "Destination");
                return false;
            }
        }

        /// <summary>
        /// Records an error; rethrows it without ContinueOnError and throws MaxErrorsReachedException
        /// once MaxErrors (above zero) errors are recorded.
        /// </summary>
        private void Record(string name, DatabaseObjectType type, Exception ex, string phase, string side)
        {
            Log.Error(ex, "{Phase} failed for {Object} ({Side})", phase, name, side);
            result.Errors.Add(new OperationError(name, type, FullMessage(ex), ex.ToString(), DateTime.UtcNow, phase, side));
            progress.ReportObjectProcessed(name, false, ex.Message);

            if (settings.MaxErrors > 0 && result.Errors.Count >= settings.MaxErrors)
                throw new MaxErrorsReachedException(settings.MaxErrors);
            if (!settings.ContinueOnError)
                ExceptionDispatchInfo.Capture(ex).Throw();
        }

        private static string Name(DbObjectInfo o) => $"{o.Schema}.{o.Name}";

        private static string Name(TableDdlBundle b) => $"{b.Schema}.{b.TableName}";

        private static string Quote(DbObjectInfo o) => $"[{Esc(o.Schema)}].[{Esc(o.Name)}]";

        private static string Esc(string identifier) => identifier.Replace("]", "]]");

        private static DatabaseObjectType ObjectType(DbObjectInfo o) =>
            DatabaseCatalogService.TypeOf(o) ?? DatabaseObjectType.UserDefinedFunction;

        private static DatabaseObjectType ObjectType(ModuleKind kind) => kind switch
        {
            ModuleKind.View => DatabaseObjectType.View,
            ModuleKind.StoredProcedure => DatabaseObjectType.StoredProcedure,
            ModuleKind.Function => DatabaseObjectType.UserDefinedFunction,
            ModuleKind.Trigger => DatabaseObjectType.Trigger,
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Module kind has no object type")
        };

        /// <summary>
        /// "outer → inner" over the exception chain.
        /// </summary>
        private static string FullMessage(Exception ex)
        {
            var parts = new List<string>();
            for (Exception? e = ex; e != null; e = e.InnerException)
                parts.Add(e.Message);
            return string.Join(" → ", parts);
        }
    }
}
