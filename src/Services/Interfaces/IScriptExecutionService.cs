using Microsoft.SqlServer.Management.Smo;
using SqlCopy.Models;

namespace SqlCopy.Services.Interfaces;

/// <summary>
/// Interface for script execution service
/// </summary>
public interface IScriptExecutionService
{
    /// <summary>
    /// Executes scripts from a local folder against a server
    /// </summary>
    /// <param name="destinationServer">Destination server</param>
    /// <param name="databaseName">Destination database name</param>
    /// <param name="scriptsFolder">Source scripts folder</param>
    /// <param name="continueOnError">Whether to continue on errors</param>
    /// <param name="progress">Progress reporter</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Execution result</returns>
    Task<CopyResult> ExecuteScriptsAsync(
        Server destinationServer,
        string databaseName,
        string scriptsFolder,
        bool continueOnError,
        IProgressReporter progress,
        CancellationToken cancellationToken = default);
}
