namespace SqlCopy.Services;

/// <summary>
/// The DDL that recreates one table: CREATE TABLE, then after the data its indexes, deferred
/// computed columns and foreign keys.
/// </summary>
public class TableDdlBundle
{
    public string Schema { get; set; } = string.Empty;
    public string TableName { get; set; } = string.Empty;
    public int ObjectId { get; set; }
    public string CreateTable { get; set; } = string.Empty;
    public List<string> IndexScripts { get; set; } = new();
    public List<string> ForeignKeyScripts { get; set; } = new();

    /// <summary>
    /// ALTER TABLE ... ADD for computed columns that call functions.
    /// </summary>
    public List<string> DeferredComputedColumnScripts { get; set; } = new();

    /// <summary>
    /// Table features the DDL does not reproduce (temporal, memory-optimized).
    /// </summary>
    public List<string> Warnings { get; set; } = new();
}

/// <summary>
/// A user table's schema, name and object id.
/// </summary>
public class TableInfo
{
    public string Schema { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int ObjectId { get; set; }
}
