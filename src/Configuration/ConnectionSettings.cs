namespace SqlCopy.Configuration;

/// <summary>
/// Where and how to connect to one SQL Server database.
/// </summary>
public class ConnectionSettings
{
    public string Server { get; set; } = string.Empty;
    public string Database { get; set; } = string.Empty;

    /// <summary>
    /// When true, Username and Password are not used.
    /// </summary>
    public bool UseWindowsAuthentication { get; set; } = true;

    public string? Username { get; set; }
    public string? Password { get; set; }

    /// <summary>
    /// Connect timeout in seconds.
    /// </summary>
    public int ConnectionTimeout { get; set; } = 30;

    public bool TrustServerCertificate { get; set; } = true;
    public bool Encrypt { get; set; }
}
