namespace SqlCopy.Configuration;

/// <summary>
/// Options of a copy-rows run; defaults match the transfer options.
/// </summary>
public class CopyRowsOptions
{
    /// <summary>
    /// Copy the tables in the listed order instead of foreign-key order.
    /// </summary>
    public bool RespectExplicitOrder { get; set; }

    /// <summary>
    /// Delete the destination rows that the WHERE picks before inserting.
    /// </summary>
    public bool TruncateBeforeInsert { get; set; }

    public int BatchSize { get; set; } = 10000;

    /// <summary>
    /// Bulk copy and DELETE timeout in seconds.
    /// </summary>
    public int Timeout { get; set; } = 3600;

    public bool ContinueOnError { get; set; } = true;

    /// <summary>
    /// Stop after this many failed tables; zero or less means no limit.
    /// </summary>
    public int MaxErrors { get; set; } = 5;
}
