/*
 * Defines the command-line options shared by commands through Spectre.Console.Cli: the source
 * server and database, the authentication mode, wildcard and regex include/exclude filters for
 * objects and for tables only, error handling, templates for encrypted modules, and verbosity.
 * Spectre binds each property from its option attribute, and the Description and DefaultValue
 * attributes supply its help text. Validate runs after binding and rejects settings that lack a
 * source server or database, or that ask for SQL authentication without both credentials.
 */
using System.ComponentModel;
using Spectre.Console.Cli;

namespace SqlCopy.Commands;

/// <summary>
/// Base settings shared across all commands
/// </summary>
public class BaseSettings : CommandSettings
{
    [CommandOption("-s|--source <SERVER>")]
    [Description("Source server name")]
    public string Source { get; set; } = string.Empty;

    [CommandOption("--source-db <DATABASE>")]
    [Description("Source database name")]
    public string SourceDatabase { get; set; } = string.Empty;

    /// <summary>
    /// Both the initializer and DefaultValue make this true, so passing the flag leaves it
    /// unchanged; Validate never reads it, and only SqlAuth triggers the credential checks.
    /// </summary>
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
    /// This and the other pattern arrays have no initializer, so each stays null unless Spectre
    /// binds at least one value; readers must handle null as well as empty.
    /// </summary>
    [CommandOption("--exclude <PATTERN>")]
    [Description("Wildcard pattern to exclude (can be repeated)")]
    public string[]? ExcludePatterns { get; set; }

    [CommandOption("--exclude-regex <PATTERN>")]
    [Description("Regex pattern to exclude (can be repeated)")]
    public string[]? ExcludeRegexPatterns { get; set; }

    [CommandOption("--include <PATTERN>")]
    [Description("Wildcard pattern to include (can be repeated)")]
    public string[]? IncludePatterns { get; set; }

    [CommandOption("--include-regex <PATTERN>")]
    [Description("Regex pattern to include (can be repeated)")]
    public string[]? IncludeRegexPatterns { get; set; }

    [CommandOption("--table-include <PATTERN>")]
    [Description("Wildcard pattern to include tables only (can be repeated)")]
    public string[]? TableIncludePatterns { get; set; }

    [CommandOption("--table-exclude <PATTERN>")]
    [Description("Wildcard pattern to exclude tables only (can be repeated)")]
    public string[]? TableExcludePatterns { get; set; }

    [CommandOption("--table-include-regex <PATTERN>")]
    [Description("Regex pattern to include tables only (can be repeated)")]
    public string[]? TableIncludeRegexPatterns { get; set; }

    [CommandOption("--table-exclude-regex <PATTERN>")]
    [Description("Regex pattern to exclude tables only (can be repeated)")]
    public string[]? TableExcludeRegexPatterns { get; set; }

    /// <summary>
    /// Like WindowsAuth, this starts true from both the initializer and DefaultValue, so giving the
    /// flag does not change the value.
    /// </summary>
    [CommandOption("--continue-on-error")]
    [Description("Continue processing on errors")]
    [DefaultValue(true)]
    public bool ContinueOnError { get; set; } = true;

    [CommandOption("--max-errors <COUNT>")]
    [Description("Stop after this many errors (0 = unlimited)")]
    [DefaultValue(5)]
    public int MaxErrors { get; set; } = 5;

    [CommandOption("--decrypt-via-sql <TEMPLATE>")]
    [Description("T-SQL template invoked for WITH ENCRYPTION modules. Placeholders: {schema}, {name}. Must return plaintext definition as first column.")]
    public string? DecryptViaSql { get; set; }

    [CommandOption("--get-encrypted-objects-sql <TEMPLATE>")]
    [Description("Bulk encrypted-objects fetch. Default: auto-detect EXEC dbo.spGetEncryptedObjects (no parameters). Must return a single result-set with columns: family_guid BINARY(16), objectID BIGINT|INT, subobjid INT, valnum INT, imageval VARBINARY(MAX). family_guid is the same across all rows. Client filters returned object_ids against the requested set.")]
    public string? GetEncryptedObjectsSql { get; set; }

    [CommandOption("-v|--verbose")]
    [Description("Enable verbose output")]
    public bool Verbose { get; set; }

    /// <summary>
    /// Checks run in a fixed order and the first failure is returned, so with both -s and
    /// --source-db missing only the source error is reported; IsNullOrWhiteSpace also treats a
    /// value of spaces as missing.
    /// </summary>
    public override Spectre.Console.ValidationResult Validate()
    {
        if (string.IsNullOrWhiteSpace(Source))
        {
            return Spectre.Console.ValidationResult.Error("Source server is required (-s)");
        }

        if (string.IsNullOrWhiteSpace(SourceDatabase))
        {
            return Spectre.Console.ValidationResult.Error("Source database is required (--source-db)");
        }

        // Credentials are checked only when SqlAuth is set, and the username is tested before the
        // password, so supplying neither reports the -u error first.
        if (SqlAuth && string.IsNullOrWhiteSpace(Username))
        {
            return Spectre.Console.ValidationResult.Error("Username is required for SQL authentication (-u)");
        }

        if (SqlAuth && string.IsNullOrWhiteSpace(Password))
        {
            return Spectre.Console.ValidationResult.Error("Password is required for SQL authentication (-p)");
        }

        return Spectre.Console.ValidationResult.Success();
    }
}
