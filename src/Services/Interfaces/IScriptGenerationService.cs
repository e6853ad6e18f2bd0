using Microsoft.SqlServer.Management.Smo;
using SqlCopy.Configuration;
using SqlCopy.Models;

namespace SqlCopy.Services.Interfaces;

/// <summary>
/// Service for generating SQL scripts from database objects.
/// </summary>
public interface IScriptGenerationService
{
    /// <summary>
    /// Generate all SQL scripts for matched objects.
    /// </summary>
    /// <param name="sourceDatabase">Source database object.</param>
    /// <param name="outputFolder">Output folder for scripts.</param>
    /// <param name="settings">Scripting configuration options.</param>
    /// <param name="filter">Object filter for determining what to include.</param>
    /// <param name="progress">Progress reporter for status updates.</param>
    /// <param name="tableFilter">Optional separate filter specifically for determining which tables to include in data scripts. If null, uses main filter.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Result of the script generation operation.</returns>
    Task<CopyResult> GenerateScriptsAsync(
        Database sourceDatabase,
        string outputFolder,
        ScriptingSettings settings,
        IObjectFilterService filter,
        IProgressReporter progress,
        IObjectFilterService? tableFilter = null,
        CancellationToken cancellationToken = default);
}
