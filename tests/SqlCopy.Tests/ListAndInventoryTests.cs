using System.Text.RegularExpressions;

namespace SqlCopy.Tests;

/// <summary>The list and inventory jobs against the stand-in seeded with sample.sql.</summary>
public class ListAndInventoryTests
{
    [Fact]
    public void ListShowsEveryObjectWithItsTypeAndNarrowsByTypeAndFilter()
    {
        using var h = new Harness();

        var (code, output) = Harness.Run(h.Source().Prepend("list").ToArray());

        Assert.Equal(0, code);
        Assert.Contains("Found 12 objects", output);
        foreach (var (name, type) in new[] { ("Customer", "Table"), ("vCustomerOrders", "View"), ("uspOrdersByCustomer", "Procedure"),
                     ("fnLineTotal", "Function"), ("trOrders_Audit", "Trigger"), ("uspSecret", "Procedure") })
            Assert.Matches(new Regex($@"│ {name}\s+│ {type}\s+│"), output);

        var (_, views) = Harness.Run(h.Source("-t", "views", "--filter", "Sales.*").Prepend("list").ToArray());
        Assert.Contains("Found 1 objects", views);
        Assert.Matches(@"│ Sales\s+│ vCustomerOrders\s+│ View", views);
    }

    [Fact]
    public void TopTablesFollowTheRowsAndSizesStored()
    {
        using var h = new Harness();

        Assert.Equal(new[] { "OrderLine", "AuditLog", "Orders" }, TopTables(h, "rows"));
        h.Query("SourceDb", "INSERT INTO dbo.Region (Code, Name) SELECT CAST(OrderLineId AS varchar(3)), N'x' FROM Sales.OrderLine");
        Assert.Equal(new[] { "Region", "OrderLine", "AuditLog" }, TopTables(h, "rows"));
        Assert.Equal("Orders", TopTables(h, "size")[0]);
    }

    [Fact]
    public void InventoryWritesTheKeptTablesWithTheirActions()
    {
        using var h = new Harness();
        var manifest = Path.Combine(h.WorkDir, "manifest.txt");

        var (code, output) = Harness.Run(h.Source("-o", manifest, "--exclude", "Sales.OrderLine", "--default-action", "data",
            "--mark-structure-regex", "^Audit").Prepend("inventory").ToArray());

        Assert.Equal(0, code);
        Assert.Contains("Found 6 tables (1 excluded by filters, 5 kept)", output);
        Assert.Contains("1 marked as structure-only", output);
        var lines = File.ReadAllLines(manifest).Where(l => !l.StartsWith('#'))
            .Select(l => Regex.Replace(l, @"\s+", " ")).ToList();
        Assert.Equal(new[] { "dbo.AuditLog", "dbo.Product", "dbo.Region", "Sales.Customer", "Sales.Orders" }, lines.Select(l => l.Split(' ')[0]));
        Assert.StartsWith("dbo.AuditLog | 22 |", lines[0]);
        Assert.EndsWith("| structure", lines[0]);
        Assert.All(lines.Skip(1), l => Assert.EndsWith("| data", l));
        Assert.StartsWith("Sales.Orders | 20 |", lines[4]);
    }

    [Fact]
    public void HarmlessMistakesEndWithTheirMessageAndExitCode1()
    {
        using var h = new Harness();
        var wrongPassword = h.Source().Prepend("list").ToArray();
        wrongPassword[Array.IndexOf(wrongPassword, Harness.Password)] = "wrong";
        var unknownDatabase = h.Source().Prepend("list").ToArray();
        unknownDatabase[Array.IndexOf(unknownDatabase, "SourceDb")] = "NoSuchDb";

        foreach (var (args, message) in new[]
                 {
                     (wrongPassword, "Login failed for user 'sa'"),
                     (unknownDatabase, "Cannot open database \"NoSuchDb\""),
                     (h.Source("--top-n", "3").Prepend("list").ToArray(), "--top-n can only be used with -t tables"),
                     (h.Source("-t", "tables", "--top-n", "3", "--order-by", "name").Prepend("list").ToArray(), "--order-by must be either 'rows' or 'size'"),
                 })
        {
            var (code, output) = Harness.Run(args);
            Assert.Equal(1, code);
            Assert.Contains(message, output);
        }
    }

    private static List<string> TopTables(Harness h, string orderBy)
    {
        var (code, output) = Harness.Run(h.Source("-t", "tables", "--top-n", "3", "--order-by", orderBy).Prepend("list").ToArray());
        Assert.Equal(0, code);
        return Regex.Matches(output, @"│ \d+\s+│ \w+\s+│ (\w+)\s+│").Select(m => m.Groups[1].Value).ToList();
    }
}
