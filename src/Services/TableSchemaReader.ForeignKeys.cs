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

/// <summary>
/// Represents a foreign key constraint of a child table
/// </summary>
public class ForeignKeyInfo
{
    /// <summary>
    /// Gets or sets the constraint name
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the schema of the referenced (parent) table
    /// </summary>
    public string ParentSchema { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the referenced (parent) table
    /// </summary>
    public string ParentTable { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the delete action as the catalog names it (NO_ACTION, CASCADE, SET_NULL, SET_DEFAULT)
    /// </summary>
    public string OnDeleteAction { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the update action as the catalog names it
    /// </summary>
    public string OnUpdateAction { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets whether the constraint is NOT FOR REPLICATION
    /// </summary>
    public bool IsNotForReplication { get; set; }

    /// <summary>
    /// Gets or sets the column pairs in constraint order
    /// </summary>
    public List<ForeignKeyColumn> Columns { get; set; } = new();
}
