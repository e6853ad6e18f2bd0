using Microsoft.SqlServer.Management.Smo;
using SqlCopy.Configuration;
using SqlCopy.Models;

namespace SqlCopy.Services.Interfaces;

/// <summary>
/// Service for direct server-to-server copy using SMO Transfer.
/// </summary>
public interface IDirectTransferService
{
    /// <summary>
    /// Transfer all matched objects from source to destination using SMO Transfer.
    /// </summary>
    /// <param name="sourceDatabase">Source database object.</param>
    /// <param name="destinationSettings">Destination server connection settings.</param>
    /// <param name="transferSettings">Transfer configuration options.</param>
    /// <param name="filter">Object filter for determining what to include.</param>
    /// <param name="progress">Progress reporter for status updates.</param>
    /// <param name="tableFilter">Optional separate filter specifically for determining which tables to include in data copy. If null, uses main filter.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Result of the copy operation.</returns>
    Task<CopyResult> TransferDatabaseAsync(
        Database sourceDatabase,
        ConnectionSettings destinationSettings,
        TransferSettings transferSettings,
        IObjectFilterService filter,
        IProgressReporter progress,
        IObjectFilterService? tableFilter = null,
        CancellationToken cancellationToken = default);
}
