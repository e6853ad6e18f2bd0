using SqlCopy.Configuration;
using SqlCopy.Models;

namespace SqlCopy.Services;

/// <summary>
/// The database's user tables, views, procedures, functions and triggers as <see cref="DatabaseObject"/>.
/// </summary>
public class DatabaseCatalogService
{
    private readonly DatabaseCatalogQueryService _query;

    public DatabaseCatalogService(ConnectionSettings settings)
    {
        _query = new DatabaseCatalogQueryService(settings);
    }

    /// <summary>
    /// Every object the catalog query finds, in its order (by type, schema, name).
    /// </summary>
    public async Task<List<DatabaseObject>> GetAllObjectsAsync()
    {
        var objects = await _query.GetAllUserObjectsAsync();
        var result = new List<DatabaseObject>(objects.Count);
        foreach (var o in objects)
        {
            if (TypeOf(o) is { } type)
                result.Add(new DatabaseObject { Schema = o.Schema, Name = o.Name, ObjectType = type });
        }
        return result;
    }

    /// <summary>
    /// The object's kind; null for a type_desc the catalog query does not return.
    /// </summary>
    public static DatabaseObjectType? TypeOf(DbObjectInfo o) =>
        o.IsTable ? DatabaseObjectType.Table
        : o.IsView ? DatabaseObjectType.View
        : o.IsStoredProcedure ? DatabaseObjectType.StoredProcedure
        : o.IsFunction ? DatabaseObjectType.UserDefinedFunction
        : o.IsTrigger ? DatabaseObjectType.Trigger
        : null;
}
