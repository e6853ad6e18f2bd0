/*
 * Holds one SQL module's catalog metadata and definition text, derives FullName for lookups and
 * dump headers, and maps the type code to a ModuleKind.
 */
namespace SqlCopy.Services;

public class ModuleDefinition
{
    public int ObjectId { get; set; }
    public string Schema { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string TypeDesc { get; set; } = string.Empty;
    public string Definition { get; set; } = string.Empty;
    public bool UsesAnsiNulls { get; set; }
    public bool UsesQuotedIdentifier { get; set; }

    public string FullName => $"{Schema}.{Name}";

    /// <summary>
    /// Trim lets padded codes such as "V " match. FN, IF and TF all map to Function, and any other
    /// code gives Unknown.
    /// </summary>
    public ModuleKind Kind => Type.Trim() switch
    {
        "V" => ModuleKind.View,
        "P" => ModuleKind.StoredProcedure,
        "FN" or "IF" or "TF" => ModuleKind.Function,
        "TR" => ModuleKind.Trigger,
        _ => ModuleKind.Unknown
    };
}
