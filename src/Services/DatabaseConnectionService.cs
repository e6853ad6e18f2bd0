using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using ConnectionSettings = SqlCopy.Configuration.ConnectionSettings;
using SqlCopy.Services.Interfaces;

namespace SqlCopy.Services;

/// <summary>
/// Service for connecting to SQL Server using SQL Server Management Objects (SMO)
/// </summary>
public class DatabaseConnectionService : IDatabaseConnectionService
{
    /// <summary>
    /// Establishes a connection to SQL Server using the provided settings
    /// </summary>
    public Server ConnectToServer(ConnectionSettings settings)
    {
        // Encryption and certificate trust come straight from settings, so the caller decides
        // whether an unverified server certificate is accepted.
        var serverConnection = new ServerConnection
        {
            ServerInstance = settings.Server,
            ConnectTimeout = settings.ConnectionTimeout,
            TrustServerCertificate = settings.TrustServerCertificate,
            EncryptConnection = settings.Encrypt
        };

        if (settings.UseWindowsAuthentication)
        {
            serverConnection.LoginSecure = true;
        }
        else
        {
            serverConnection.LoginSecure = false;
            serverConnection.Login = settings.Username;
            serverConnection.Password = settings.Password;
        }

        // SMO connects lazily, so constructing the Server alone does not prove the instance is
        // reachable or the login valid.
        var server = new Server(serverConnection);
        
        // Test the connection
        _ = server.Version;
        
        // The connection is left open for the caller, who must call Disconnect when done.
        return server;
    }

    /// <summary>
    /// Gets a database from a server connection
    /// </summary>
    public Database GetDatabase(Server server, string databaseName)
    {
        var database = server.Databases[databaseName];
        
        // A missing database gives null from the indexer rather than throwing, so it is turned
        // into an error naming both the database and the server.
        if (database == null)
        {
            throw new InvalidOperationException($"Database '{databaseName}' not found on server '{server.Name}'.");
        }
        
        return database;
    }

    /// <summary>
    /// Tests connection to a SQL Server instance without specifying a database
    /// </summary>
    public void TestConnection(ConnectionSettings settings)
    {
        var server = ConnectToServer(settings);
        
        // Disconnect after successful test
        Disconnect(server);
    }
    
    /// <summary>
    /// Disconnects from the SQL Server
    /// </summary>
    public void Disconnect(Server server)
    {
        // Disconnect is only attempted on an open connection, so calling it twice or after a
        // failed open does nothing.
        if (server.ConnectionContext.IsOpen)
        {
            server.ConnectionContext.Disconnect();
        }
    }
}
