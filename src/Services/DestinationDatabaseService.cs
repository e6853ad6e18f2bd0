/*
 * Prepares the destination database before a transfer: it connects with either Windows or SQL
 * login, then reuses an existing database or creates one with the source collation, a SIMPLE
 * recovery model and 64 MB file growth. An existing database only gets a warning on collation
 * mismatch, but it is switched to SIMPLE recovery in place. Each public method opens its own
 * connection through ConnectToDestinationServer and disconnects before it returns.
 */
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Serilog;
using ConnectionSettings = SqlCopy.Configuration.ConnectionSettings;

namespace SqlCopy.Services;

/// <summary>
/// Manages pre-transfer destination database operations:
/// existence check, optional creation, and server validation.
/// </summary>
public class DestinationDatabaseService
{
    /// <summary>
    /// Ensures that the destination database exists. If not and <paramref name="createIfNotExists"/> is true,
    /// creates the database with the same collation as the source.
    /// </summary>
    public void EnsureDatabaseExists(
        ConnectionSettings destSettings,
        bool createIfNotExists,
        string sourceCollation,
        string? dataPath = null,
        string? logPath = null)
    {
        // The finally block at the end closes this connection on every exit path: the early return
        // for an existing database, the missing-database throw, and any failure in Create.
        var server = ConnectToDestinationServer(destSettings);
        try
        {
            var existingDb = server.Databases[destSettings.Database];

            if (existingDb != null)
            {
                Log.Information(
                    "Destination database {Database} already exists (collation: {Collation}, recovery: {Recovery})",
                    destSettings.Database,
                    existingDb.Collation,
                    existingDb.DatabaseOptions.RecoveryModel);

                // The comparison ignores case, and a mismatch is only logged, so the transfer goes
                // on with the destination's collation.
                if (!string.Equals(existingDb.Collation, sourceCollation, StringComparison.OrdinalIgnoreCase))
                {
                    Log.Warning(
                        "Collation mismatch: source={SourceCollation}, destination={DestCollation}",
                        sourceCollation,
                        existingDb.Collation);
                }

                // The existing database is altered on the server itself, and nothing in this class
                // sets the previous recovery model back afterwards.
                if (existingDb.DatabaseOptions.RecoveryModel != RecoveryModel.Simple)
                {
                    Log.Information(
                        "Switching {Database} to SIMPLE recovery model for transfer",
                        destSettings.Database);
                    existingDb.DatabaseOptions.RecoveryModel = RecoveryModel.Simple;
                    existingDb.Alter();
                }

                return;
            }

            // A missing database without creation enabled throws InvalidOperationException, which
            // is the caller's stop signal; the connection is still closed in finally.
            if (!createIfNotExists)
            {
                throw new InvalidOperationException(
                    $"Destination database '{destSettings.Database}' does not exist on server '{destSettings.Server}'. " +
                    "Use --create-db to create it automatically.");
            }

            Log.Information(
                "Creating destination database {Database} with collation {Collation}",
                destSettings.Database,
                sourceCollation);

            var newDb = new Database(server, destSettings.Database)
            {
                Collation = sourceCollation,
                RecoveryModel = RecoveryModel.Simple
            };

            // Resolve data and log directories: CLI override → server default → SQL Server built-in fallback
            var resolvedDataPath = dataPath ?? server.DefaultFile;
            // When the server reports a null or empty default, the IsNullOrEmpty checks below add
            // no file for that side, and SQL Server chooses where that file goes.
            var resolvedLogPath = logPath ?? server.DefaultLog;

            // Explicitly define file paths so the user can override or verify them
            if (!string.IsNullOrEmpty(resolvedDataPath))
            {
                // SMO file Size and Growth are in kilobytes, so 65536 KB is 64 MB.
                const int InitialSizeKb = 65536; // 64 MB
                const int GrowthKb = 65536;      // 64 MB

                // The data file has to belong to a filegroup, so PRIMARY is added to the database
                // before the file is attached to it.
                var primaryGroup = new FileGroup(newDb, "PRIMARY");
                newDb.FileGroups.Add(primaryGroup);

                // For a database named Sales with data path Data, the logical file name is Sales
                // and the physical file is Data\Sales.mdf.
                var dataFile = new DataFile(primaryGroup, destSettings.Database)
                {
                    FileName = Path.Combine(resolvedDataPath, $"{destSettings.Database}.mdf"),
                    Size = InitialSizeKb,
                    GrowthType = FileGrowthType.KB,
                    Growth = GrowthKb
                };
                primaryGroup.Files.Add(dataFile);
            }

            if (!string.IsNullOrEmpty(resolvedLogPath))
            {
                const int InitialSizeKb = 65536; // 64 MB
                const int GrowthKb = 65536;      // 64 MB

                // The logical name gets a _log suffix and the file gets an .ldf extension, for
                // example Sales_log and Sales_log.ldf.
                var logFile = new LogFile(newDb, $"{destSettings.Database}_log")
                {
                    FileName = Path.Combine(resolvedLogPath, $"{destSettings.Database}_log.ldf"),
                    Size = InitialSizeKb,
                    GrowthType = FileGrowthType.KB,
                    Growth = GrowthKb
                };
                newDb.LogFiles.Add(logFile);
            }

            newDb.Create();

            // Configure target-side autogrowth only when using server defaults
            if (string.IsNullOrEmpty(resolvedDataPath) || string.IsNullOrEmpty(resolvedLogPath))
            {
                ConfigureAutogrowth(server, destSettings.Database);
            }

            Log.Information(
                "Destination database {Database} created (recovery: SIMPLE, autogrowth: 64 MB)",
                destSettings.Database);
        }
        finally
        {
            if (server.ConnectionContext.IsOpen)
            {
                server.ConnectionContext.Disconnect();
            }
        }
    }

    /// <summary>
    /// Validates that the destination server is accessible.
    /// </summary>
    public void ValidateDestinationServer(ConnectionSettings destSettings)
    {
        var server = ConnectToDestinationServer(destSettings);
        // The version was already read while connecting, so logging it here costs no extra failure
        // point.
        Log.Information(
            "Destination server {Server} is accessible (SQL Server {Version})",
            destSettings.Server,
            server.Version);

        if (server.ConnectionContext.IsOpen)
        {
            server.ConnectionContext.Disconnect();
        }
    }

    /// <summary>
    /// Configures all data and log files on the target database for autogrowth in 64 MB increments.
    /// Called only when the user has not explicitly provided data or log paths.
    /// </summary>
    private static void ConfigureAutogrowth(Server server, string databaseName)
    {
        try
        {
            // Refresh reloads the database's collections from the server, so the files that SQL
            // Server placed by itself are listed here.
            var db = server.Databases[databaseName];
            db.Refresh();

            foreach (FileGroup fileGroup in db.FileGroups)
            {
                foreach (DataFile file in fileGroup.Files)
                {
                    file.GrowthType = FileGrowthType.KB;
                    file.Growth = 65536;
                    // Files smaller than 64 MB are raised to it, and larger ones are kept. For
                    // example, an 8192 KB file becomes 65536 KB, while a 100000 KB file stays as
                    // it is.
                    if (file.Size < 65536)
                    {
                        file.Size = 65536;
                    }
                    file.Alter();
                }
            }

            foreach (LogFile logFile in db.LogFiles)
            {
                logFile.GrowthType = FileGrowthType.KB;
                logFile.Growth = 65536;
                if (logFile.Size < 65536)
                {
                    logFile.Size = 65536;
                }
                logFile.Alter();
            }

            Log.Information("Configured autogrowth (64 MB) for database {Database}", databaseName);
        }
        catch (Exception ex)
        {
            // Any failure here is logged and swallowed, so database creation still succeeds with
            // the server's own growth settings.
            Log.Warning(ex, "Could not configure autogrowth for database {Database}; default settings will be used", databaseName);
        }
    }

    /// <summary>
    /// Creates a server connection for the destination
    /// </summary>
    private static Server ConnectToDestinationServer(ConnectionSettings settings)
    {
        var serverConnection = new ServerConnection
        {
            ServerInstance = settings.Server,
            ConnectTimeout = settings.ConnectionTimeout,
            TrustServerCertificate = settings.TrustServerCertificate,
            EncryptConnection = settings.Encrypt
        };

        // With Windows authentication the Username and Password settings are not used at all.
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

        var server = new Server(serverConnection);
        // Reading Version makes SMO open the connection, so a bad server name, bad credentials or
        // bad encryption settings fail here instead of at first use.
        _ = server.Version; // Verify connection
        return server;
    }
}
