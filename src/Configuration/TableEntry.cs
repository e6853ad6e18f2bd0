using System.Text;

namespace SqlCopy.Configuration;

/// <summary>
/// One table of a copy-rows run and the WHERE clause that picks its rows.
/// </summary>
public class TableEntry
{
    /// <summary>
    /// "schema.table", "[schema].[table]" or "table" (schema dbo).
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// WHERE text without the keyword; null or empty copies every row.
    /// </summary>
    public string? Where { get; set; }

    /// <summary>
    /// Schema and table without brackets; dbo when the name has no schema.
    /// </summary>
    public (string Schema, string Table) SplitName() => Split(Name);

    /// <summary>
    /// Splits at the first dot outside brackets, so "a.b.c" gives ("a", "b.c") and "[a.b].c" gives
    /// ("a.b", "c"); "]]" inside brackets stands for "]".
    /// </summary>
    public static (string Schema, string Table) Split(string name)
    {
        var parts = new List<string>();
        var current = new StringBuilder();
        var inBracket = false;
        for (var i = 0; i < name.Length; i++)
        {
            var c = name[i];
            if (inBracket)
            {
                if (c != ']') current.Append(c);
                else if (i + 1 < name.Length && name[i + 1] == ']') { current.Append(']'); i++; }
                else inBracket = false;
            }
            else if (c == '[') inBracket = true;
            else if (c == '.' && parts.Count == 0) { parts.Add(current.ToString().Trim()); current.Clear(); }
            else current.Append(c);
        }
        parts.Add(current.ToString().Trim());
        return parts.Count == 1 ? ("dbo", parts[0]) : (parts[0], parts[1]);
    }
}
