using Microsoft.SqlServer.Management.Smo;
using SqlCopy.Models;

namespace SqlCopy.Services.Interfaces;

/// <summary>
/// Service for executing SQL scripts on a destination server.
/// </summary>
public interface IScriptExecutionService
{
    /// <summary>
    /// Execute all SQL scripts from a folder.
    /// </summary>
    /// <param name="destinationServer">Destination SQL Server.</param>
    /// <param name="databaseName">Target database name.</param>
    /// <param name="scriptsFolder">Folder containing SQL scripts.</param>
    /// <param name="continueOnError">Whether to continue on individual script errors.</param>
    /// <param name="progress">Progress reporter.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Result of script execution.</returns>
    Task<CopyResult> ExecuteScriptsAsync(
        Server destinationServer,
        string databaseName,
        string scriptsFolder,
        bool continueOnError,
        IProgressReporter progress,
        CancellationToken cancellationToken = default);
}
