namespace SqlCopy.Models;

/// <summary>
/// Outcome of a transfer, script run or row copy.
/// </summary>
public class CopyResult
{
    public int TotalObjects { get; set; }
    public int SuccessfulObjects { get; set; }
    public int FailedObjects { get; set; }

    /// <summary>
    /// Objects left out, for example by the filters.
    /// </summary>
    public int SkippedObjects { get; set; }

    public TimeSpan Duration { get; set; }
    public TransferStatistics Statistics { get; set; } = new();
    public List<OperationError> Errors { get; set; } = new();

    /// <summary>
    /// True when nothing failed and no error was recorded.
    /// </summary>
    public bool IsSuccess => FailedObjects == 0 && Errors.Count == 0;
}
