/*
 * Runs a database copy from command-line options. It builds object and table name filters, and a
 * manifest file can replace the table filter. It maps the options into source and destination
 * connection settings and one set of transfer settings. It then hands everything to a transfer
 * orchestrator inside a live progress display. The reporter must be given the progress context
 * before the orchestrator starts. The exit code is 0 only when the returned result reports
 * success, and an exception raised during the run is printed and yields 1.
 */
using Spectre.Console;
using Spectre.Console.Cli;
using SqlCopy.Services;
using SqlCopy.Models;

namespace SqlCopy.Commands;

public class TransferCommand : AsyncCommand<TransferSettings>
{
    public override async Task<int> ExecuteAsync(CommandContext context, TransferSettings settings, CancellationToken cancellationToken)
    {
        var console = AnsiConsole.Console;

        console.Write(new FigletText("SqlCopy").Color(Color.Green));
        console.MarkupLine("[dim]SQL Server Database Direct Transfer (Dapper, parallel FK tiers)[/]");
        console.WriteLine();

        // Filters
        var filterService = new ObjectFilterService();
        FilterConfigurationHelper.ConfigureFilters(filterService, settings);

        // The table filter is kept apart from the object filter so the manifest step below can
        // swap it out without touching object filtering.
        var tableFilter = FilterConfigurationHelper.ConfigureTableFilters(settings);
        console.MarkupLine($"[dim]Filter patterns configured:[/] exclude={filterService.ExcludePatternCount}, include={filterService.IncludePatternCount}");

        // Per-table exclude regex info
        if (settings.ExcludeRegexPatterns is { Length: > 0 })
            foreach (var p in settings.ExcludeRegexPatterns) console.MarkupLine($"  [dim]--exclude-regex[/] {Markup.Escape(p)}");
        if (settings.TableExcludeRegexPatterns is { Length: > 0 })
            foreach (var p in settings.TableExcludeRegexPatterns) console.MarkupLine($"  [dim]--table-exclude-regex[/] {Markup.Escape(p)}");

        // Manifest
        ManifestEntry[]? manifestEntries = null;
        // With a manifest, every entry not marked Skip becomes an exact, non-regex include
        // pattern. That filter replaces the table filter built from the command-line options, so
        // those options no longer decide which tables are copied.
        if (!string.IsNullOrWhiteSpace(settings.ManifestFile))
        {
            var manifestService = new ManifestService();
            var entries = manifestService.ReadManifest(settings.ManifestFile);
            manifestEntries = entries.ToArray();

            var manifestTableFilter = new ObjectFilterService();
            foreach (var e in entries.Where(e => e.Action != ManifestAction.Skip))
                manifestTableFilter.AddIncludePattern(e.FullName, false);
            tableFilter = manifestTableFilter;
        }

        // Settings
        var sourceSettings = new SqlCopy.Configuration.ConnectionSettings
        {
            Server = settings.Source,
            Database = settings.SourceDatabase,
            UseWindowsAuthentication = !settings.SqlAuth,
            Username = settings.Username,
            Password = settings.Password
        };

        // The destination falls back to Windows authentication whenever no destination username is
        // given, independent of the flag that picks the source's authentication.
        var destSettings = new SqlCopy.Configuration.ConnectionSettings
        {
            Server = settings.Destination,
            Database = settings.DestinationDatabase,
            UseWindowsAuthentication = string.IsNullOrEmpty(settings.DestUser),
            Username = settings.DestUser,
            Password = settings.DestPassword
        };

        // Data tables are the union of --data-tables, the data-tables file and the manifest's Data
        // entries, collected in a case-insensitive set so repeated names collapse.
        var dataTables = ParseDataTables(settings.DataTables, settings.DataTablesFile);
        if (manifestEntries is not null)
            foreach (var e in manifestEntries.Where(e => e.Action == ManifestAction.Data))
                dataTables.Add(e.FullName);

        // Modules-only mode turns off both schema and data copying and switches to CREATE OR
        // ALTER. The default parallelism is half the processor count clamped to 1..8: 1 core gives
        // 0, raised to 1; 4 cores give 2; 32 cores give 16, capped at 8.
        var transferSettings = new SqlCopy.Configuration.TransferSettings
        {
            CopySchema = !settings.NoSchema && !settings.ModulesOnly,
            CopyData = !settings.NoData && !settings.ModulesOnly,
            CreateTargetDatabase = settings.CreateDatabase,
            DropDestinationObjectsFirst = settings.DropFirst,
            BatchSize = settings.BatchSize,
            BulkCopyTimeout = settings.Timeout,
            ContinueOnError = settings.ContinueOnError,
            MaxErrors = settings.MaxErrors,
            SkipBlobTables = ParseTableList(settings.SkipBlobTables),
            SkipBlobColumns = ParseColumnList(settings.SkipBlobColumns),
            StructureOnlyTables = ParseTableList(settings.StructureOnlyTables),
            StructureOnlyMinRows = settings.StructureOnlyMinRows,
            StructureOnlyMinSizeMB = settings.StructureOnlyMinSizeMB,
            DataTables = dataTables,
            DestinationDataPath = settings.DestDataPath,
            DestinationLogPath = settings.DestLogPath,
            Parallelism = settings.Parallelism ?? Math.Max(1, Math.Min(8, Environment.ProcessorCount / 2)),
            ApplyForeignKeysAfterData = !settings.NoForeignKeys,
            DecryptViaSql = settings.DecryptViaSql,
            GetEncryptedObjectsSql = settings.GetEncryptedObjectsSql,
            ModulesOnly = settings.ModulesOnly,
            UseCreateOrAlter = settings.ModulesOnly,
            SkipTriggers = settings.NoTriggers
        };

        try
        {
            console.MarkupLine($"[yellow]Source:[/] {settings.Source}/{settings.SourceDatabase}");
            console.MarkupLine($"[yellow]Destination:[/] {settings.Destination}/{settings.DestinationDatabase}");
            console.MarkupLine($"[yellow]Parallelism:[/] {transferSettings.Parallelism}");
            console.WriteLine();

            var progressReporter = new SpectreProgressReporter(console, settings.Verbose);
            CopyResult? result = null;

            // Completed tasks stay visible and the display is not cleared at the end, so the final
            // state of every task remains on screen.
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
                    // The reporter needs this context before the orchestrator runs, because the
                    // orchestrator reports through it.
                    progressReporter.SetProgressContext(ctx);

                    var orchestrator = new TransferOrchestrator();
                    result = await orchestrator.RunAsync(
                        sourceSettings,
                        destSettings,
                        transferSettings,
                        filterService,
                        progressReporter,
                        tableFilter,
                        cancellationToken);
                });

            // StartAsync has awaited the lambda to completion here, so result holds the
            // orchestrator's return value; if the lambda threw, control is already in the catch
            // block.
            progressReporter.ReportComplete(result!);

            console.WriteLine();
            // This message prints even when the result is not a success; only the exit code below
            // tells the two apart.
            console.MarkupLine("[green]Transfer completed![/]");

            return result!.IsSuccess ? 0 : 1;
        }
        catch (Exception ex)
        {
            console.MarkupLine($"[red]Error:[/] {Markup.Escape(ex.Message)}");
            if (settings.Verbose)
                console.WriteException(ex);
            return 1;
        }
    }

    /// <summary>
    /// Splits on commas, trims each entry and drops empty ones into a case-insensitive set. For
    /// example " dbo.A, ,DBO.a,Sales.B" gives {dbo.A, Sales.B}. Null or blank input gives an empty
    /// set.
    /// </summary>
    private static HashSet<string> ParseTableList(string? tableList)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(tableList)) return set;
        foreach (var t in tableList.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            set.Add(t);
        return set;
    }

    /// <summary>
    /// Uses the same comma, trim and case-insensitive rules as ParseTableList, applied to column
    /// names.
    /// </summary>
    private static HashSet<string> ParseColumnList(string? columnList)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(columnList)) return set;
        foreach (var c in columnList.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            set.Add(c);
        return set;
    }

    /// <summary>
    /// Merges the comma list with the file's lines. A missing file is ignored without error. Each
    /// line is trimmed before the checks, so an indented "  # note" is treated as a comment and
    /// blank lines are skipped.
    /// </summary>
    private static HashSet<string> ParseDataTables(string? dataTables, string? dataTablesFile)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(dataTables))
            foreach (var t in dataTables.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                set.Add(t);
        if (!string.IsNullOrWhiteSpace(dataTablesFile) && File.Exists(dataTablesFile))
            foreach (var line in File.ReadAllLines(dataTablesFile))
            {
                var t = line.Trim(); if (!string.IsNullOrEmpty(t) && !t.StartsWith('#')) set.Add(t);
            }
        return set;
    }
}
