namespace SqlCopy.Configuration;

/// <summary>
/// A copy-rows configuration as read from YAML (camelCase keys).
/// </summary>
public class CopyRowsConfig
{
    public CopyRowsEndpoint Source { get; set; } = new();
    public CopyRowsEndpoint Destination { get; set; } = new();

    /// <summary>
    /// Values for the ${name} placeholders in the tables' WHERE clauses.
    /// </summary>
    public Dictionary<string, string> Variables { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public List<TableEntry> Tables { get; set; } = new();
    public CopyRowsOptions Options { get; set; } = new();
}
