/*
 * Holds the command-line options for generating scripts into an output folder and optionally
 * running them on a destination server. Validate first applies the base checks and then requires
 * both a destination server and a database whenever --execute is set.
 */
using System.ComponentModel;
using Spectre.Console;
using Spectre.Console.Cli;

namespace SqlCopy.Commands;

public class ScriptSettings : BaseSettings
{
    /// <summary>
    /// The attribute and the initializer both give "./scripts", so change them together to keep the
    /// help text and the real default in step.
    /// </summary>
    [CommandOption("-o|--output <FOLDER>")]
    [Description("Output folder for generated scripts")]
    [DefaultValue("./scripts")]
    public string OutputFolder { get; set; } = "./scripts";

    [CommandOption("--execute")]
    [Description("Execute scripts at destination after generation")]
    public bool Execute { get; set; }

    [CommandOption("-d|--dest <SERVER>")]
    [Description("Destination server (required if --execute)")]
    public string? Destination { get; set; }

    [CommandOption("--dest-db <DATABASE>")]
    [Description("Destination database name")]
    public string? DestinationDatabase { get; set; }

    [CommandOption("--dest-user <USERNAME>")]
    [Description("Destination SQL Auth username")]
    public string? DestUser { get; set; }

    [CommandOption("--dest-password <PASSWORD>")]
    [Description("Destination SQL Auth password")]
    public string? DestPassword { get; set; }

    [CommandOption("--no-indexes")]
    [Description("Skip index scripting")]
    public bool NoIndexes { get; set; }

    [CommandOption("--no-constraints")]
    [Description("Skip foreign-key constraint scripting")]
    public bool NoConstraints { get; set; }

    /// <summary>
    /// Returns at the first failing rule, so only one error is reported per run.
    /// </summary>
    public override ValidationResult Validate()
    {
        var baseResult = base.Validate();
        // Base validation failures are returned unchanged, before any destination checks.
        if (!baseResult.Successful) return baseResult;

        // Without --execute, the destination options stay optional and may be null or blank.
        if (Execute && string.IsNullOrWhiteSpace(Destination))
        {
            return ValidationResult.Error("Destination server is required when using --execute (-d)");
        }

        if (Execute && string.IsNullOrWhiteSpace(DestinationDatabase))
        {
            return ValidationResult.Error("Destination database is required when using --execute (--dest-db)");
        }

        return ValidationResult.Success();
    }
}
