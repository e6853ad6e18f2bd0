using System.Security.Cryptography;
using System.Text;

namespace SqlCopy.Tests;

/// <summary>The script job, with and without --execute, against the stand-in.</summary>
public class ScriptTests
{
    [Fact]
    public void ScriptWritesOneFilePerObjectAndOverwritesThemOnTheNextRun()
    {
        using var h = new Harness();
        var output = Path.Combine(h.WorkDir, "out");

        var (code, console) = Harness.Run(h.Source("-o", output).Prepend("script").ToArray());
        var files = Files(output);
        Assert.Equal(0, Harness.Run(h.Source("-o", output).Prepend("script").ToArray()).Code);

        Assert.Equal(0, code);
        Assert.Equal(files, Files(output));
        Assert.Equal(new[]
        {
            "DeferredColumns/Sales.OrderLine.deferred.sql", "ForeignKeys/Sales.Customer.fk.sql", "ForeignKeys/Sales.OrderLine.fk.sql",
            "ForeignKeys/Sales.Orders.fk.sql", "Schemas/Sales.sql", "StoredProcedures/Sales.uspOrdersByCustomer.sql",
            "StoredProcedures/dbo.uspBusyCustomers.sql", "Tables/Sales.Customer.sql", "Tables/Sales.OrderLine.sql", "Tables/Sales.Orders.sql",
            "Tables/dbo.AuditLog.sql", "Tables/dbo.Product.sql", "Tables/dbo.Region.sql", "Triggers/Sales.trOrders_Audit.sql",
            "UserDefinedFunctions/dbo.fnLineTotal.sql", "UserDefinedTypes/dbo.Phone.sql", "Views/Sales.vCustomerOrders.sql",
        }, files.Keys);
        Assert.Contains("Module dbo.uspSecret is encrypted", console);
        Assert.Contains("[Phone] [dbo].[Phone] NULL,", files["Tables/Sales.Customer.sql"]);
        Assert.Contains("CONSTRAINT [DF_Customer_IsActive] DEFAULT ((1))", files["Tables/Sales.Customer.sql"]);
        Assert.Contains("GO\nCREATE NONCLUSTERED INDEX [IX_Customer_Name] ON [Sales].[Customer] ([Name] ASC) INCLUDE ([Phone]);",
            files["Tables/Sales.Customer.sql"].ReplaceLineEndings("\n"));
        Assert.Contains("CONSTRAINT [CK_Product_Price] CHECK ([Price] >= 0)", files["Tables/dbo.Product.sql"]);
        Assert.Contains("REFERENCES [Sales].[Orders] ([OrderId]) ON DELETE CASCADE;", files["ForeignKeys/Sales.OrderLine.fk.sql"]);
        Assert.Contains("ADD [LineTotal] AS ([dbo].[fnLineTotal]([Quantity], [UnitPrice]))", files["DeferredColumns/Sales.OrderLine.deferred.sql"]);
        Assert.StartsWith("SET ANSI_NULLS ON", files["Views/Sales.vCustomerOrders.sql"].TrimStart('\uFEFF'));
        Assert.Contains("CREATE VIEW [Sales].[vCustomerOrders]", files["Views/Sales.vCustomerOrders.sql"]);
    }

    [Fact]
    public void ExecutedScriptsRebuildTheSourceCatalogAtTheDestination()
    {
        using var h = new Harness();
        var output = Path.Combine(h.WorkDir, "out");
        Assert.Equal(0, Harness.Run(h.Source("-o", output).Prepend("script").ToArray()).Code);

        var (code, console) = Harness.Run(h.Source("-o", output, "--execute", "--exclude", "Sales.vCustomerOrders").Concat(h.Destination()).Prepend("script").ToArray());
        Assert.Equal(0, Harness.Run("script", "-s", h.Server, "--source-db", "TargetDb", "--sql-auth", "-u", "sa", "-p", Harness.Password,
            "-o", Path.Combine(h.WorkDir, "copy")).Code);

        Assert.Equal(0, code);
        Assert.Contains("All scripts executed successfully", console);
        Assert.Equal(Files(output), Files(Path.Combine(h.WorkDir, "copy")));
        Assert.Equal(new object?[] { null }, h.Query("TargetDb", "SELECT OBJECT_ID(N'Sales.vCustomerOrders')"));
    }

    [Fact]
    public void ColumnChecksAndColumnstoreIndexesAreScriptedAsTheSourceHasThem()
    {
        using var h = new Harness();
        h.Query("SourceDb", "CREATE TABLE dbo.Reading (ReadingId int NOT NULL, Value int NOT NULL CONSTRAINT CK_Reading_Value CHECK ([Value] > 0))");
        h.Query("SourceDb", "CREATE CLUSTERED COLUMNSTORE INDEX CCI_Reading ON dbo.Reading");
        h.Query("SourceDb", "CREATE NONCLUSTERED COLUMNSTORE INDEX NCCI_Product ON dbo.Product (ProductId, Price)");
        var output = Path.Combine(h.WorkDir, "out");

        var (code, console) = Harness.Run(h.Source("-o", output, "--include", "dbo.Reading", "--include", "dbo.Product", "--execute")
            .Concat(h.Destination()).Prepend("script").ToArray());

        Assert.Equal(0, code);
        Assert.Contains("All scripts executed successfully", console);
        var reading = File.ReadAllText(Path.Combine(output, "Tables", "dbo.Reading.sql"));
        Assert.Contains("CONSTRAINT [CK_Reading_Value] CHECK ([Value] > 0)", reading);
        Assert.Contains("CREATE CLUSTERED COLUMNSTORE INDEX [CCI_Reading] ON [dbo].[Reading];", reading);
        Assert.Contains("CREATE NONCLUSTERED COLUMNSTORE INDEX [NCCI_Product] ON [dbo].[Product] ([ProductId], [Price]);",
            File.ReadAllText(Path.Combine(output, "Tables", "dbo.Product.sql")));
        Assert.Equal(new object?[] { "CLUSTERED COLUMNSTORE" }, h.Query("TargetDb", "SELECT type_desc FROM sys.indexes WHERE name = 'CCI_Reading'"));
    }

    [Fact]
    public void AFailingScriptIsReportedAndEndsWithExitCode1()
    {
        using var h = new Harness();
        var args = h.Source("-o", Path.Combine(h.WorkDir, "out"), "--execute").Concat(h.Destination()).Prepend("script").ToArray();
        Assert.Equal(0, Harness.Run(args).Code);

        var (code, console) = Harness.Run(args);

        Assert.Equal(1, code);
        Assert.Contains("FAIL dbo.AuditLog.sql: There is already an object named 'AuditLog' in the database.", console);
        Assert.Contains("script(s) failed", console);
    }

    [Fact]
    public void EncryptedModuleIsReadThroughTheEncryptedObjectsQuery()
    {
        using var h = new Harness();
        const string definition = "CREATE PROCEDURE [dbo].[uspSecret]\nWITH ENCRYPTION\nAS\nSELECT 42 AS Answer";
        var objectId = Convert.ToInt32(h.Query("SourceDb", "SELECT OBJECT_ID(N'dbo.uspSecret')")[0]);
        var familyGuid = Guid.Parse("6f1d3a52-9c1e-4b7a-8d2f-0a1b2c3d4e5f").ToByteArray();
        var key = SHA1.HashData(familyGuid.Concat(BitConverter.GetBytes(objectId)).Concat(BitConverter.GetBytes((short)0)).ToArray());
        var image = Rc4(key, Encoding.Unicode.GetBytes(definition));
        var query = $"SELECT 0x{Convert.ToHexString(familyGuid)} AS family_guid, {objectId} AS objectID, 0 AS subobjid, 1 AS valnum, " +
                    $"0x{Convert.ToHexString(image)} AS imageval";
        var output = Path.Combine(h.WorkDir, "out");

        var (code, _) = Harness.Run(h.Source("-o", output, "--get-encrypted-objects-sql", query).Prepend("script").ToArray());

        Assert.Equal(0, code);
        Assert.Contains(definition, File.ReadAllText(Path.Combine(output, "StoredProcedures", "dbo.uspSecret.sql")).ReplaceLineEndings("\n"));
    }

    /// <summary>The relative paths and texts of the files under a folder.</summary>
    private static SortedDictionary<string, string> Files(string folder) =>
        new(Directory.GetFiles(folder, "*.sql", SearchOption.AllDirectories)
            .ToDictionary(f => Path.GetRelativePath(folder, f).Replace('\\', '/'), File.ReadAllText), StringComparer.Ordinal);

    private static byte[] Rc4(byte[] key, byte[] data)
    {
        var s = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
        for (int i = 0, j = 0; i < 256; i++)
        {
            j = (j + s[i] + key[i % key.Length]) & 255;
            (s[i], s[j]) = (s[j], s[i]);
        }
        var result = new byte[data.Length];
        for (int k = 0, i = 0, j = 0; k < data.Length; k++)
        {
            i = (i + 1) & 255;
            j = (j + s[i]) & 255;
            (s[i], s[j]) = (s[j], s[i]);
            result[k] = (byte)(data[k] ^ s[(s[i] + s[j]) & 255]);
        }
        return result;
    }
}
