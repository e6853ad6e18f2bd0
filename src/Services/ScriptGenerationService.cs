/*
 * Writes T-SQL scripts for the user objects of a source database into one subfolder per object
 * kind under an output folder, and can also write INSERT data scripts for tables into a Data
 * subfolder. GenerateScriptsAsync runs fixed phases. Each phase lists objects through a Get*
 * enumerator, filters them, and passes each one to ScriptObjectAsync, which writes one file per
 * object with a GO line after every scripted statement. One Scripter built from ScriptingSettings
 * serves all phases, while ScriptTableDataAsync uses its own data-only Scripter. Successes,
 * failures and counts build up in a single CopyResult shared by the phases and the data pass.
 */
using System.Text;
using Microsoft.SqlServer.Management.Sdk.Sfc;
using Microsoft.SqlServer.Management.Smo;
using SqlCopy.Configuration;
using SqlCopy.Models;
using SqlCopy.Services.Interfaces;

namespace SqlCopy.Services;

/// <summary>
/// Service for generating T-SQL scripts from database objects
/// </summary>
public class ScriptGenerationService : IScriptGenerationService
{
    public async Task<CopyResult> GenerateScriptsAsync(
        Microsoft.SqlServer.Management.Smo.Database sourceDatabase,
        string outputFolder,
        ScriptingSettings settings,
        IObjectFilterService filter,
        IProgressReporter progress,
        IObjectFilterService? tableFilter = null,
        CancellationToken cancellationToken = default)
    {
        var result = new CopyResult();
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        // Ensure output folder exists
        Directory.CreateDirectory(outputFolder);

        // Get scripting options
        var scriptingOptions = BuildScriptingOptions(settings);

        // Create scripter
        var scripter = new Scripter(sourceDatabase.Parent) { Options = scriptingOptions };

        // Script objects by type
        var phases = new (string Name, DatabaseObjectType Type, Func<IEnumerable<(SqlSmoObject Obj, string Name, string Schema)>> Getter)[]
        {
            ("Schemas", DatabaseObjectType.Schema, () => GetSchemas(sourceDatabase)),
            ("UserDefinedTypes", DatabaseObjectType.UserDefinedType, () => GetUserDefinedTypes(sourceDatabase)),
            ("Tables", DatabaseObjectType.Table, () => GetTables(sourceDatabase)),
            ("Views", DatabaseObjectType.View, () => GetViews(sourceDatabase)),
            ("StoredProcedures", DatabaseObjectType.StoredProcedure, () => GetStoredProcedures(sourceDatabase)),
            ("UserDefinedFunctions", DatabaseObjectType.UserDefinedFunction, () => GetFunctions(sourceDatabase)),
            ("Triggers", DatabaseObjectType.Trigger, () => GetTriggers(sourceDatabase))
        };

        // Each phase name must match a folder in the execution order used when the scripts are
        // replayed; the order here only sets the order in which files are written, not the order
        // in which they later run.
        foreach (var (phaseName, objectType, getter) in phases)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var subfolder = Path.Combine(outputFolder, phaseName);
            // The subfolder is created before the object count is checked, so phases with no
            // objects still leave an empty folder.
            Directory.CreateDirectory(subfolder);

            // Every object must pass the main filter, and tables must also pass tableFilter when
            // one is given. For example, dbo.Orders is dropped if tableFilter rejects it, even
            // when filter accepts it, while views are never checked against tableFilter.
            var objects = getter()
                .Where(o => filter.ShouldInclude(o.Name, o.Schema))
                .Where(o => objectType != DatabaseObjectType.Table || tableFilter == null || tableFilter.ShouldInclude(o.Name, o.Schema))
                .ToList();
            if (objects.Count == 0) continue;

            progress.ReportPhase($"Scripting {phaseName}", objects.Count);

            foreach (var (obj, name, schema) in objects)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Schemas and database triggers carry an empty schema, so their full name is just
                // the name, and this full name also becomes the file name.
                var fullName = string.IsNullOrEmpty(schema) ? name : $"{schema}.{name}";

                try
                {
                    // If ContinueOnError is false the exception filter does not match, so the
                    // exception ends the whole generation, including the data pass.
                    await ScriptObjectAsync(scripter, obj, fullName, subfolder, settings, cancellationToken);
                    result.SuccessfulObjects++;
                    // ScriptFilesGenerated counts only structure files, and data files are never
                    // added to it.
                    result.Statistics.ScriptFilesGenerated++;
                    UpdateStatistics(result.Statistics, objectType);
                    progress.ReportObjectProcessed(fullName, true, null);
                }
                catch (Exception ex) when (settings.ContinueOnError)
                {
                    result.FailedObjects++;
                    result.Errors.Add(new OperationError(fullName, objectType, ex.Message, ex.StackTrace, DateTime.UtcNow, null, null));
                    progress.ReportObjectProcessed(fullName, false, ex.Message);
                }

                result.TotalObjects++;
            }
        }

        // Script data if requested
        if (settings.ScriptData)
        {
            // Runs after every structure phase and writes into the same shared result.
            await ScriptTableDataAsync(sourceDatabase, outputFolder, settings, filter, progress, result, tableFilter, cancellationToken);
        }

        result.Duration = stopwatch.Elapsed;
        return result;
    }

    private async Task ScriptTableDataAsync(
        Microsoft.SqlServer.Management.Smo.Database sourceDatabase,
        string outputFolder,
        ScriptingSettings settings,
        IObjectFilterService filter,
        IProgressReporter progress,
        CopyResult result,
        IObjectFilterService? tableFilter,
        CancellationToken cancellationToken)
    {
        var dataFolder = Path.Combine(outputFolder, "Data");
        Directory.CreateDirectory(dataFolder);

        // Unlike the Tables phase, both filters apply here without a type check; with no
        // tableFilter, this selects the same tables as the Tables phase.
        var tables = GetTables(sourceDatabase)
            .Where(t => filter.ShouldInclude(t.Name, t.Schema))
            .Where(t => tableFilter == null || tableFilter.ShouldInclude(t.Name, t.Schema))
            .ToList();

        if (tables.Count == 0) return;

        progress.ReportPhase("Scripting Data", tables.Count);

        // Create a dedicated scripter for data with proper options
        var dataScripter = new Scripter(sourceDatabase.Parent)
        {
            Options = new ScriptingOptions
            {
                ScriptData = true,
                ScriptSchema = false,
                ScriptDrops = false,
                IncludeHeaders = settings.IncludeHeaders,
                EnforceScriptingOptions = true,
                ContinueScriptingOnError = settings.ContinueOnError
            }
        };

        // The data scripter sets ScriptSchema off and ScriptData on, so EnumScript yields only
        // data statements and no CREATE TABLE.
        foreach (var (obj, name, schema) in tables)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Always schema-qualified, since every table has a schema.
            var fullName = $"{schema}.{name}";

            try
            {
                var urn = new Urn[] { ((Table)obj).Urn };
                var script = dataScripter.EnumScript(urn);
                
                var fileName = SanitizeFileName($"{schema}.{name}.data.sql");
                var filePath = Path.Combine(dataFolder, fileName);

                // Passing false overwrites any existing file, so rerunning into the same folder
                // replaces earlier data output.
                await using var writer = new StreamWriter(filePath, false, Encoding.UTF8);
                int rowCount = 0;
                // No GO lines are written into data files, so on replay each data file runs as a
                // single batch.
                foreach (var line in script)
                {
                    await writer.WriteLineAsync(line);
                    // Rows are counted as lines that start with INSERT. For example, 3 INSERT
                    // lines add 3 to RowsCopied, which here means rows scripted, not rows written
                    // to a server.
                    if (line.StartsWith("INSERT", StringComparison.OrdinalIgnoreCase))
                        rowCount++;
                }

                result.Statistics.RowsCopied += rowCount;
                progress.ReportObjectProcessed(fullName, true, null);
            }
            catch (Exception ex) when (settings.ContinueOnError)
            {
                // A data failure adds an error entry but leaves SuccessfulObjects, FailedObjects
                // and TotalObjects unchanged.
                result.Errors.Add(new OperationError(fullName, DatabaseObjectType.Table, $"Data script error: {ex.Message}", ex.StackTrace, DateTime.UtcNow, null, null));
                progress.ReportObjectProcessed(fullName, false, ex.Message);
            }
        }
    }

    private static async Task ScriptObjectAsync(
        Scripter scripter,
        SqlSmoObject obj,
        string fullName,
        string outputFolder,
        ScriptingSettings settings,
        CancellationToken cancellationToken)
    {
        // Scripting by URN through the shared scripter applies the options from
        // BuildScriptingOptions, including dependent objects when WithDependencies is set.
        var urn = new Urn[] { obj.Urn };
        var scripts = scripter.Script(urn);

        // For example, schema dbo and name Orders give dbo.Orders.sql.
        var fileName = SanitizeFileName($"{fullName}.sql");
        var filePath = Path.Combine(outputFolder, fileName);

        await using var writer = new StreamWriter(filePath, false, Encoding.UTF8);
        
        foreach (string script in scripts)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A GO line after each statement matches the separator that the execution service
            // splits on, so each statement becomes its own batch on replay, and the blank line
            // after it is skipped there as whitespace.
            await writer.WriteLineAsync(script);
            // Add GO batch separator
            await writer.WriteLineAsync("GO");
            await writer.WriteLineAsync();
        }
    }

    private static ScriptingOptions BuildScriptingOptions(ScriptingSettings settings)
    {
        // ScriptConstraints turns every Dri* key and constraint option on or off together;
        // ScriptSchema stays on and ScriptDrops off, so the scripts only create objects.
        return new ScriptingOptions
        {
            ScriptDrops = false,
            IncludeIfNotExists = settings.IncludeIfNotExists,
            Indexes = settings.ScriptIndexes,
            Triggers = settings.ScriptTriggers,
            DriAllConstraints = settings.ScriptConstraints,
            DriAll = settings.ScriptConstraints,
            DriAllKeys = settings.ScriptConstraints,
            DriForeignKeys = settings.ScriptConstraints,
            DriPrimaryKey = settings.ScriptConstraints,
            DriUniqueKeys = settings.ScriptConstraints,
            DriDefaults = settings.ScriptConstraints,
            DriChecks = settings.ScriptConstraints,
            Permissions = settings.ScriptPermissions,
            IncludeHeaders = settings.IncludeHeaders,
            SchemaQualify = settings.SchemaQualify,
            WithDependencies = settings.WithDependencies,
            ContinueScriptingOnError = settings.ContinueOnError,
            ScriptSchema = true,
            EnforceScriptingOptions = true,
            NoCommandTerminator = false,
            AnsiPadding = true
        };
    }

    /// <summary>
    /// System schemas are skipped, and user schemas get an empty schema part so that filters see
    /// only the schema name.
    /// </summary>
    private static IEnumerable<(SqlSmoObject Obj, string Name, string Schema)> GetSchemas(Microsoft.SqlServer.Management.Smo.Database database)
    {
        foreach (Schema schema in database.Schemas)
        {
            if (!schema.IsSystemObject)
                yield return (schema, schema.Name, string.Empty);
        }
    }

    /// <summary>
    /// No IsSystemObject check is made here. CLR types, alias data types and table types are all
    /// yielded into the single UserDefinedTypes phase.
    /// </summary>
    private static IEnumerable<(SqlSmoObject Obj, string Name, string Schema)> GetUserDefinedTypes(Microsoft.SqlServer.Management.Smo.Database database)
    {
        foreach (UserDefinedType t in database.UserDefinedTypes)
            yield return (t, t.Name, t.Schema);

        foreach (UserDefinedDataType t in database.UserDefinedDataTypes)
            yield return (t, t.Name, t.Schema);

        foreach (UserDefinedTableType t in database.UserDefinedTableTypes)
            yield return (t, t.Name, t.Schema);
    }

    private static IEnumerable<(SqlSmoObject Obj, string Name, string Schema)> GetTables(Microsoft.SqlServer.Management.Smo.Database database)
    {
        foreach (Table t in database.Tables)
        {
            if (!t.IsSystemObject)
                yield return (t, t.Name, t.Schema);
        }
    }

    private static IEnumerable<(SqlSmoObject Obj, string Name, string Schema)> GetViews(Microsoft.SqlServer.Management.Smo.Database database)
    {
        foreach (View v in database.Views)
        {
            if (!v.IsSystemObject)
                yield return (v, v.Name, v.Schema);
        }
    }

    private static IEnumerable<(SqlSmoObject Obj, string Name, string Schema)> GetStoredProcedures(Microsoft.SqlServer.Management.Smo.Database database)
    {
        foreach (StoredProcedure sp in database.StoredProcedures)
        {
            if (!sp.IsSystemObject)
                yield return (sp, sp.Name, sp.Schema);
        }
    }

    private static IEnumerable<(SqlSmoObject Obj, string Name, string Schema)> GetFunctions(Microsoft.SqlServer.Management.Smo.Database database)
    {
        foreach (UserDefinedFunction f in database.UserDefinedFunctions)
        {
            if (!f.IsSystemObject)
                yield return (f, f.Name, f.Schema);
        }
    }

    private static IEnumerable<(SqlSmoObject Obj, string Name, string Schema)> GetTriggers(Microsoft.SqlServer.Management.Smo.Database database)
    {
        // Only database-level DDL triggers are enumerated here, and they get an empty schema.
        foreach (DatabaseDdlTrigger t in database.Triggers)
        {
            if (!t.IsSystemObject)
                yield return (t, t.Name, string.Empty);
        }
    }

    /// <summary>
    /// Schema and UserDefinedType successes have no counter of their own.
    /// </summary>
    private static void UpdateStatistics(TransferStatistics stats, DatabaseObjectType objectType)
    {
        switch (objectType)
        {
            case DatabaseObjectType.Table:
                stats.TablesProcessed++;
                break;
            case DatabaseObjectType.View:
                stats.ViewsProcessed++;
                break;
            case DatabaseObjectType.StoredProcedure:
                stats.StoredProceduresProcessed++;
                break;
            case DatabaseObjectType.UserDefinedFunction:
                stats.FunctionsProcessed++;
                break;
            case DatabaseObjectType.Trigger:
                stats.TriggersProcessed++;
                break;
        }
    }

    private static string SanitizeFileName(string fileName)
    {
        var invalidChars = Path.GetInvalidFileNameChars();
        // Invalid characters are dropped and each run of them becomes one underscore. For example,
        // "a/b.sql" and "a//b.sql" both become "a_b.sql". Invalid characters at the start or end
        // vanish without leaving an underscore.
        return string.Join("_", fileName.Split(invalidChars, StringSplitOptions.RemoveEmptyEntries));
    }
}
