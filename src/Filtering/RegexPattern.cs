using System.Text.RegularExpressions;

namespace SqlCopy.Filtering;

/// <summary>
/// A regular expression, matched anywhere in the name unless anchored, ignoring case.
/// </summary>
public class RegexPattern : IFilterPattern
{
    private readonly Regex _regex;

    public RegexPattern(string pattern)
    {
        PatternString = pattern;
        _regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    public string PatternString { get; }

    public bool Matches(string input) => _regex.IsMatch(input);
}
