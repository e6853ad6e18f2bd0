/*
 * Turns the shared command-line filter options into ObjectFilterService instances.
 * ConfigureFilters fills a service owned by the caller with the general wildcard and regex include
 * and exclude patterns, and it always excludes the sys and INFORMATION_SCHEMA schemas.
 * ConfigureTableFilters builds a separate table-level filter only when a table option was given.
 * InventoryCommand applies both filters, so an entry must pass each one.
 */
using SqlCopy.Services;

namespace SqlCopy.Commands;

public static class FilterConfigurationHelper
{
    public static void ConfigureFilters(ObjectFilterService filterService, BaseSettings settings)
    {
        // System schemas are excluded before any user pattern, whatever options were given.
        filterService.AddExcludeSchema("sys");
        filterService.AddExcludeSchema("INFORMATION_SCHEMA");

        // An option array is null when the option was not given, hence the null checks. The second
        // argument is false for the plain pattern arrays and true for the regex arrays.
        if (settings.ExcludePatterns != null)
            foreach (var p in settings.ExcludePatterns) filterService.AddExcludePattern(p, false);
        if (settings.ExcludeRegexPatterns != null)
            foreach (var p in settings.ExcludeRegexPatterns) filterService.AddExcludePattern(p, true);
        if (settings.IncludePatterns != null)
            foreach (var p in settings.IncludePatterns) filterService.AddIncludePattern(p, false);
        if (settings.IncludeRegexPatterns != null)
            foreach (var p in settings.IncludeRegexPatterns) filterService.AddIncludePattern(p, true);
    }

    public static ObjectFilterService? ConfigureTableFilters(BaseSettings settings)
    {
        // An empty array counts as absent, so a TableIncludePatterns of length 0 with all the
        // others null still yields no filter.
        var hasTableFilter = (settings.TableIncludePatterns != null && settings.TableIncludePatterns.Length > 0)
                          || (settings.TableExcludePatterns != null && settings.TableExcludePatterns.Length > 0)
                          || (settings.TableIncludeRegexPatterns != null && settings.TableIncludeRegexPatterns.Length > 0)
                          || (settings.TableExcludeRegexPatterns != null && settings.TableExcludeRegexPatterns.Length > 0);

        // Null means no table filtering; callers must treat null as "include everything".
        if (!hasTableFilter) return null;

        var tableFilter = new ObjectFilterService();
        if (settings.TableExcludePatterns != null)
            foreach (var p in settings.TableExcludePatterns) tableFilter.AddExcludePattern(p, false);
        if (settings.TableExcludeRegexPatterns != null)
            foreach (var p in settings.TableExcludeRegexPatterns) tableFilter.AddExcludePattern(p, true);
        if (settings.TableIncludePatterns != null)
            foreach (var p in settings.TableIncludePatterns) tableFilter.AddIncludePattern(p, false);
        if (settings.TableIncludeRegexPatterns != null)
            foreach (var p in settings.TableIncludeRegexPatterns) tableFilter.AddIncludePattern(p, true);

        return tableFilter;
    }
}
