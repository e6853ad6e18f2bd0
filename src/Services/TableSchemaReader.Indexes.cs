namespace SqlCopy.Services;

/// <summary>
/// Represents a primary key constraint with its columns
/// </summary>
public class PrimaryKeyInfo
{
    /// <summary>
    /// Gets or sets the constraint name
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the underlying index ID
    /// </summary>
    public int IndexId { get; set; }

    /// <summary>
    /// Gets or sets whether the constraint is clustered
    /// </summary>
    public bool IsClustered { get; set; }

    /// <summary>
    /// Gets or sets the constraint columns
    /// </summary>
    public List<IndexColumn> Columns { get; set; } = new();
}

/// <summary>
/// Represents a unique constraint with its columns
/// </summary>
public class UniqueConstraintInfo
{
    /// <summary>
    /// Gets or sets the constraint name
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the underlying index ID
    /// </summary>
    public int IndexId { get; set; }

    /// <summary>
    /// Gets or sets whether the constraint is clustered
    /// </summary>
    public bool IsClustered { get; set; }

    /// <summary>
    /// Gets or sets the constraint columns
    /// </summary>
    public List<IndexColumn> Columns { get; set; } = new();
}

/// <summary>
/// Represents an index with its columns and options
/// </summary>
public class IndexInfo
{
    /// <summary>
    /// Gets or sets the index name
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the index ID
    /// </summary>
    public int IndexId { get; set; }

    /// <summary>
    /// Gets or sets the type of index
    /// </summary>
    public byte Type { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the index is unique
    /// </summary>
    public bool IsUnique { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the index is clustered
    /// </summary>
    public bool IsClustered { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the index is a columnstore index
    /// </summary>
    public bool IsColumnStore { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the index is a primary key
    /// </summary>
    public bool IsPrimaryKey { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the index is a unique constraint
    /// </summary>
    public bool IsUniqueConstraint { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the index is hypothetical
    /// </summary>
    public bool IsHypothetical { get; set; }

    /// <summary>
    /// Gets or sets the filter definition for filtered indexes
    /// </summary>
    public string? FilterDefinition { get; set; }

    /// <summary>
    /// Gets or sets the key columns
    /// </summary>
    public List<IndexColumn> KeyColumns { get; set; } = new();

    /// <summary>
    /// Gets or sets the included columns
    /// </summary>
    public List<IndexColumn> IncludedColumns { get; set; } = new();
}

/// <summary>
/// Represents a column in an index
/// </summary>
public class IndexColumn
{
    /// <summary>
    /// Gets or sets the column name
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets a value indicating whether the column is descending
    /// </summary>
    public bool IsDescending { get; set; }
}
