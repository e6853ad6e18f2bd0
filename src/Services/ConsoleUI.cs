/*
 * Shows a copy run's progress and final summary in a Spectre.Console terminal.
 * SpectreProgressReporter shows nothing for a phase until SetProgressContext supplies a
 * ProgressContext. Each ReportPhase closes the previous task and opens a new one, and the progress
 * calls update whichever task is current under a shared lock. ReportComplete closes the last task,
 * then prints a metrics table and the errors. SchemaInfo and UserDefinedTypeInfo only hold values.
 */
using Spectre.Console;
using SqlCopy.Models;
using SqlCopy.Services.Interfaces;

namespace SqlCopy.Services;

public class SchemaInfo
{
    public string Name { get; set; } = string.Empty;
}

public class UserDefinedTypeInfo
{
    public string Schema { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string BaseType { get; set; } = null!;
    public int MaxLength { get; set; }
    public byte Precision { get; set; }
    public byte Scale { get; set; }
    public bool IsNullable { get; set; }
    public bool IsTableType { get; set; }
    /// <summary>
    /// Joins schema and name with a dot and no quoting, so Schema "dbo" and Name "Money" give
    /// "dbo.Money".
    /// </summary>
    public string FullName => $"{Schema}.{Name}";
}

public class SpectreProgressReporter : IProgressReporter
{
    private readonly IAnsiConsole _console;
    private readonly bool _verbose;
    private ProgressTask? _currentTask;
    private ProgressContext? _progressContext;
    private string _currentTaskLabel = string.Empty;
    /// <summary>
    /// Guards the current task and its label in the Report methods, though ReportComplete runs
    /// without it.
    /// </summary>
    private readonly System.Threading.Lock _sync = new();

    private const int LabelWidth = 50;

    /// <summary>
    /// Gives every label exactly 50 characters so task descriptions line up. Empty text becomes 50
    /// spaces, a 60-character name becomes its first 49 characters plus an ellipsis, and shorter
    /// text is padded on the right.
    /// </summary>
    private static string FormatLabel(string text)
    {
        if (string.IsNullOrEmpty(text)) return new string(' ', LabelWidth);
        if (text.Length > LabelWidth) return text[..(LabelWidth - 1)] + "…";
        return text.PadRight(LabelWidth);
    }

    public SpectreProgressReporter(IAnsiConsole console, bool verbose = false)
    {
        _console = console;
        _verbose = verbose;
    }

    /// <summary>
    /// Must come before ReportPhase, because phases reported earlier are dropped and never get a
    /// task.
    /// </summary>
    public void SetProgressContext(ProgressContext context)
    {
        _progressContext = context;
    }

    public void ReportPhase(string phaseName, int totalItems = 0)
    {
        lock (_sync)
        {
            if (_progressContext == null) return;

            // Marks the previous phase's task as finished, in green, before the next task takes
            // its place.
            CompleteCurrentTask();

            _currentTaskLabel = phaseName;
            // A totalItems of zero or less falls back to a maximum of 100, so a phase with no
            // known count still gets a bar.
            _currentTask = _progressContext.AddTask(
                $"[yellow]{Markup.Escape(FormatLabel(phaseName))}[/]",
                autoStart: true,
                maxValue: totalItems > 0 ? totalItems : 100
            );
        }
    }

    private void CompleteCurrentTask()
    {
        if (_currentTask == null) return;

        // Fills the bar to its maximum, however many increments actually arrived.
        _currentTask.Value = _currentTask.MaxValue;
        _currentTask.Description = $"[green]{Markup.Escape(FormatLabel(_currentTaskLabel))}[/]";
        _currentTask.StopTask();
    }

    public void ReportProgress(string objectName, int current, int total)
    {
        lock (_sync)
        {
            if (_currentTask == null) return;

            // The label is updated here as well, so when the task later completes, its green
            // description shows the last object reported rather than the phase name.
            _currentTaskLabel = objectName;
            _currentTask.Description = $"[blue]{Markup.Escape(FormatLabel(objectName))}[/]";
            // The total replaces the phase's maximum, so current 3 and total 10 show as 30%.
            _currentTask.MaxValue = total;
            _currentTask.Value = current;
        }
    }

    public void IncrementProgress()
    {
        lock (_sync)
        {
            _currentTask?.Increment(1);
        }
    }

    public void ReportObjectProcessed(string objectName, bool success, string? errorMessage = null)
    {
        lock (_sync)
        {
            // The per-object OK or FAIL lines print only in verbose mode, but the increment below
            // happens either way.
            if (_verbose)
            {
                if (success)
                {
                    _console.MarkupLine($"  [green]OK[/] {Markup.Escape(objectName)}");
                }
                else
                {
                    _console.MarkupLine($"  [red]FAIL[/] {Markup.Escape(objectName)}: {Markup.Escape(errorMessage ?? "Unknown error")}");
                }
            }

            _currentTask?.Increment(1);
        }
    }

    public void ReportComplete(CopyResult result)
    {
        // Runs outside the lock, after the last phase, and leaves the final task shown as
        // complete.
        CompleteCurrentTask();

        _console.WriteLine();
        _console.Write(new Rule(result.IsSuccess ? "[green]Transfer Complete[/]" : "[yellow]Transfer Complete with Errors[/]")
            .RuleStyle(result.IsSuccess ? Style.Parse("green") : Style.Parse("yellow")));

        var table = new Table();
        table.AddColumn("Metric");
        table.AddColumn("Value");
        table.AddRow("Total Objects", result.TotalObjects.ToString());
        table.AddRow("[green]Successful[/]", result.SuccessfulObjects.ToString());
        table.AddRow("[red]Failed[/]", result.FailedObjects.ToString());
        table.AddRow("[dim]Skipped[/]", result.SkippedObjects.ToString());
        // The custom format prints a duration such as 00:01:05.250.
        table.AddRow("Duration", result.Duration.ToString(@"hh\:mm\:ss\.fff"));

        // Per-type counts appear only when they are above zero, so unused object kinds add no
        // rows.
        if (result.Statistics.TablesProcessed > 0)
            table.AddRow("Tables", result.Statistics.TablesProcessed.ToString());
        if (result.Statistics.ViewsProcessed > 0)
            table.AddRow("Views", result.Statistics.ViewsProcessed.ToString());
        if (result.Statistics.StoredProceduresProcessed > 0)
            table.AddRow("Stored Procedures", result.Statistics.StoredProceduresProcessed.ToString());
        if (result.Statistics.FunctionsProcessed > 0)
            table.AddRow("Functions", result.Statistics.FunctionsProcessed.ToString());
        if (result.Statistics.TriggersProcessed > 0)
            table.AddRow("Triggers", result.Statistics.TriggersProcessed.ToString());
        if (result.Statistics.RowsCopied > 0)
            table.AddRow("Rows Copied", result.Statistics.RowsCopied.ToString("N0"));
        if (result.Statistics.ScriptFilesGenerated > 0)
            table.AddRow("Script Files", result.Statistics.ScriptFilesGenerated.ToString());

        _console.Write(table);

        if (result.Errors.Count > 0)
        {
            _console.WriteLine();
            _console.Write(new Rule("[red]Errors[/]").RuleStyle(Style.Parse("red")));

            // Prints at most 20 errors. The count of the rest is reported afterwards, so 25 errors
            // show 20 in full followed by "... and 5 more errors".
            foreach (var error in result.Errors.Take(20))
            {
                _console.WriteLine();
                var phase = !string.IsNullOrEmpty(error.Phase)
                    ? $" [dim]@ {Markup.Escape(error.Phase)}[/]"
                    : string.Empty;
                var side = !string.IsNullOrEmpty(error.Side)
                    ? $" [yellow][[{Markup.Escape(error.Side!)}]][/]"
                    : string.Empty;
                _console.MarkupLine($"[red bold]{Markup.Escape(error.ObjectName)}[/] [dim]({error.ObjectType})[/]{phase}{side}");
                _console.Write(new Panel(Markup.Escape(error.ErrorMessage))
                    .Border(BoxBorder.Rounded)
                    .BorderColor(Color.Red)
                    .Expand());

                // Stack traces are printed only in verbose mode, and only when the error carries
                // one.
                if (_verbose && !string.IsNullOrEmpty(error.StackTrace))
                {
                    _console.MarkupLine("[dim]Stack trace:[/]");
                    _console.Write(new Panel(Markup.Escape(error.StackTrace))
                        .Border(BoxBorder.Rounded)
                        .BorderColor(Color.Grey)
                        .Expand());
                }
            }

            if (result.Errors.Count > 20)
            {
                _console.WriteLine();
                _console.MarkupLine($"[dim]... and {result.Errors.Count - 20} more errors[/]");
            }
        }
    }
}
