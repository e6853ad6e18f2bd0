using System.Text.RegularExpressions;

namespace SqlCopy.Tests;

/// <summary>The transfer job against the stand-in: SourceDb into the empty TargetDb.</summary>
public class TransferTests
{
    private static readonly string[] Tables = { "dbo.AuditLog", "dbo.Product", "dbo.Region", "Sales.Customer", "Sales.OrderLine", "Sales.Orders" };

    [Fact]
    public void TransferCopiesEveryObjectAndRow()
    {
        using var h = new Harness();

        var (code, output) = Harness.Run(Transfer(h));

        Assert.Equal(0, code);
        Assert.Matches(@"Total Objects\s+│ 11\s", output);
        Assert.Matches(@"Failed\s+│ 0\s", output);
        Assert.Equal(Tables.Select(t => Count(h, "SourceDb", t)), Tables.Select(t => Count(h, "TargetDb", t)));
        Assert.Equal(h.Query("SourceDb", "SELECT Notes FROM Sales.Orders ORDER BY OrderId"), h.Query("TargetDb", "SELECT Notes FROM Sales.Orders ORDER BY OrderId"));
        Assert.Equal(Catalog(h, "SourceDb"), Catalog(h, "TargetDb"));
    }

    [Fact]
    public void ManifestDecidesWhichTablesArriveAndWhichGetRows()
    {
        using var h = new Harness();
        var manifest = Path.Combine(h.WorkDir, "manifest.txt");
        Assert.Equal(0, Harness.Run(h.Source("-o", manifest, "--default-action", "data").Prepend("inventory").ToArray()).Code);
        var text = File.ReadAllText(manifest);
        text = Regex.Replace(text, @"(dbo\.AuditLog .*\| )data", "${1}skip");
        text = Regex.Replace(text, @"(dbo\.Product .*\| )data", "${1}structure");
        File.WriteAllText(manifest, text);

        var (code, _) = Harness.Run(Transfer(h, "--manifest", manifest, "--no-fk"));

        Assert.Equal(0, code);
        Assert.Equal(new object?[] { null }, h.Query("TargetDb", "SELECT OBJECT_ID(N'dbo.AuditLog')"));
        Assert.Equal(0L, Count(h, "TargetDb", "dbo.Product"));
        Assert.Equal(8L, Count(h, "TargetDb", "Sales.Customer"));
        Assert.Equal(60L, Count(h, "TargetDb", "Sales.OrderLine"));
        Assert.Empty(h.Query("TargetDb", "SELECT name FROM sys.foreign_keys"));
    }

    [Fact]
    public void ModulesOnlyRedeploysTheModulesOntoAnExistingCopy()
    {
        using var h = new Harness();
        Assert.Equal(0, Harness.Run(Transfer(h, "--no-triggers")).Code);
        h.Query("TargetDb", "DROP VIEW Sales.vCustomerOrders");

        var (code, output) = Harness.Run(Transfer(h, "--modules-only"));

        Assert.Equal(0, code);
        Assert.Matches(@"Views\s+│ 1\s", output);
        Assert.Matches(@"Triggers\s+│ 1\s", output);
        Assert.Equal(Catalog(h, "SourceDb"), Catalog(h, "TargetDb"));
        Assert.Equal(60L, Count(h, "TargetDb", "Sales.OrderLine"));
    }

    [Fact]
    public void ASecondRunFailsOnThePrimaryKeyAndMaxErrorsStopsAtTheFirst()
    {
        using var h = new Harness();
        Assert.Equal(0, Harness.Run(Transfer(h)).Code);

        var (code, output) = Harness.Run(Transfer(h, "--max-errors", "1", "--parallelism", "1"));

        Assert.Equal(1, code);
        Assert.Matches(@"Failed\s+│ 1\s", output);
        Assert.Matches(@"\(Table\) @ Data transfer \[Destination\]", output);
        Assert.Contains("Violation of PRIMARY KEY constraint", output);
        Assert.Equal(Tables.Select(t => Count(h, "SourceDb", t)), Tables.Select(t => Count(h, "TargetDb", t)));
    }

    private static string[] Transfer(Harness h, params string[] more) =>
        h.Source(more).Concat(h.Destination()).Prepend("transfer").ToArray();

    private static long Count(Harness h, string database, string table) =>
        Convert.ToInt64(h.Query(database, $"SELECT COUNT_BIG(*) FROM {table}")[0]);

    /// <summary>The database's objects (constraints included), columns and indexes as sorted text, less the encrypted procedure.</summary>
    private static List<string> Catalog(Harness h, string database) =>
        h.Query(database, "SELECT SCHEMA_NAME(schema_id) + '.' + name + ' ' + type FROM sys.objects WHERE is_ms_shipped = 0 " +
                          "UNION ALL SELECT o.name + '.' + c.name + ' ' + t.name FROM sys.columns c " +
                          "INNER JOIN sys.objects o ON o.object_id = c.object_id INNER JOIN sys.types t ON t.user_type_id = c.user_type_id " +
                          "UNION ALL SELECT o.name + '.' + i.name FROM sys.indexes i INNER JOIN sys.objects o ON o.object_id = i.object_id " +
                          "WHERE i.name IS NOT NULL ORDER BY 1")
            .Select(v => (string)v!).Where(v => !v.StartsWith("dbo.uspSecret ")).ToList();
}
