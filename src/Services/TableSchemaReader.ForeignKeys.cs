namespace SqlCopy.Services;

/// <summary>
/// Represents mapping between a child table column and the parent table column in a foreign key
/// </summary>
public class ForeignKeyColumn
{
    /// <summary>
    /// Gets or sets the column name in the child table
    /// </summary>
    public string ChildColumn { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the column name in the parent table
    /// </summary>
    public string ParentColumn { get; set; } = string.Empty;
}
