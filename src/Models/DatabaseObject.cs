namespace SqlCopy.Models;

/// <summary>
/// A user object of a database: its schema, name and kind.
/// </summary>
public class DatabaseObject
{
    public string Schema { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public DatabaseObjectType ObjectType { get; set; }
}
