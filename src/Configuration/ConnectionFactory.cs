using Microsoft.Data.SqlClient;

namespace SqlCopy.Configuration;

/// <summary>
/// Builds SqlClient connection strings from <see cref="ConnectionSettings"/>.
/// </summary>
public static class ConnectionFactory
{
    /// <summary>
    /// Windows authentication sets Integrated Security; otherwise the user id and password are used.
    /// </summary>
    public static string BuildConnectionString(ConnectionSettings settings)
    {
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = settings.Server,
            InitialCatalog = settings.Database,
            ConnectTimeout = settings.ConnectionTimeout,
            TrustServerCertificate = settings.TrustServerCertificate,
            Encrypt = settings.Encrypt
        };

        if (settings.UseWindowsAuthentication)
        {
            builder.IntegratedSecurity = true;
        }
        else
        {
            builder.UserID = settings.Username;
            builder.Password = settings.Password;
        }

        return builder.ConnectionString;
    }
}
