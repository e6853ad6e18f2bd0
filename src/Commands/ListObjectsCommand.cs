/*
 * Lists the objects of a source database as a console table or, for tables with a top-N limit,
 * prints a ranked table of row counts and sizes. ExecuteAsync builds a name filter and connection
 * settings from the parsed settings. It then either hands off to ShowTopTablesWithStatisticsAsync
 * or loads every object through the catalog service behind a spinner and filters them in memory by
 * type and pattern. MapTypeFilter, FormatType and FormatSize turn option strings, enum values and
 * kilobyte counts into filters and display text. An exception in either path is printed and gives
 * exit code 1.
 */
using SqlCopy.Configuration;
using SqlCopy.Models;
using SqlCopy.Services;
using Spectre.Console;
using Spectre.Console.Cli;

namespace SqlCopy.Commands;

public class ListObjectsCommand : AsyncCommand<ListSettings>
{
    public override async Task<int> ExecuteAsync(CommandContext context, ListSettings settings, CancellationToken cancellationToken)
    {
        var console = AnsiConsole.Console;
        
        console.MarkupLine($"[yellow]Connecting to:[/] {settings.Source}/{settings.SourceDatabase}");
        
        var filterService = new ObjectFilterService();
        if (!string.IsNullOrEmpty(settings.Filter))
        {
            filterService.AddIncludePattern(settings.Filter, false);
        }
        
        // System schemas are excluded unconditionally, whether or not a filter pattern was
        // supplied.
        filterService.AddExcludeSchema("sys");
        filterService.AddExcludeSchema("INFORMATION_SCHEMA");
        
        var connectionSettings = new ConnectionSettings
        {
            Server = settings.Source,
            Database = settings.SourceDatabase,
            UseWindowsAuthentication = !settings.SqlAuth,
            Username = settings.Username,
            Password = settings.Password
        };

        try
        {
            // Lower-casing makes the option case-insensitive, so "Tables" and "tables" behave the
            // same here and in MapTypeFilter.
            var objectType = settings.ObjectType.ToLowerInvariant();
            
            // Special case for tables with TopN - use TableStatisticsService
            if (objectType == "tables" && settings.TopN.HasValue)
            {
                // This path does not apply the Filter option or the schema exclusions built above,
                // and reports success once the statistics table is printed.
                await ShowTopTablesWithStatisticsAsync(console, connectionSettings, settings.TopN.Value, settings.OrderBy);
                return 0;
            }
            
            var catalogService = new DatabaseCatalogService(connectionSettings);
            var objectsTable = new Table();
            objectsTable.AddColumn("Schema");
            objectsTable.AddColumn("Name");
            objectsTable.AddColumn("Type");

            var totalObjects = 0;
            List<DatabaseObject>? allObjects = null;

            await console.Status()
                .StartAsync("Loading database objects...", async ctx =>
                {
                    ctx.Spinner(Spinner.Known.Dots);
                    ctx.SpinnerStyle(Style.Parse("yellow"));
                    
                    // allObjects is assigned inside the callback; because StartAsync is awaited,
                    // it has been set by the time the loop runs, and an exception thrown here
                    // reaches the catch below.
                    allObjects = await catalogService.GetAllObjectsAsync();
                });

            // A value such as "all" maps to null, which lets every object type through the loop.
            var typeFilter = MapTypeFilter(objectType);

            foreach (var obj in allObjects!)
            {
                if (typeFilter.HasValue && obj.ObjectType != typeFilter.Value)
                {
                    continue;
                }

                if (filterService.ShouldInclude(obj.Name, obj.Schema))
                {
                    var typeString = FormatType(obj.ObjectType);
                    // Schema and name are escaped because square brackets in an identifier would
                    // otherwise be parsed as markup; typeString is left unescaped because it is
                    // markup.
                    objectsTable.AddRow(Markup.Escape(obj.Schema), Markup.Escape(obj.Name), typeString);
                    totalObjects++;
                }
            }

            console.MarkupLine($"[green]Found {totalObjects} objects[/]");
            console.WriteLine();
            console.Write(objectsTable);

            return 0;
        }
        catch (Exception ex)
        {
            console.MarkupLine($"[red]Error:[/] {Markup.Escape(ex.Message)}");
            return 1;
        }
    }

    /// <summary>
    /// Returns null for any unrecognised option, meaning no filtering by type.
    /// </summary>
    private static DatabaseObjectType? MapTypeFilter(string objectType)
    {
        return objectType switch
        {
            "tables" => DatabaseObjectType.Table,
            "views" => DatabaseObjectType.View,
            "procedures" => DatabaseObjectType.StoredProcedure,
            "functions" => DatabaseObjectType.UserDefinedFunction,
            "triggers" => DatabaseObjectType.Trigger,
            _ => null
        };
    }

    /// <summary>
    /// Unknown enum values fall back to their plain enum name without color.
    /// </summary>
    private static string FormatType(DatabaseObjectType type)
    {
        return type switch
        {
            DatabaseObjectType.Table => "[blue]Table[/]",
            DatabaseObjectType.View => "[cyan]View[/]",
            DatabaseObjectType.StoredProcedure => "[green]Procedure[/]",
            DatabaseObjectType.UserDefinedFunction => "[yellow]Function[/]",
            DatabaseObjectType.Trigger => "[red]Trigger[/]",
            _ => type.ToString()
        };
    }

    private static async Task ShowTopTablesWithStatisticsAsync(
        IAnsiConsole console,
        ConnectionSettings connectionSettings,
        int topN,
        string orderBy)
    {
        console.WriteLine();
        
        var statsService = new TableStatisticsService(connectionSettings);
        List<TableStatisticsService.TableStatistics>? topTables = null;
        
        await console.Status()
            .StartAsync($"Retrieving statistics for top {topN} tables by {orderBy}...", async ctx =>
            {
                ctx.Spinner(Spinner.Known.Dots);
                ctx.SpinnerStyle(Style.Parse("yellow"));
                
                // Only "rows" (any case) sorts by row count; every other value, including a
                // misspelling, sorts by size.
                if (orderBy.ToLowerInvariant() == "rows")
                {
                    topTables = await statsService.GetTopTablesByRowCountAsync(topN);
                }
                else
                {
                    topTables = await statsService.GetTopTablesBySizeAsync(topN);
                }
            });

        console.MarkupLine($"[green]Found {topTables!.Count} tables[/]");
        console.WriteLine();
        
        var table = new Table();
        table.AddColumn("Rank");
        table.AddColumn("Schema");
        table.AddColumn("Table Name");
        table.AddColumn(new TableColumn("Rows").RightAligned());
        table.AddColumn(new TableColumn("Data Size").RightAligned());
        table.AddColumn(new TableColumn("Index Size").RightAligned());
        table.AddColumn(new TableColumn("Total Size").RightAligned());

        // Ranks start at 1 and follow the order in which the service returned the tables.
        var rank = 1;
        foreach (var stat in topTables)
        {
            table.AddRow(
                rank.ToString(),
                Markup.Escape(stat.Schema),
                Markup.Escape(stat.TableName),
                stat.RowCount.ToString("N0"),
                FormatSize(stat.DataSizeKB),
                FormatSize(stat.IndexSizeKB),
                FormatSize(stat.TotalSizeKB)
            );
            rank++;
        }
        
        console.Write(table);
    }
    
    /// <summary>
    /// Scales by 1024 at each step: 512 gives "512 KB", 1536 gives 1.5 and "1.50 MB", and 2097152
    /// gives 2048 MB and then "2.00 GB".
    /// </summary>
    private static string FormatSize(long sizeKB)
    {
        if (sizeKB < 1024)
        {
            // Values below 1024 stay as whole kilobytes with no decimals.
            return $"{sizeKB} KB";
        }
        
        var sizeMB = sizeKB / 1024.0;
        if (sizeMB < 1024)
        {
            return $"{sizeMB:F2} MB";
        }
        
        var sizeGB = sizeMB / 1024.0;
        return $"{sizeGB:F2} GB";
    }
}
