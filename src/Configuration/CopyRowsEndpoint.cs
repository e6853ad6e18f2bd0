namespace SqlCopy.Configuration;

/// <summary>
/// The source or destination database of a copy-rows run.
/// </summary>
public class CopyRowsEndpoint
{
    public string Server { get; set; } = string.Empty;
    public string Database { get; set; } = string.Empty;

    /// <summary>
    /// SQL login; without one, Windows authentication is used.
    /// </summary>
    public string? User { get; set; }

    public string? Password { get; set; }

    /// <summary>
    /// Windows authentication when no user is given, SQL authentication otherwise.
    /// </summary>
    public ConnectionSettings ToConnectionSettings() => new()
    {
        Server = Server,
        Database = Database,
        UseWindowsAuthentication = string.IsNullOrEmpty(User),
        Username = User,
        Password = Password
    };
}
