namespace SqlCopy.Services;

/// <summary>
/// Thrown when a run has recorded as many errors as its limit allows.
/// </summary>
public class MaxErrorsReachedException : Exception
{
    public MaxErrorsReachedException(int maxErrors) : base($"Maximum error count ({maxErrors}) reached")
    {
        MaxErrors = maxErrors;
    }

    public int MaxErrors { get; }
}
