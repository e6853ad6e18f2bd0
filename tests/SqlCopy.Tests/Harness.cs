using Microsoft.Data.SqlClient;
using Spectre.Console;
using SqlServerStandIn;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SqlCopy.Tests;

/// <summary>
/// Runs the program in-process against a SQL Server stand-in seeded with sample.sql, and captures
/// what it prints.
/// </summary>
public sealed class Harness : IDisposable
{
    public const string Password = "Str0ng!Pass";

    private readonly StandInServer _server;

    public Harness()
    {
        _server = StandInServer.Start("sa", Password, seedFiles: new[] { Path.Combine(AppContext.BaseDirectory, "sample.sql") });
        WorkDir = Directory.CreateTempSubdirectory("sqlcopy-test-").FullName;
    }

    /// <summary>The server argument for -s and -d.</summary>
    public string Server => $"127.0.0.1,{_server.Port}";

    /// <summary>A fresh folder for the files a run writes.</summary>
    public string WorkDir { get; }

    /// <summary>The source options for SourceDb with SQL authentication.</summary>
    public string[] Source(params string[] more) =>
        new[] { "-s", Server, "--source-db", "SourceDb", "--sql-auth", "-u", "sa", "-p", Password }.Concat(more).ToArray();

    /// <summary>The destination options for the given database.</summary>
    public string[] Destination(string database = "TargetDb") =>
        new[] { "-d", Server, "--dest-db", database, "--dest-user", "sa", "--dest-password", Password };

    /// <summary>Runs sqlcopy with the arguments and returns its exit code and console text.</summary>
    public static (int Code, string Output) Run(params string[] args)
    {
        var writer = new StringWriter();
        var console = AnsiConsole.Create(new AnsiConsoleSettings
        {
            Ansi = AnsiSupport.No,
            ColorSystem = ColorSystemSupport.NoColors,
            Interactive = InteractionSupport.No,
            Out = new AnsiConsoleOutput(writer),
        });
        console.Profile.Width = 250;
        AnsiConsole.Console = console;
        var code = Program.Main(args).GetAwaiter().GetResult();
        return (code, writer.ToString());
    }

    /// <summary>Runs one query on a database of the stand-in and returns the first column of each row.</summary>
    public List<object?> Query(string database, string sql)
    {
        using var connection = new SqlConnection($"Server={Server};Database={database};User ID=sa;Password={Password};Encrypt=false;TrustServerCertificate=true");
        connection.Open();
        using var command = new SqlCommand(sql, connection);
        using var reader = command.ExecuteReader();
        var values = new List<object?>();
        while (reader.Read()) values.Add(reader.IsDBNull(0) ? null : reader.GetValue(0));
        return values;
    }

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(WorkDir, true);
    }
}
