using System.ComponentModel;
using Spectre.Console;
using Spectre.Console.Cli;
using SqlCopy.Configuration;
using SqlCopy.Models;
using SqlCopy.Services;

namespace SqlCopy.Commands;

/// <summary>
/// Adds the manifest output path, the default action and the structure-marking regexes to the
/// shared BaseSettings options.
/// </summary>
public class InventorySettings : BaseSettings
{
    [CommandOption("-o|--output <FILE>")]
    [Description("Output manifest file path")]
    [DefaultValue("manifest.txt")]
    public string OutputFile { get; set; } = "manifest.txt";

    /// <summary>
    /// Matched case-insensitively in ExecuteAsync; any value other than data or skip, typos
    /// included, falls back to structure.
    /// </summary>
    [CommandOption("--default-action <ACTION>")]
    [Description("Default action for tables: data, structure, or skip")]
    [DefaultValue("structure")]
    public string DefaultAction { get; set; } = "structure";

    /// <summary>
    /// Each pattern is matched case-insensitively against both the bare table name and the entry's
    /// FullName.
    /// </summary>
    [CommandOption("--mark-structure-regex <PATTERN>")]
    [Description("Regex pattern; matching tables get action=structure (repeatable)")]
    public string[]? MarkStructureRegexPatterns { get; set; }
}

/// <summary>
/// Connects to the source database, builds manifest entries with a default action, filters them,
/// optionally forces some to structure-only, and writes them to the manifest file that the printed
/// hint passes to the transfer command. Discovery runs under a spinner. Filtering and marking
/// happen in memory afterwards, so the excluded count is simply the number discovered minus the
/// number kept. Any failure prints the message and returns 1.
/// </summary>
public class InventoryCommand : AsyncCommand<InventorySettings>
{
    public override async Task<int> ExecuteAsync(CommandContext context, InventorySettings settings, CancellationToken cancellationToken)
    {
        var console = AnsiConsole.Console;

        console.Write(new FigletText("SqlCopy").Color(Color.Yellow));
        console.MarkupLine("[dim]SQL Server Database Inventory[/]");
        console.WriteLine();

        // Windows authentication is used unless --sql-auth is set; the username and password are
        // passed through either way.
        var connectionSettings = new ConnectionSettings
        {
            Server = settings.Source,
            Database = settings.SourceDatabase,
            UseWindowsAuthentication = !settings.SqlAuth,
            Username = settings.Username,
            Password = settings.Password
        };

        // Example: DATA maps to Data, skip maps to Skip, and full maps to Structure.
        var defaultAction = settings.DefaultAction.ToLowerInvariant() switch
        {
            "data" => ManifestAction.Data,
            "skip" => ManifestAction.Skip,
            _ => ManifestAction.Structure
        };

        try
        {
            console.MarkupLine($"[yellow]Connecting to:[/] {settings.Source}/{settings.SourceDatabase}");

            var manifestService = new ManifestService();
            // The entries are assigned inside the status callback; the null-forgiving use below
            // depends on StartAsync having awaited that callback.
            List<ManifestEntry>? entries = null;

            await console.Status()
                .StartAsync("Generating inventory...", async ctx =>
                {
                    ctx.Spinner(Spinner.Known.Dots);
                    ctx.SpinnerStyle(Style.Parse("yellow"));
                    entries = await manifestService.GenerateManifestAsync(connectionSettings, defaultAction);
                });

            // The count is captured before filtering so the number excluded can be worked out
            // later.
            var totalDiscovered = entries!.Count;

            var filterService = new ObjectFilterService();
            FilterConfigurationHelper.ConfigureFilters(filterService, settings);
            var tableFilter = FilterConfigurationHelper.ConfigureTableFilters(settings);

            // An entry is kept only if it passes the general filter and, when table options were
            // given, the table filter too; a null tableFilter lets every entry through that second
            // step.
            entries = entries
                .Where(e => filterService.ShouldInclude(e.TableName, e.Schema))
                .Where(e => tableFilter == null || tableFilter.ShouldInclude(e.TableName, e.Schema))
                .ToList();

            var structureMarked = 0;
            // Marking runs after filtering, so only kept entries are counted. It overrides
            // whatever action an entry had, Data or Skip included.
            if (settings.MarkStructureRegexPatterns is { Length: > 0 })
            {
                // The regexes are built once up front; an invalid pattern throws here and ends the
                // command through the catch below.
                var structRegexes = settings.MarkStructureRegexPatterns
                    .Select(p => new System.Text.RegularExpressions.Regex(p,
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled))
                    .ToList();

                foreach (var entry in entries)
                {
                    // A match on either the table name or FullName is enough. Each entry is
                    // counted once even if several patterns match, because Any stops at the first
                    // hit.
                    if (structRegexes.Any(r => r.IsMatch(entry.TableName) || r.IsMatch(entry.FullName)))
                    {
                        entry.Action = ManifestAction.Structure;
                        structureMarked++;
                    }
                }
            }

            // Only the filtered entries are written, along with the source server and database
            // names.
            await manifestService.WriteManifestAsync(settings.OutputFile, entries, settings.Source, settings.SourceDatabase);

            // Example: 120 discovered and 95 kept gives 25 excluded.
            var excludedCount = totalDiscovered - entries.Count;
            console.MarkupLine($"[green]Found {totalDiscovered} tables[/] ([yellow]{excludedCount}[/] excluded by filters, [green]{entries.Count}[/] kept)");
            if (structureMarked > 0)
            {
                console.MarkupLine($"[dim]{structureMarked} marked as structure-only by --mark-structure-regex[/]");
            }

            // These totals cover the kept entries only.
            var totalSize = entries.Sum(e => e.SizeMB);
            var totalRows = entries.Sum(e => e.RowCount);
            console.MarkupLine($"[dim]Total rows: {totalRows:N0} | Total size: {totalSize:F2} MB[/]");

            console.WriteLine();
            console.MarkupLine($"[green]Manifest saved to:[/] {Path.GetFullPath(settings.OutputFile)}");
            console.MarkupLine($"[dim]Edit the manifest to set actions (data/structure/skip), then use:[/]");
            // The hint reuses the output path exactly as given, while the line above shows its
            // absolute form.
            console.MarkupLine($"[dim]  sqlcopy transfer ... --manifest {settings.OutputFile}[/]");

            return 0;
        }
        catch (Exception ex)
        {
            console.MarkupLine($"[red]Error:[/] {Markup.Escape(ex.Message)}");
            if (settings.Verbose)
            {
                console.WriteException(ex);
            }
            return 1;
        }
    }
}
