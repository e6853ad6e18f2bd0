using Serilog;
using Spectre.Console;
using Spectre.Console.Cli;
using SqlCopy.Commands;
using SqlCopy.Services;

namespace SqlCopy;

/// <summary>
/// Entry point: expands -@file arguments, logs to logs/sqlcopy-YYYYMMDD.log under the current
/// directory and runs the sqlcopy commands.
/// </summary>
public static class Program
{
    /// <summary>
    /// Returns the command's exit code; 1 for a bad parameter file, a failed validation or an error.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(
                Path.Combine("logs", "sqlcopy-.log"),
                rollingInterval: RollingInterval.Day,
                shared: true)
            .CreateLogger();

        try
        {
            string[] expandedArgs;
            try
            {
                expandedArgs = ParameterFileReader.ProcessArguments(args);
            }
            catch (Exception ex)
            {
                AnsiConsole.MarkupLine($"[red]Error:[/] {Markup.Escape(ex.Message)}");
                return 1;
            }

            Log.Information("sqlcopy started: {Command}", expandedArgs.FirstOrDefault() ?? "(none)");

            var app = new CommandApp();
            app.Configure(config =>
            {
                config.SetApplicationName("sqlcopy");
                config.AddCommand<ListObjectsCommand>("list")
                    .WithDescription("List a database's tables, views, procedures, functions and triggers");
                config.AddCommand<InventoryCommand>("inventory")
                    .WithDescription("Write a table manifest (rows, size, action) for transfer --manifest");
                config.AddCommand<ScriptCommand>("script")
                    .WithDescription("Script a database to .sql files, optionally run them on a destination");
                config.AddCommand<TransferCommand>("transfer")
                    .WithDescription("Copy schema, data and modules from one database to another");
                config.AddCommand<CopyRowsCommand>("copy-rows")
                    .WithDescription("Copy the rows that per-table WHERE clauses pick (YAML config)");

                // Validation and parse errors print one line and end with exit code 1.
                config.SetExceptionHandler((ex, _) =>
                {
                    if (ex is CommandAppException)
                        Log.Warning("Invalid command line: {Message}", ex.Message);
                    else
                        Log.Error(ex, "Command failed");
                    AnsiConsole.MarkupLine($"[red]Error:[/] {Markup.Escape(ex.Message)}");
                    return 1;
                });
            });

            return await app.RunAsync(expandedArgs);
        }
        finally
        {
            await Log.CloseAndFlushAsync();
        }
    }
}
