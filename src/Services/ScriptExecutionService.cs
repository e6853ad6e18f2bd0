/*
 * Replays a folder of generated .sql scripts against a destination database, and creates that
 * database first if the server does not list it. ExecuteScriptsAsync walks the fixed subfolder
 * order and runs each folder's files in sorted path order. Each file goes to
 * ExecuteScriptFileAsync, which splits it into batches on GO lines and sends each batch through
 * ExecuteBatch. The outcome of each file is tallied into one CopyResult and reported to the
 * progress reporter, and the folder name decides which statistics counter a success increments.
 */
using System.Text;
using Microsoft.SqlServer.Management.Smo;
using SqlCopy.Models;
using SqlCopy.Services.Interfaces;
using System.Text.RegularExpressions;

namespace SqlCopy.Services;

/// <summary>
/// Service for executing generated T-SQL scripts
/// </summary>
public partial class ScriptExecutionService : IScriptExecutionService
{
    /// <summary>
    /// Folder names must match the subfolders written by script generation. Order matters: schemas
    /// and types must exist before the tables that use them, tables before the views and routines
    /// over them, functions before the views and procedures that call them, and data goes last so
    /// inserts find their tables.
    /// </summary>
    private static readonly string[] ExecutionOrder = new[]
    {
        "Schemas",
        "UserDefinedTypes",
        "Tables",
        "UserDefinedFunctions",
        "Views",
        "StoredProcedures",
        "Triggers",
        "Data"
    };

    public async Task<CopyResult> ExecuteScriptsAsync(
        Server destinationServer,
        string databaseName,
        string scriptsFolder,
        bool continueOnError,
        IProgressReporter progress,
        CancellationToken cancellationToken = default)
    {
        var result = new CopyResult();
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        // Get or create destination database
        var database = destinationServer.Databases[databaseName];
        // The SMO collection indexer gives null for an unknown name, so a missing database is
        // created with server defaults before any script runs, giving the Schemas scripts a
        // target.
        if (database == null)
        {
            database = new Database(destinationServer, databaseName);
            database.Create();
        }

        // Execute scripts in order
        foreach (var folder in ExecutionOrder)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var folderPath = Path.Combine(scriptsFolder, folder);
            // A missing subfolder, such as Data when no data was scripted, is skipped rather than
            // treated as an error.
            if (!Directory.Exists(folderPath))
                continue;

            // Sorting by full path gives a repeatable run order within a folder, since
            // Directory.GetFiles does not promise one.
            var scriptFiles = Directory.GetFiles(folderPath, "*.sql")
                .OrderBy(f => f)
                .ToList();

            if (scriptFiles.Count == 0)
                continue;

            var objectType = GetObjectTypeFromFolder(folder);
            progress.ReportPhase($"Executing {folder}", scriptFiles.Count);

            foreach (var scriptFile in scriptFiles)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var fileName = Path.GetFileNameWithoutExtension(scriptFile);
                try
                {
                    // When continueOnError is false the exception filter does not match, so the
                    // first failing file ends the whole run and no partial result is returned.
                    await ExecuteScriptFileAsync(database, scriptFile, cancellationToken);
                    result.SuccessfulObjects++;
                    // Files from the Data folder map to Table, so each successful data file also
                    // counts toward TablesProcessed.
                    UpdateStatistics(result.Statistics, objectType);
                    progress.ReportObjectProcessed(fileName, true, null);
                }
                catch (Exception ex) when (continueOnError)
                {
                    result.FailedObjects++;
                    result.Errors.Add(new OperationError(fileName, objectType, ex.Message, ex.StackTrace, DateTime.UtcNow, null, null));
                    progress.ReportObjectProcessed(fileName, false, ex.Message);
                }

                // Incremented after the try/catch, so when errors are tolerated it equals
                // successes plus failures.
                result.TotalObjects++;
            }
        }

        result.Duration = stopwatch.Elapsed;
        return result;
    }

    private static async Task ExecuteScriptFileAsync(Database database, string scriptFile, CancellationToken cancellationToken)
    {
        await using var fileStream = new FileStream(scriptFile, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var reader = new StreamReader(fileStream, Encoding.UTF8);
        var batchBuilder = new StringBuilder();

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // ReadLineAsync strips line endings and AppendLine adds them back, so multi-line
            // statements keep their line breaks inside a batch.
            var line = await reader.ReadLineAsync();
            if (line == null) break;

            // Check for GO separator
            if (IsGoBatchSeparator(line))
            {
                // The GO line itself is never sent, because it is a client-side batch separator
                // and not T-SQL.
                ExecuteBatch(database, batchBuilder);
                batchBuilder.Clear();
            }
            else
            {
                batchBuilder.AppendLine(line);
            }
        }

        // Execute remaining batch
        ExecuteBatch(database, batchBuilder);
    }

    private static void ExecuteBatch(Database database, StringBuilder batchBuilder)
    {
        if (batchBuilder.Length == 0)
            return;

        var batch = batchBuilder.ToString();

        // Skips whitespace-only batches, such as the blank line that script generation writes
        // after the final GO, which would otherwise reach the server as an empty command.
        if (string.IsNullOrWhiteSpace(batch))
            return;

        database.ExecuteNonQuery(batch);
    }

    /// <summary>
    /// Matches a line holding only GO, in any letter case and with surrounding whitespace. For
    /// example, "  go " matches, but "GO 5" and "GOTO x" do not match and stay in the batch.
    /// </summary>
    [GeneratedRegex(@"^\s*GO\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline)]
    private static partial Regex GoBatchRegex();

    private static bool IsGoBatchSeparator(string line)
    {
        return GoBatchRegex().IsMatch(line);
    }

    private static DatabaseObjectType GetObjectTypeFromFolder(string folder)
    {
        // Folder names not listed here fall back to Table, so this switch has to be kept in step
        // with ExecutionOrder.
        return folder switch
        {
            "Schemas" => DatabaseObjectType.Schema,
            "UserDefinedTypes" => DatabaseObjectType.UserDefinedType,
            "Tables" => DatabaseObjectType.Table,
            "Views" => DatabaseObjectType.View,
            "StoredProcedures" => DatabaseObjectType.StoredProcedure,
            "UserDefinedFunctions" => DatabaseObjectType.UserDefinedFunction,
            "Triggers" => DatabaseObjectType.Trigger,
            "Data" => DatabaseObjectType.Table,
            _ => DatabaseObjectType.Table
        };
    }

    private static void UpdateStatistics(TransferStatistics stats, DatabaseObjectType objectType)
    {
        // Schema and UserDefinedType have no counter, so their successes show only in
        // SuccessfulObjects.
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
}
