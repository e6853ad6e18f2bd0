using SqlCopy.Commands;
using SqlCopy.Configuration;
using SqlCopy.Models;
using SqlCopy.Services;

namespace SqlCopy.Tests;

/// <summary>
/// The rules the jobs rest on that need no server: filters, parameter files, the manifest format,
/// CREATE OR ALTER, the copy-rows config, type text and the commands' validation.
/// </summary>
public class RuleTests
{
    [Fact]
    public void ObjectFilterChecksSchemaThenIncludeThenExclude()
    {
        var filter = new ObjectFilterService();
        filter.AddExcludeSchema("sys");
        filter.AddIncludePattern("Sales.Cust?mer");
        filter.AddIncludePattern("Sales.Order*");
        filter.AddIncludePattern(@"^dbo\.Pro", isRegex: true);
        filter.AddExcludePattern("*Line");

        Assert.True(filter.ShouldInclude("CUSTOMER", "sales"));
        Assert.True(filter.ShouldInclude("Orders", "Sales"));
        Assert.True(filter.ShouldInclude("product", "DBO"));
        Assert.False(filter.ShouldInclude("OrderLine", "Sales"));
        Assert.False(filter.ShouldInclude("Region", "dbo"));
        Assert.False(filter.ShouldInclude("Customers", "Sales"));
        Assert.False(filter.ShouldInclude("Product", "SYS"));
        Assert.Equal(new[] { "Sales.OrderLine", "dbo.Region", "Sales.Customers", "SYS.Product" }, filter.ExcludedObjects);
    }

    [Fact]
    public void ParameterFileSplitsQuotesSkipsCommentsAndFailsWhenMissing()
    {
        var file = Path.GetTempFileName();
        File.WriteAllLines(file, new[] { "# source", "  # indented comment", "list -s \"my server\" --filter 'Sales.*'", "", "-p a#b" });

        var args = ParameterFileReader.ProcessArguments(new[] { "-@" + file, "-v" });

        Assert.Equal(new[] { "list", "-s", "my server", "--filter", "Sales.*", "-p", "a#b", "-v" }, args);
        File.Delete(file);
        Assert.Throws<FileNotFoundException>(() => ParameterFileReader.ProcessArguments(new[] { "-@" + file }));
        Assert.Throws<ArgumentException>(() => ParameterFileReader.ProcessArguments(new[] { "-@" }));
    }

    [Fact]
    public async Task ManifestReadsBackWhatItWrites()
    {
        var file = Path.GetTempFileName();
        var service = new ManifestService();
        await service.WriteManifestAsync(file, new List<ManifestEntry>
        {
            new() { Schema = "Sales", TableName = "Orders", RowCount = 1234567, SizeMB = 3.456, Action = ManifestAction.Data },
            new() { Schema = "dbo", TableName = "Audit.Log", RowCount = 2, SizeMB = 0, Action = ManifestAction.Skip },
        }, "srv", "db");
        File.AppendAllText(file, "dbo.Typo | 1 | 1 | dta\nno-schema | 1 | 1 | data\nbroken line\n");

        var entries = service.ReadManifest(file);

        Assert.Equal(new[] { "dbo.Audit.Log", "Sales.Orders", "dbo.Typo" }, entries.Select(e => e.FullName));
        Assert.Equal(("Audit.Log", ManifestAction.Skip), (entries[0].TableName, entries[0].Action));
        Assert.Equal((1234567L, 3.46, ManifestAction.Data), (entries[1].RowCount, entries[1].SizeMB, entries[1].Action));
        Assert.Equal(ManifestAction.Structure, entries[2].Action);
        File.Delete(file);
    }

    [Fact]
    public void CreateOrAlterReplacesOnlyTheLeadingCreate()
    {
        Assert.Equal("-- note\n/* c */ CREATE OR ALTER   proc dbo.p AS SELECT 'CREATE VIEW'",
            ModuleApplier.ToCreateOrAlter("-- note\n/* c */ create   proc dbo.p AS SELECT 'CREATE VIEW'"));
        Assert.Equal("CREATE OR ALTER VIEW v AS SELECT 1", ModuleApplier.ToCreateOrAlter("CREATE OR ALTER VIEW v AS SELECT 1"));
        Assert.Equal("CREATE TABLE t (a int)", ModuleApplier.ToCreateOrAlter("CREATE TABLE t (a int)"));
        Assert.Equal("CREATEX VIEW v", ModuleApplier.ToCreateOrAlter("CREATEX VIEW v"));
    }

    [Fact]
    public void CopyRowsConfigFillsPlaceholdersWithVariablesAndOverrides()
    {
        var file = WriteConfig("""
            variables:
              customerId: 1
              status: paid
            options:
              truncateBeforeInsert: true
            tables:
              - name: Sales.Customer
                where: CustomerId = ${customerId}
              - name: "[Sales].[Orders]"
                where: CustomerId = ${customerId} AND Status = '${status}'
              - name: Region
            """);

        var config = new CopyRowsConfigLoader().Load(file, CopyRowsConfigLoader.ParseCliVarOverrides(new[] { "customerId=2" }));

        Assert.Equal(new[] { "CustomerId = 2", "CustomerId = 2 AND Status = 'paid'", null }, config.Tables.Select(t => t.Where));
        Assert.Equal(("Sales", "Orders"), config.Tables[1].SplitName());
        Assert.Equal(("dbo", "Region"), config.Tables[2].SplitName());
        Assert.True(config.Options.TruncateBeforeInsert);
        Assert.Equal((10000, true, 5), (config.Options.BatchSize, config.Options.ContinueOnError, config.Options.MaxErrors));
    }

    [Fact]
    public void CopyRowsConfigErrorsNameWhatIsWrong()
    {
        var noVariable = WriteConfig("tables:\n  - name: Sales.Orders\n    where: Status = '${status}'\n");
        var noTables = WriteConfig("variables:\n  a: 1\n");

        Assert.Contains("status", Assert.Throws<InvalidOperationException>(() => new CopyRowsConfigLoader().Load(noVariable, null)).Message);
        Assert.Contains("no tables", Assert.Throws<InvalidOperationException>(() => new CopyRowsConfigLoader().Load(noTables, null)).Message);
        Assert.Contains("customerId", Assert.Throws<ArgumentException>(() => CopyRowsConfigLoader.ParseCliVarOverrides(new[] { "customerId" })).Message);
    }

    [Fact]
    public void TypeFormatterWritesLengthsPrecisionAndAliases()
    {
        static string Format(string type, int length = 0, byte precision = 0, byte scale = 0) =>
            TypeFormatter.Format(new ColumnInfo { TypeName = type, MaxLength = length, Precision = precision, Scale = scale });

        Assert.Equal("nvarchar(50)", Format("nvarchar", 100));
        Assert.Equal("nchar(max)", Format("nchar", -1));
        Assert.Equal("varchar(max)", Format("varchar", -1));
        Assert.Equal("char(3)", Format("char", 3));
        Assert.Equal("decimal(18,2)", Format("decimal", 9, 18, 2));
        Assert.Equal("datetime2(7)", Format("datetime2", 8, 27, 7));
        Assert.Equal("int", Format("int", 4, 10));
        Assert.Equal("[dbo].[Phone]", TypeFormatter.Format(new ColumnInfo { TypeName = "Phone", TypeSchema = "dbo", IsUserDefinedType = true, MaxLength = 40 }));
        Assert.Equal("nvarchar(20)", TypeFormatter.FormatUserType(new UserDefinedTypeInfo { BaseType = "nvarchar", MaxLength = 40 }));
    }

    [Fact]
    public void EachCommandReportsItsFirstFailingRule()
    {
        Assert.Equal("--top-n can only be used with -t tables",
            new ListSettings { Source = "s", SourceDatabase = "d", TopN = 3 }.Validate().Message);
        Assert.Equal("Password is required for SQL authentication (-p)",
            new InventorySettings { Source = "s", SourceDatabase = "d", SqlAuth = true, Username = "u", Password = " " }.Validate().Message);
        Assert.Equal("Destination server is required when using --execute (-d)",
            new ScriptSettings { Source = "s", SourceDatabase = "d", Execute = true }.Validate().Message);
        Assert.Equal("--parallelism must be >= 1",
            new SqlCopy.Commands.TransferSettings { Source = "s", SourceDatabase = "d", Destination = "x", DestinationDatabase = "y", Parallelism = 0 }.Validate().Message);
        Assert.Equal("Config file not found: nowhere.yaml",
            new CopyRowsSettings { ConfigFile = "nowhere.yaml" }.Validate().Message);
    }

    [Fact]
    public void ProgramReadsParameterFileAndReturnsValidationErrorAsExitCode1()
    {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, "transfer -s 127.0.0.1 --source-db SourceDb\n--sql-auth -u sa -p pw\n");

        var (code, output) = Harness.Run("-@" + file);

        Assert.Equal(1, code);
        Assert.Contains("Destination server is required (-d)", output);
        Assert.Equal(1, Harness.Run("-@" + file + ".missing").Code);
        File.Delete(file);
    }

    private static string WriteConfig(string yaml)
    {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, yaml);
        return file;
    }
}
