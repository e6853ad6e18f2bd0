/*
 * Contract for deciding whether an object passes include, exclude and schema filters, and for
 * reporting how many objects were excluded and which.
 */
using SqlCopy.Models;

namespace SqlCopy.Services.Interfaces;

public interface IObjectFilterService
{
    bool ShouldInclude(string objectName, string? schema = null);
    bool ShouldInclude(DatabaseObject dbObject);
    void AddExcludePattern(string pattern, bool isRegex = false);
    void AddIncludePattern(string pattern, bool isRegex = false);
    void AddExcludeSchema(string schema);
    int ExcludedCount { get; }
    IReadOnlyList<string> ExcludedObjects { get; }
}
