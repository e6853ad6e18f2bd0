/*
 * Decides whether a database object is copied. It uses case-insensitive schema exclusions plus
 * include and exclude name patterns, each either a regular expression or a wildcard. ShouldInclude
 * applies these in a fixed order and records each rejection in a list exposed through
 * ExcludedCount and ExcludedObjects.
 */
using SqlCopy.Filtering;
using SqlCopy.Models;
using SqlCopy.Services.Interfaces;

namespace SqlCopy.Services;

public class ObjectFilterService : IObjectFilterService
{
    private readonly List<IFilterPattern> _excludePatterns;
    private readonly List<IFilterPattern> _includePatterns;
    private readonly HashSet<string> _excludeSchemas;
    /// <summary>
    /// Gets one entry per rejecting call, so evaluating the same object twice records it twice.
    /// </summary>
    private readonly List<string> _excludedObjects;

    public ObjectFilterService()
    {
        _excludePatterns = new List<IFilterPattern>();
        _includePatterns = new List<IFilterPattern>();
        _excludeSchemas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _excludedObjects = new List<string>();
    }

    public void AddExcludePattern(string pattern, bool isRegex = false)
    {
        _excludePatterns.Add(isRegex ? new RegexPattern(pattern) : new WildcardPattern(pattern));
    }

    public void AddIncludePattern(string pattern, bool isRegex = false)
    {
        _includePatterns.Add(isRegex ? new RegexPattern(pattern) : new WildcardPattern(pattern));
    }

    public void AddExcludeSchema(string schema)
    {
        _excludeSchemas.Add(schema);
    }

    /// <summary>
    /// Checks the excluded schema first, then the include patterns, then the exclude patterns, so
    /// an exclude match wins even over an include match. Each pattern is tried on both the bare
    /// name and schema.name: Order* matches dbo.Orders by its bare name, and dbo.* matches it by
    /// its full name.
    /// </summary>
    public bool ShouldInclude(string objectName, string? schema = null)
    {
        // Check schema exclusion
        if (schema != null && _excludeSchemas.Contains(schema))
        {
            _excludedObjects.Add($"{schema}.{objectName}");
            return false;
        }

        // Without a schema the full name is just the bare name, and the schema check above is
        // skipped.
        var fullName = schema != null ? $"{schema}.{objectName}" : objectName;

        // Check include patterns first (if any exist)
        if (_includePatterns.Count > 0)
        {
            var included = _includePatterns.Any(p => p.Matches(objectName) || p.Matches(fullName));
            if (!included)
            {
                _excludedObjects.Add(fullName);
                return false;
            }
        }

        // Check exclude patterns
        if (_excludePatterns.Any(p => p.Matches(objectName) || p.Matches(fullName)))
        {
            _excludedObjects.Add(fullName);
            return false;
        }

        return true;
    }

    public bool ShouldInclude(DatabaseObject dbObject)
    {
        return ShouldInclude(dbObject.Name, dbObject.Schema);
    }

    public int ExcludedCount => _excludedObjects.Count;

    /// <summary>
    /// AsReadOnly wraps the live list, so a view taken earlier also shows later rejections.
    /// </summary>
    public IReadOnlyList<string> ExcludedObjects => _excludedObjects.AsReadOnly();

    public int ExcludePatternCount => _excludePatterns.Count;

    public int IncludePatternCount => _includePatterns.Count;
}
