/*
 * Declares the transfer command's options on top of the shared base options: destination
 * connection, copy modes, tuning, and table selection. Validate runs the base checks first and
 * returns their failure unchanged. It then requires a destination server and database and rejects
 * a parallelism below 1, returning the first problem found.
 */
using System.ComponentModel;
using Spectre.Console.Cli;

namespace SqlCopy.Commands;

public class TransferSettings : BaseSettings
{
    [CommandOption("-d|--dest <SERVER>")]
    [Description("Destination server")]
    public string Destination { get; set; } = string.Empty;

    [CommandOption("--dest-db <DATABASE>")]
    [Description("Destination database name")]
    public string DestinationDatabase { get; set; } = string.Empty;

    /// <summary>
    /// When left unset, the command connects to the destination with Windows authentication instead
    /// of SQL authentication.
    /// </summary>
    [CommandOption("--dest-user <USERNAME>")]
    [Description("Destination SQL Auth username")]
    public string? DestUser { get; set; }

    [CommandOption("--dest-password <PASSWORD>")]
    [Description("Destination SQL Auth password")]
    public string? DestPassword { get; set; }

    [CommandOption("--create-db")]
    [Description("Create destination database if not exists")]
    public bool CreateDatabase { get; set; }

    [CommandOption("--drop-first")]
    [Description("Drop destination objects first")]
    public bool DropFirst { get; set; }

    [CommandOption("--no-data")]
    [Description("Skip data transfer")]
    public bool NoData { get; set; }

    [CommandOption("--no-schema")]
    [Description("Skip schema transfer")]
    public bool NoSchema { get; set; }

    /// <summary>
    /// The command lets this override --no-schema and --no-data: schema and data copying are both
    /// switched off and CREATE OR ALTER is used.
    /// </summary>
    [CommandOption("--modules-only")]
    [Description("Re-deploy only V/SP/FN + table triggers using CREATE OR ALTER. Skips schemas, UDTs, tables, FKs, data and deferred computed columns.")]
    public bool ModulesOnly { get; set; }

    [CommandOption("--no-triggers")]
    [Description("Skip all triggers (both standalone and per-table)")]
    public bool NoTriggers { get; set; }

    /// <summary>
    /// The attribute and the initializer both hold 10000; keep them equal so the documented default
    /// matches the value actually used.
    /// </summary>
    [CommandOption("--batch-size <SIZE>")]
    [Description("Rows per batch for data transfer")]
    [DefaultValue(10000)]
    public int BatchSize { get; set; } = 10000;

    /// <summary>
    /// Same pairing of attribute and initializer as BatchSize; keep both at the same value.
    /// </summary>
    [CommandOption("--timeout <SECONDS>")]
    [Description("Bulk copy timeout in seconds")]
    [DefaultValue(3600)]
    public int Timeout { get; set; } = 3600;

    /// <summary>
    /// Null means the command computes ProcessorCount/2 clamped to 1..8; an explicit value below 1
    /// is rejected by Validate.
    /// </summary>
    [CommandOption("--parallelism <N>")]
    [Description("Concurrent table transfers per FK tier (default: ProcessorCount/2, max 8)")]
    public int? Parallelism { get; set; }

    [CommandOption("--no-fk")]
    [Description("Skip foreign key creation entirely")]
    public bool NoForeignKeys { get; set; }

    /// <summary>
    /// Parsed by the command into a case-insensitive set, with entries trimmed and empty ones
    /// dropped.
    /// </summary>
    [CommandOption("--skip-blob-tables <TABLES>")]
    [Description("Comma-separated list of tables to skip blob content (e.g., schema.table1,table2)")]
    public string? SkipBlobTables { get; set; }

    [CommandOption("--skip-blob-columns <COLUMNS>")]
    [Description("Comma-separated list of columns to skip blob content (e.g., schema.table.column,table.column)")]
    public string? SkipBlobColumns { get; set; }

    [CommandOption("--structure-only-tables <TABLES>")]
    [Description("Comma-separated list of tables to transfer structure only (e.g., schema.table1,table2)")]
    public string? StructureOnlyTables { get; set; }

    [CommandOption("--structure-only-min-rows <COUNT>")]
    [Description("Automatically transfer structure only for tables exceeding this row count")]
    public long? StructureOnlyMinRows { get; set; }

    [CommandOption("--structure-only-min-size <MB>")]
    [Description("Automatically transfer structure only for tables exceeding this size in MB")]
    public long? StructureOnlyMinSizeMB { get; set; }

    /// <summary>
    /// Combined with --data-tables-file and any manifest Data entries into one case-insensitive
    /// set.
    /// </summary>
    [CommandOption("--data-tables <TABLES>")]
    [Description("Comma-separated list of tables that should receive data (rest = structure-only)")]
    public string? DataTables { get; set; }

    /// <summary>
    /// A file path that does not exist is ignored rather than reported.
    /// </summary>
    [CommandOption("--data-tables-file <FILE>")]
    [Description("File with table names (one per line, # = comment) that should receive data")]
    public string? DataTablesFile { get; set; }

    /// <summary>
    /// When given, the tables it lists replace any table filter built from the other options.
    /// </summary>
    [CommandOption("--manifest <FILE>")]
    [Description("Manifest file from inventory command (controls which tables get data/structure/skip)")]
    public string? ManifestFile { get; set; }

    [CommandOption("--dest-data-path <PATH>")]
    [Description("Destination data file directory (default: server default)")]
    public string? DestDataPath { get; set; }

    [CommandOption("--dest-log-path <PATH>")]
    [Description("Destination log file directory (default: server default)")]
    public string? DestLogPath { get; set; }

    public override Spectre.Console.ValidationResult Validate()
    {
        var baseResult = base.Validate();
        if (!baseResult.Successful)
            return baseResult;

        if (string.IsNullOrWhiteSpace(Destination))
            return Spectre.Console.ValidationResult.Error("Destination server is required (-d)");
        if (string.IsNullOrWhiteSpace(DestinationDatabase))
            return Spectre.Console.ValidationResult.Error("Destination database is required (--dest-db)");
        // An absent value is allowed, since the command then picks a default.
        if (Parallelism.HasValue && Parallelism.Value < 1)
            return Spectre.Console.ValidationResult.Error("--parallelism must be >= 1");

        return Spectre.Console.ValidationResult.Success();
    }
}
