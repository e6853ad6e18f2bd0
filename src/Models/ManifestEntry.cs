namespace SqlCopy.Models;

/// <summary>
/// One table line of a manifest: its size and what a transfer does with it.
/// </summary>
public class ManifestEntry
{
    public string Schema { get; set; } = string.Empty;
    public string TableName { get; set; } = string.Empty;
    public long RowCount { get; set; }
    public double SizeMB { get; set; }
    public ManifestAction Action { get; set; }

    /// <summary>
    /// "Schema.TableName".
    /// </summary>
    public string FullName => $"{Schema}.{TableName}";
}
