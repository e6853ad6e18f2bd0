namespace SqlCopy.Services;

/// <summary>
/// Represents a table-level check constraint
/// </summary>
public class CheckConstraintInfo
{
    /// <summary>
    /// Gets or sets the constraint name
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the definition as stored, already in parentheses
    /// </summary>
    public string Definition { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets whether the constraint is NOT FOR REPLICATION
    /// </summary>
    public bool IsNotForReplication { get; set; }
}
