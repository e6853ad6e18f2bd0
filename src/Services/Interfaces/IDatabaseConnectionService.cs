using Microsoft.SqlServer.Management.Smo;
using SqlCopy.Configuration;

namespace SqlCopy.Services.Interfaces;

/// <summary>
/// Service for managing database connections.
/// </summary>
public interface IDatabaseConnectionService
{
    /// <summary>
    /// Connect to a SQL Server instance.
    /// </summary>
    /// <param name="settings">Connection settings.</param>
    /// <returns>Connected SMO Server object.</returns>
    Server ConnectToServer(ConnectionSettings settings);

    /// <summary>
    /// Get a database from the server.
    /// </summary>
    /// <param name="server">The SMO Server object.</param>
    /// <param name="databaseName">Name of the database.</param>
    /// <returns>SMO Database object.</returns>
    Database GetDatabase(Server server, string databaseName);

    /// <summary>
    /// Test if a connection can be established.
    /// </summary>
    /// <param name="settings">Connection settings.</param>
    void TestConnection(ConnectionSettings settings);

    /// <summary>
    /// Close and dispose of the server connection.
    /// </summary>
    void Disconnect(Server server);
}
