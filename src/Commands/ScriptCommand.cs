/*
 * Writes a SQL Server database out as CREATE scripts, one .sql file per object, into fixed
 * subfolders of the output folder, and can then replay those scripts against a destination
 * database. ExecuteAsync builds the object filters and source connection from the command settings
 * and clears old scripts. It then queries the catalog and writes schemas, alias types, tables,
 * foreign keys, deferred computed columns and modules in turn. Every filename passes through
 * Sanitize, so a re-run with the same objects rewrites the same paths. With Execute set, the
 * folders are replayed in a dependency order that differs from the writing order, and failures
 * either stop the run or are counted.
 */
using SqlCopy.Configuration;
using SqlCopy.Services;
using Microsoft.Data.SqlClient;
using Spectre.Console;
using Spectre.Console.Cli;

namespace SqlCopy.Commands;

/// <summary>
/// Scripts a SQL Server database with deterministic filenames (overwrites on re-run).
/// </summary>
public class ScriptCommand : AsyncCommand<ScriptSettings>
{
    /// <summary>
    /// Returns 0 when everything succeeds and 1 otherwise, including when cancellation is raised by
    /// a ThrowIfCancellationRequested check, because the outer catch turns that into an error
    /// message and exit code 1.
    /// </summary>
    public override async Task<int> ExecuteAsync(CommandContext context, ScriptSettings settings, CancellationToken cancellationToken)
    {
        AnsiConsole.Write(new FigletText("SqlCopy").Color(Color.Blue));
        AnsiConsole.MarkupLine("[dim]SQL Server Script Generator (Dapper)[/]");
        AnsiConsole.WriteLine();

        var filterService = new ObjectFilterService();
        FilterConfigurationHelper.ConfigureFilters(filterService, settings);
        var tableFilter = FilterConfigurationHelper.ConfigureTableFilters(settings);

        var source = new ConnectionSettings
        {
            Server = settings.Source,
            Database = settings.SourceDatabase,
            UseWindowsAuthentication = !settings.SqlAuth,
            Username = settings.Username,
            Password = settings.Password,
        };

        try
        {
            Directory.CreateDirectory(settings.OutputFolder);

            var dirs = new
            {
                Schemas = Path.Combine(settings.OutputFolder, "Schemas"),
                Udt = Path.Combine(settings.OutputFolder, "UserDefinedTypes"),
                Tables = Path.Combine(settings.OutputFolder, "Tables"),
                Indexes = Path.Combine(settings.OutputFolder, "Indexes"),
                ForeignKeys = Path.Combine(settings.OutputFolder, "ForeignKeys"),
                DeferredColumns = Path.Combine(settings.OutputFolder, "DeferredColumns"),
                Views = Path.Combine(settings.OutputFolder, "Views"),
                Procedures = Path.Combine(settings.OutputFolder, "StoredProcedures"),
                Functions = Path.Combine(settings.OutputFolder, "UserDefinedFunctions"),
                Triggers = Path.Combine(settings.OutputFolder, "Triggers"),
            };
            // Scripts left in these folders by an earlier run are removed, so the folders (and
            // --execute) hold only the objects of this run.
            foreach (var d in new[] { dirs.Schemas, dirs.Udt, dirs.Tables, dirs.Indexes, dirs.ForeignKeys, dirs.DeferredColumns, dirs.Views, dirs.Procedures, dirs.Functions, dirs.Triggers })
            {
                Directory.CreateDirectory(d);
                // Only *.sql files are deleted; other files and nested folders are left in place.
                foreach (var stale in Directory.GetFiles(d, "*.sql")) File.Delete(stale);
            }

            var catalog = new DatabaseCatalogQueryService(source);
            // The general filter is applied once here, before tables and modules are split, so
            // both paths honour it.
            var all = (await catalog.GetAllUserObjectsAsync()).Where(o => filterService.ShouldInclude(o.Name, o.Schema)).ToList();
            // A table must pass both the general filter and, when present, the table filter.
            var tables = all.Where(o => o.IsTable).Where(o => tableFilter == null || tableFilter.ShouldInclude(o.Name, o.Schema)).ToList();

            var schemaCatalog = new SchemaCatalogService(source);
            var tableDdl = new TableDdlGenerator(source);
            var moduleDdl = new ModuleDdlService(source, settings.DecryptViaSql, settings.GetEncryptedObjectsSql);

            // Schemas are not run through the object filters, so every schema returned is
            // scripted; for example, schema dbo becomes Schemas/dbo.sql.
            foreach (var s in await schemaCatalog.GetSchemasAsync(cancellationToken))
            {
                // ' is doubled for the N'' literal. In the EXEC string, ] is doubled for the bracketed
                // identifier and then ' for the literal. CREATE SCHEMA is wrapped in EXEC because it
                // must be the only statement in its batch and cannot sit inside an IF.
                var schemaSql = $"IF NOT EXISTS (SELECT 1 FROM sys.schemas WHERE name = N'{s.Name.Replace("'", "''")}') " +
                                $"EXEC('CREATE SCHEMA [{s.Name.Replace("]", "]]").Replace("'", "''")}]')\nGO\n";
                await File.WriteAllTextAsync(Path.Combine(dirs.Schemas, Sanitize(s.Name + ".sql")), schemaSql, System.Text.Encoding.UTF8, cancellationToken);
            }

            // Table types are skipped here; only alias types, built FROM a base type with their
            // nullability, are scripted.
            foreach (var u in (await schemaCatalog.GetUserDefinedTypesAsync(cancellationToken)).Where(u => !u.IsTableType))
            {
                var nullabilitySql = u.IsNullable ? "NULL" : "NOT NULL";
                var typeSql = $"CREATE TYPE [{u.Schema.Replace("]", "]]")}].[{u.Name.Replace("]", "]]")}] FROM {TypeFormatter.FormatUserType(u)} {nullabilitySql};\nGO\n";
                await File.WriteAllTextAsync(Path.Combine(dirs.Udt, Sanitize($"{u.Schema}.{u.Name}.sql")), typeSql, System.Text.Encoding.UTF8, cancellationToken);
            }

            AnsiConsole.MarkupLine($"[yellow]Scripting {tables.Count} tables...[/]");
            foreach (var t in tables)
            {
                // Checked once per table, so cancellation takes effect between tables rather than
                // in the middle of one.
                cancellationToken.ThrowIfCancellationRequested();

                var bundle = await tableDdl.GenerateAsync(t.Schema, t.Name, cancellationToken);
                var tableSql = new System.Text.StringBuilder();
                // Each statement is followed by GO so that it runs as its own batch.
                tableSql.AppendLine(bundle.CreateTable).AppendLine("GO");
                // Index scripts go into the same table file, after the CREATE TABLE, so the table
                // always exists before its indexes are built.
                if (!settings.NoIndexes)
                {
                    foreach (var ix in bundle.IndexScripts)
                        tableSql.AppendLine(ix).AppendLine("GO");
                }
                await File.WriteAllTextAsync(Path.Combine(dirs.Tables, Sanitize(t.Schema + "." + t.Name + ".sql")), tableSql.ToString(), System.Text.Encoding.UTF8, cancellationToken);

                // Foreign keys get their own file, so they can be replayed after every table
                // exists; NoConstraints suppresses them. For dbo.Order this is
                // ForeignKeys/dbo.Order.fk.sql.
                if (!settings.NoConstraints && bundle.ForeignKeyScripts.Count > 0)
                {
                    // Two scripts A and B produce "A\nGO\nB\nGO\n", so each ends its own batch.
                    var fkSql = string.Join("\nGO\n", bundle.ForeignKeyScripts) + "\nGO\n";
                    await File.WriteAllTextAsync(Path.Combine(dirs.ForeignKeys, Sanitize(t.Schema + "." + t.Name + ".fk.sql")), fkSql, System.Text.Encoding.UTF8, cancellationToken);
                }
                // Deferred computed columns are written whether or not NoConstraints is set.
                if (bundle.DeferredComputedColumnScripts.Count > 0)
                {
                    var defSql = string.Join("\nGO\n", bundle.DeferredComputedColumnScripts) + "\nGO\n";
                    await File.WriteAllTextAsync(Path.Combine(dirs.DeferredColumns, Sanitize(t.Schema + "." + t.Name + ".deferred.sql")), defSql, System.Text.Encoding.UTF8, cancellationToken);
                }
            }

            AnsiConsole.MarkupLine("[yellow]Scripting modules (views, SPs, functions, triggers)...[/]");
            var moduleNames = all.Where(o => !o.IsTable).Select(o => o.Schema + "." + o.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var modules = await moduleDdl.ExtractAllAsync(null, moduleNames, cancellationToken);
            foreach (var m in modules)
            {
                // Modules outside the filtered set and modules with no definition text are
                // skipped, so no empty files are written.
                if (!moduleNames.Contains(m.FullName) || string.IsNullOrEmpty(m.Definition)) continue;
                var baseDir = m.Kind switch
                {
                    ModuleKind.View => dirs.Views,
                    ModuleKind.StoredProcedure => dirs.Procedures,
                    ModuleKind.Function => dirs.Functions,
                    ModuleKind.Trigger => dirs.Triggers,
                    _ => settings.OutputFolder
                };
                var body = ModuleApplier.BuildScript(m, useCreateOrAlter: false);
                await File.WriteAllTextAsync(Path.Combine(baseDir, Sanitize($"{m.Schema}.{m.Name}.sql")), body, System.Text.Encoding.UTF8, cancellationToken);
            }

            AnsiConsole.MarkupLine($"[green]Scripts written to:[/] {Markup.Escape(Path.GetFullPath(settings.OutputFolder))}");

            if (settings.Execute)
            {
                AnsiConsole.WriteLine();
                AnsiConsole.MarkupLine($"[yellow]Executing scripts on:[/] {settings.Destination}/{settings.DestinationDatabase}");
                var destConn = new ConnectionSettings
                {
                    Server = settings.Destination,
                    Database = settings.DestinationDatabase,
                    UseWindowsAuthentication = string.IsNullOrEmpty(settings.DestUser) && !settings.SqlAuth,
                    Username = settings.DestUser ?? settings.Username,
                    Password = settings.DestPassword ?? settings.Password,
                    // Encryption stays optional, but a server that forces it must present a certificate
                    // that validates.
                    TrustServerCertificate = false,
                    Encrypt = false
                };

                await using var connection = new SqlConnection(ConnectionFactory.BuildConnectionString(destConn));
                await connection.OpenAsync(cancellationToken);
                var executor = new TsqlBatchExecutor(connection);
                // Schemas and types come before tables; functions come before deferred columns and
                // views, since computed column expressions and views can call them; foreign keys
                // come last, once every referenced table exists.
                var ordered = new[] { dirs.Schemas, dirs.Udt, dirs.Tables, dirs.Functions, dirs.DeferredColumns, dirs.Views, dirs.Procedures, dirs.Triggers, dirs.ForeignKeys };
                var failed = 0;
                foreach (var dir in ordered)
                {
                    if (!Directory.Exists(dir)) continue;
                    // Files are sorted by path, so the order within a folder is the same on every
                    // run.
                    foreach (var file in Directory.GetFiles(dir, "*.sql").OrderBy(f => f))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // Failures of a single file are caught here and counted; a cancellation
                        // check outside this try still reaches the outer catch.
                        try
                        {
                            await executor.ExecuteFileAsync(file, cancellationToken);
                            if (settings.Verbose)
                                AnsiConsole.MarkupLine($"  [green]OK[/] {Markup.Escape(Path.GetFileName(file))}");
                        }
                        catch (Exception ex)
                        {
                            failed++;
                            AnsiConsole.MarkupLine($"  [red]FAIL[/] {Markup.Escape(Path.GetFileName(file))}: {Markup.Escape(ex.Message)}");
                            // Without ContinueOnError, the first failure ends the run, and later
                            // scripts are not executed.
                            if (!settings.ContinueOnError)
                                return 1;
                        }
                    }
                }
                AnsiConsole.MarkupLine(failed == 0 ? "[green]All scripts executed successfully[/]" : $"[yellow]{failed} script(s) failed[/]");
                // Any failed script gives exit code 1, even when ContinueOnError let the run
                // finish.
                return failed == 0 ? 0 : 1;
            }

            return 0;
        }
        catch (Exception ex)
        {
            // Catches I/O, catalog and connection errors as well as cancellation; the full
            // exception is shown only in verbose mode.
            AnsiConsole.MarkupLine($"[red]Error:[/] {Markup.Escape(ex.Message)}");
            if (settings.Verbose)
                AnsiConsole.WriteException(ex);
            return 1;
        }
    }

    /// <summary>
    /// Splits the name on the platform's invalid filename characters, drops empty pieces and joins
    /// the rest with "_". So, where '/' is invalid, "a/b.sql" becomes "a_b.sql", "a//b" becomes
    /// "a_b" and "/x" becomes "x".
    /// </summary>
    private static string Sanitize(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return string.Join("_", name.Split(invalid, StringSplitOptions.RemoveEmptyEntries));
    }
}
