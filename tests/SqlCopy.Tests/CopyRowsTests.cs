namespace SqlCopy.Tests;

/// <summary>The copy-rows job against the stand-in: rows of SourceDb into TargetDb's empty tables.</summary>
public class CopyRowsTests
{
    private const string Tables = """
        tables:
          - name: Sales.Orders
            where: CustomerId = ${customerId}
          - name: "[Sales].[Customer]"
            where: CustomerId = ${customerId}
        """;

    [Fact]
    public void CopyBringsOnlyThePickedRowsParentsFirst()
    {
        using var h = Prepared();
        var config = Config(h, "variables:\n  customerId: 1\noptions:\n  truncateBeforeInsert: true\n" + Tables);

        var (code, output) = Harness.Run("copy-rows", "-c", config, "--var", "customerId=2");
        Assert.Equal(0, Harness.Run("copy-rows", "-c", config, "--var", "customerId=2").Code);

        Assert.Equal(0, code);
        Assert.Matches(@"Rows Copied\s+│ 4\s", output);
        Assert.Equal(new object?[] { 2 }, h.Query("TargetDb", "SELECT CustomerId FROM Sales.Customer"));
        Assert.Equal(h.Query("SourceDb", "SELECT OrderId FROM Sales.Orders WHERE CustomerId = 2 ORDER BY OrderId"),
            h.Query("TargetDb", "SELECT OrderId FROM Sales.Orders ORDER BY OrderId"));
        Assert.Contains("Execution order (FK-auto): [Sales].[Customer] -> Sales.Orders", LastLogLine("Execution order"));
    }

    [Fact]
    public void DryRunCountsThePickedRowsAndInsertsNothing()
    {
        using var h = Prepared();
        var config = Config(h, "variables:\n  customerId: 2\noptions:\n  respectExplicitOrder: true\n" + Tables);

        var (code, output) = Harness.Run("copy-rows", "-c", config, "--dry-run");

        Assert.Equal(0, code);
        Assert.Contains("DRY-RUN", output);
        Assert.Matches(@"Rows Copied\s+│ 4\s", output);
        Assert.Contains("Execution order (explicit): Sales.Orders -> [Sales].[Customer]", LastLogLine("Execution order"));
        Assert.Equal(new object?[] { 0L }, h.Query("TargetDb", "SELECT COUNT_BIG(*) FROM Sales.Orders"));
    }

    [Fact]
    public void MistakesEndWithTheirMessageAndExitCode1()
    {
        using var h = Prepared();
        var missingTable = Config(h, "tables:\n  - name: Sales.Customer\n  - name: dbo.Nowhere\n");
        const string badWhereTables = "tables:\n  - name: Sales.Customer\n    where: NoSuchColumn = 1\n  - name: dbo.Region\n";
        var badWhere = Config(h, badWhereTables);

        var (code, output) = Harness.Run("copy-rows", "-c", missingTable);
        Assert.Equal(1, code);
        Assert.Contains("Table 'dbo.Nowhere' does not exist at source", output);
        Assert.Equal(new object?[] { 0L }, h.Query("TargetDb", "SELECT COUNT_BIG(*) FROM Sales.Customer"));

        (code, output) = Harness.Run("copy-rows", "-c", badWhere);
        Assert.Equal(1, code);
        Assert.Contains("Invalid column name 'NoSuchColumn'", output);
        Assert.Equal(new object?[] { 4L }, h.Query("TargetDb", "SELECT COUNT_BIG(*) FROM dbo.Region"));
        (code, output) = Harness.Run("copy-rows", "-c", Config(h, "options:\n  respectExplicitOrder: true\n  maxErrors: 1\n" + badWhereTables));
        Assert.Equal(1, code);
        Assert.Matches(@"Successful\s+│ 0\s", output);

        (code, output) = Harness.Run("copy-rows", "-c", Config(h, Tables), "--var", "customerId");
        Assert.Equal(1, code);
        Assert.Contains("Config error: Invalid --var 'customerId'", output);
        (code, output) = Harness.Run("copy-rows", "-c", Config(h, Tables));
        Assert.Equal(1, code);
        Assert.Contains("Config error: Table 'Sales.Orders': placeholder ${customerId} has no variable", output);
    }

    /// <summary>A stand-in whose TargetDb holds SourceDb's tables without rows.</summary>
    private static Harness Prepared()
    {
        var h = new Harness();
        Assert.Equal(0, Harness.Run(h.Source("--no-data").Concat(h.Destination()).Prepend("transfer").ToArray()).Code);
        return h;
    }

    private static string Config(Harness h, string body)
    {
        var file = Path.Combine(h.WorkDir, $"rows-{Guid.NewGuid():N}.yaml");
        File.WriteAllText(file, $"""
            source:
              server: "{h.Server}"
              database: SourceDb
              user: sa
              password: "{Harness.Password}"
            destination:
              server: "{h.Server}"
              database: TargetDb
              user: sa
              password: "{Harness.Password}"

            """ + body + "\n");
        return file;
    }

    private static string LastLogLine(string text) =>
        File.ReadLines(Directory.GetFiles("logs", "sqlcopy-*.log").Max()!).Last(l => l.Contains(text));
}
