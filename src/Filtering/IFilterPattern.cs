/*
 * Contract for a name pattern that tests a string and exposes its text.
 */
namespace SqlCopy.Filtering;

public interface IFilterPattern
{
    bool Matches(string input);
    string PatternString { get; }
}
