using SqlCopy.Models;

namespace SqlCopy.Services.Interfaces;

/// <summary>
/// Interface for script generation service
/// </summary>
public interface IScriptGenerationService
{
    /// <summary>
    /// Generates T-SQL scripts from a source database
    /// </summary>
    /// <param name="sourceDatabase">Source database</param>
    /// <param name="outputFolder">Output folder for scripts</param>
    /// <param name="settings">Scripting settings</param>
    /// <param name="filter">Object filter</param>
    /// <param name="progress">Progress reporter</param>
    /// <param name="tableFilter">Optional filter for schema operations (null = use main filter)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Generation result</returns>
    Task<CopyResult> GenerateScriptsAsync(
        Microsoft.SqlServer.Management.Smo.Database sourceDatabase,
        string outputFolder,
        SqlCopy.Configuration.ScriptingSettings settings,
        IObjectFilterService filter,
        IProgressReporter progress,
        IObjectFilterService? tableFilter = null,
        CancellationToken cancellationToken = default);
}
