/*
 * Runs the copy-rows command: it prints a banner and loads the row-copy configuration from the
 * settings' config file, with command-line variable overrides applied. It then shows the source,
 * destination, table count, variables and ordering mode, and hands the configuration to
 * CopyRowsOrchestrator inside a Spectre progress display. The progress reporter is given the live
 * progress context before the orchestrator runs, and it reports the final result after the display
 * ends. The exit code is 0 only when the run returns a successful result; a config failure or any
 * exception during the run gives 1.
 */
using Spectre.Console;
using Spectre.Console.Cli;
using SqlCopy.Configuration;
using SqlCopy.Services;

namespace SqlCopy.Commands;

public class CopyRowsCommand : AsyncCommand<CopyRowsSettings>
{
    public override async Task<int> ExecuteAsync(
        CommandContext context,
        CopyRowsSettings settings,
        CancellationToken cancellationToken)
    {
        var console = AnsiConsole.Console;

        console.Write(new FigletText("SqlCopy").Color(Color.Green));
        console.MarkupLine("[dim]copy-rows: selective row transfer with per-table WHERE filters[/]");
        console.WriteLine();

        CopyRowsConfig config;
        var loader = new CopyRowsConfigLoader();
        try
        {
            // Parsing the overrides sits inside the try with loading, so an exception from either
            // one is shown as a config error and returns 1 before any progress output.
            var cliVars = CopyRowsConfigLoader.ParseCliVarOverrides(settings.VarOverrides);
            config = loader.Load(settings.ConfigFile, cliVars);
        }
        catch (Exception ex)
        {
            console.MarkupLine($"[red]Config error:[/] {Markup.Escape(ex.Message)}");
            if (settings.Verbose) console.WriteException(ex);
            return 1;
        }

        console.MarkupLine($"[yellow]Source:[/] {Markup.Escape($"{config.Source.Server}/{config.Source.Database}")}");
        console.MarkupLine($"[yellow]Destination:[/] {Markup.Escape($"{config.Destination.Server}/{config.Destination.Database}")}");
        console.MarkupLine($"[yellow]Tables:[/] {config.Tables.Count}");
        // Variables are shown as comma-joined key=value pairs, e.g. two entries give "a=1, b=x".
        // The joined text is escaped because square brackets in a value would otherwise be read as
        // Spectre markup.
        console.MarkupLine($"[yellow]Variables:[/] {(config.Variables.Count == 0 ? "(none)" : Markup.Escape(string.Join(", ", config.Variables.Select(kv => $"{kv.Key}={kv.Value}"))))}");
        console.MarkupLine($"[yellow]Order:[/] {(config.Options.RespectExplicitOrder ? "explicit (as in config)" : "auto (FK topological)")}");
        if (settings.DryRun)
        {
            console.MarkupLine("[bold yellow]DRY-RUN[/] (no inserts)");
        }
        // The truncate notice is suppressed in dry-run mode, which makes no inserts.
        if (config.Options.TruncateBeforeInsert && !settings.DryRun)
        {
            console.MarkupLine("[bold yellow]truncateBeforeInsert=true[/] (DELETE WHERE on dest before INSERT)");
        }
        console.WriteLine();

        var progressReporter = new SpectreProgressReporter(console, settings.Verbose);
        // The result is assigned inside the progress callback but declared out here so the summary
        // and the exit code can use it after the display finishes.
        Models.CopyResult? result = null;
        try
        {
            await console.Progress()
                .AutoRefresh(true)
                .AutoClear(false)
                .HideCompleted(false)
                .Columns(
                    new TaskDescriptionColumn { Alignment = Justify.Left },
                    new ProgressBarColumn(),
                    new PercentageColumn(),
                    new ElapsedTimeColumn(),
                    new RemainingTimeColumn(),
                    new SpinnerColumn())
                .StartAsync(async ctx =>
                {
                    // The reporter receives the live context before the orchestrator starts
                    // reporting through it.
                    progressReporter.SetProgressContext(ctx);
                    var orchestrator = new CopyRowsOrchestrator();
                    result = await orchestrator.RunAsync(
                        config,
                        settings.DryRun,
                        progressReporter,
                        cancellationToken);
                });

            // This line runs only after StartAsync completes without throwing, so result has been
            // assigned; the null-forgiving operator relies on that.
            progressReporter.ReportComplete(result!);
            console.WriteLine();
            console.MarkupLine(settings.DryRun ? "[green]Dry-run completed.[/]" : "[green]copy-rows completed.[/]");
            // A run that completes can still return 1 when its result reports failure.
            return result!.IsSuccess ? 0 : 1;
        }
        catch (Exception ex)
        {
            // Any exception from the run, cancellation included, lands here and gives exit code 1.
            console.MarkupLine($"[red]Error:[/] {Markup.Escape(ex.Message)}");
            if (settings.Verbose) console.WriteException(ex);
            return 1;
        }
    }
}
