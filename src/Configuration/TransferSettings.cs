namespace SqlCopy.Configuration;

/// <summary>
/// What a transfer or row copy does; defaults match the transfer command's option defaults.
/// </summary>
public class TransferSettings
{
    public bool CopySchema { get; set; } = true;
    public bool CopyData { get; set; } = true;

    /// <summary>
    /// Create the destination database (through SMO) when it does not exist.
    /// </summary>
    public bool CreateTargetDatabase { get; set; }

    /// <summary>
    /// Drop the destination's tables and modules of this run before creating them.
    /// </summary>
    public bool DropDestinationObjectsFirst { get; set; }

    /// <summary>
    /// Rows per bulk-copy batch.
    /// </summary>
    public int BatchSize { get; set; } = 10000;

    /// <summary>
    /// Bulk copy and command timeout in seconds.
    /// </summary>
    public int BulkCopyTimeout { get; set; } = 3600;

    public bool ContinueOnError { get; set; } = true;

    /// <summary>
    /// Stop after this many errors; zero or less means no limit.
    /// </summary>
    public int MaxErrors { get; set; } = 5;

    /// <summary>
    /// Tables ("schema.table" or "table") whose blob columns are not copied.
    /// </summary>
    public HashSet<string> SkipBlobTables { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Columns ("schema.table.column" or "table.column") that are not copied.
    /// </summary>
    public HashSet<string> SkipBlobColumns { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Tables ("schema.table" or "table") created without data.
    /// </summary>
    public HashSet<string> StructureOnlyTables { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Tables with more rows than this are created without data.
    /// </summary>
    public long? StructureOnlyMinRows { get; set; }

    /// <summary>
    /// Tables larger than this many MB are created without data.
    /// </summary>
    public long? StructureOnlyMinSizeMB { get; set; }

    /// <summary>
    /// When it has entries, only these tables receive data and all others are structure-only.
    /// </summary>
    public HashSet<string>? DataTables { get; set; }

    /// <summary>
    /// True when <see cref="DataTables"/> has entries.
    /// </summary>
    public bool IsDataTablesMode => DataTables is { Count: > 0 };

    public string? DestinationDataPath { get; set; }
    public string? DestinationLogPath { get; set; }

    /// <summary>
    /// Tables copied at the same time within one foreign-key tier.
    /// </summary>
    public int Parallelism { get; set; } = 1;

    /// <summary>
    /// Create foreign keys once the data is in; false leaves them out.
    /// </summary>
    public bool ApplyForeignKeysAfterData { get; set; } = true;

    /// <summary>
    /// T-SQL template ({schema}, {name}) that returns the text of an encrypted module.
    /// </summary>
    public string? DecryptViaSql { get; set; }

    /// <summary>
    /// T-SQL that returns the encrypted modules' images (family_guid, objectID, subobjid, valnum, imageval).
    /// </summary>
    public string? GetEncryptedObjectsSql { get; set; }

    /// <summary>
    /// Only views, procedures, functions and triggers are deployed.
    /// </summary>
    public bool ModulesOnly { get; set; }

    /// <summary>
    /// Modules are created with CREATE OR ALTER.
    /// </summary>
    public bool UseCreateOrAlter { get; set; }

    public bool SkipTriggers { get; set; }
}
