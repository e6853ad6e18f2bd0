/*
 * Defines and checks the options of a listing command: the source connection, authentication, an
 * object-type filter, a wildcard name filter, and an optional top-N view of tables ordered by rows
 * or by size. Validate runs its checks in a fixed order and returns the first failure, so only one
 * error is reported at a time. Success requires a source server and database, credentials when SQL
 * authentication is chosen, and consistent top-N options.
 */
using System.ComponentModel;
using Spectre.Console;
using Spectre.Console.Cli;

namespace SqlCopy.Commands;

public class ListSettings : CommandSettings
{
    [CommandOption("-s|--source <SERVER>")]
    [Description("Source server name")]
    public string Source { get; set; } = string.Empty;

    [CommandOption("--source-db <DATABASE>")]
    [Description("Source database name")]
    public string SourceDatabase { get; set; } = string.Empty;

    [CommandOption("--windows-auth")]
    [Description("Use Windows Authentication (default)")]
    [DefaultValue(true)]
    public bool WindowsAuth { get; set; } = true;

    [CommandOption("--sql-auth")]
    [Description("Use SQL Server Authentication")]
    public bool SqlAuth { get; set; }

    [CommandOption("-u|--user <USERNAME>")]
    [Description("SQL Auth username")]
    public string? Username { get; set; }

    [CommandOption("-p|--password <PASSWORD>")]
    [Description("SQL Auth password")]
    public string? Password { get; set; }

    /// <summary>
    /// Compared case-insensitively in Validate for the --top-n rule.
    /// </summary>
    [CommandOption("-t|--type <TYPE>")]
    [Description("Object type filter (tables, views, procedures, functions, triggers, all)")]
    [DefaultValue("all")]
    public string ObjectType { get; set; } = "all";

    [CommandOption("--filter <PATTERN>")]
    [Description("Name filter pattern (wildcard)")]
    public string? Filter { get; set; }

    /// <summary>
    /// Null when the option is absent; Validate allows it only with the tables type and a value
    /// above zero.
    /// </summary>
    [CommandOption("--top-n <COUNT>")]
    [Description("Show top N tables (only with -t tables)")]
    public int? TopN { get; set; }

    [CommandOption("--order-by <CRITERIA>")]
    [Description("Order tables by: rows or size (only with --top-n)")]
    [DefaultValue("rows")]
    public string OrderBy { get; set; } = "rows";

    public override ValidationResult Validate()
    {
        if (string.IsNullOrWhiteSpace(Source))
            return ValidationResult.Error("Source server is required (-s)");

        if (string.IsNullOrWhiteSpace(SourceDatabase))
            return ValidationResult.Error("Source database is required (--source-db)");

        // Credentials are required only with --sql-auth. With it, a username but no password
        // passes this check and fails the next one.
        if (SqlAuth && string.IsNullOrWhiteSpace(Username))
            return ValidationResult.Error("Username is required for SQL authentication (-u)");

        if (SqlAuth && string.IsNullOrWhiteSpace(Password))
            return ValidationResult.Error("Password is required for SQL authentication (-p)");

        // Example: -t Tables --top-n 10 passes because the type is lowercased first, while -t all
        // --top-n 10 fails.
        if (TopN.HasValue && ObjectType.ToLowerInvariant() != "tables")
            return ValidationResult.Error("--top-n can only be used with -t tables");

        if (TopN.HasValue && TopN.Value <= 0)
            return ValidationResult.Error("--top-n must be greater than 0");

        // OrderBy is checked even without --top-n, so an invalid value fails validation on its
        // own. Case is ignored, so SIZE is accepted.
        var orderBy = OrderBy.ToLowerInvariant();
        if (orderBy != "rows" && orderBy != "size")
            return ValidationResult.Error("--order-by must be either 'rows' or 'size'");

        return ValidationResult.Success();
    }
}
