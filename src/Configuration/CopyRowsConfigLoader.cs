using System.Text.RegularExpressions;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace SqlCopy.Configuration;

/// <summary>
/// Reads a copy-rows YAML file and fills the ${name} placeholders of its WHERE clauses.
/// </summary>
public partial class CopyRowsConfigLoader
{
    [GeneratedRegex(@"\$\{([^}]*)\}")]
    private static partial Regex PlaceholderRegex();

    /// <summary>
    /// Loads the file; a --var value replaces the YAML variable of the same name (names ignore
    /// case). Throws InvalidOperationException naming the problem when there are no tables or a
    /// placeholder has no variable.
    /// </summary>
    public CopyRowsConfig Load(string path, IReadOnlyDictionary<string, string>? cliVars = null)
    {
        var deserializer = new DeserializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .Build();

        var config = deserializer.Deserialize<CopyRowsConfig?>(File.ReadAllText(path)) ?? new CopyRowsConfig();

        var variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in config.Variables ?? new Dictionary<string, string>())
            variables[key] = value ?? string.Empty;
        if (cliVars != null)
            foreach (var (key, value) in cliVars)
                variables[key] = value;
        config.Variables = variables;

        if (config.Tables == null || config.Tables.Count == 0)
            throw new InvalidOperationException($"Config file '{path}' has no tables");

        foreach (var table in config.Tables)
        {
            if (string.IsNullOrEmpty(table.Where)) continue;

            table.Where = PlaceholderRegex().Replace(table.Where, m =>
            {
                var name = m.Groups[1].Value.Trim();
                if (!variables.TryGetValue(name, out var value))
                    throw new InvalidOperationException(
                        $"Table '{table.Name}': placeholder ${{{name}}} has no variable (define it under variables or pass --var {name}=...)");
                return value;
            });
        }

        config.Source ??= new CopyRowsEndpoint();
        config.Destination ??= new CopyRowsEndpoint();
        config.Options ??= new CopyRowsOptions();
        return config;
    }

    /// <summary>
    /// Parses KEY=VALUE entries (split at the first '='; the value may be empty). An entry without
    /// '=' or with an empty key throws ArgumentException.
    /// </summary>
    public static Dictionary<string, string> ParseCliVarOverrides(string[]? overrides)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (overrides == null) return result;

        foreach (var entry in overrides)
        {
            var eq = entry.IndexOf('=');
            if (eq <= 0)
                throw new ArgumentException($"Invalid --var '{entry}': expected KEY=VALUE");
            result[entry[..eq].Trim()] = entry[(eq + 1)..];
        }
        return result;
    }
}
