namespace SqlCopy.Services;

/// <summary>
/// Writes T-SQL type text such as int, nvarchar(50), varchar(max), decimal(18,2) or datetime2(7)
/// from catalog values; lengths in the catalog are bytes, so n-types are halved.
/// </summary>
public static class TypeFormatter
{
    /// <summary>
    /// An alias type is written as [schema].[name]; a system type with its length, precision or scale.
    /// </summary>
    public static string Format(ColumnInfo column)
    {
        if (column.IsUserDefinedType)
            return $"[{Esc(column.TypeSchema)}].[{Esc(column.TypeName)}]";
        return FormatSystemType(column.TypeName, column.MaxLength, column.Precision, column.Scale);
    }

    /// <summary>
    /// The base type of an alias type, for CREATE TYPE ... FROM.
    /// </summary>
    public static string FormatUserType(UserDefinedTypeInfo type) =>
        FormatSystemType(type.BaseType, type.MaxLength, type.Precision, type.Scale);

    private static string FormatSystemType(string typeName, int maxLength, byte precision, byte scale)
    {
        var name = typeName.ToLowerInvariant();
        return name switch
        {
            "char" or "varchar" or "binary" or "varbinary" =>
                $"{name}({(maxLength == -1 ? "max" : maxLength.ToString())})",
            "nchar" or "nvarchar" =>
                $"{name}({(maxLength == -1 ? "max" : (maxLength / 2).ToString())})",
            "decimal" or "numeric" => $"{name}({precision},{scale})",
            "datetime2" or "time" or "datetimeoffset" => $"{name}({scale})",
            _ => name
        };
    }

    private static string Esc(string identifier) => identifier.Replace("]", "]]");
}
