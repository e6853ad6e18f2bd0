using System.Text.RegularExpressions;

namespace SqlCopy.Filtering;

/// <summary>
/// A wildcard pattern: '*' matches any run of characters and '?' one character; the whole name must
/// match, ignoring case.
/// </summary>
public class WildcardPattern : IFilterPattern
{
    private readonly Regex _regex;

    public WildcardPattern(string pattern)
    {
        PatternString = pattern;
        var body = Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".");
        _regex = new Regex($"^{body}$", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
    }

    public string PatternString { get; }

    public bool Matches(string input) => _regex.IsMatch(input);
}
