/*
 * Holds the row-copy command's options: a YAML config path, repeatable --var overrides, a dry-run
 * switch and verbosity. Validate requires that the config path is given and names an existing
 * file.
 */
using System.ComponentModel;
using Spectre.Console.Cli;

namespace SqlCopy.Commands;

public class CopyRowsSettings : CommandSettings
{
    [CommandOption("-c|--config <FILE>")]
    [Description("Path to YAML config file")]
    public string ConfigFile { get; set; } = string.Empty;

    [CommandOption("--var <KEY=VALUE>")]
    [Description("Override a config variable (repeatable). Example: --var customerId=99")]
    public string[]? VarOverrides { get; set; }

    [CommandOption("--dry-run")]
    [Description("Only run SELECT COUNT(*) per table with the resolved WHERE; do not insert")]
    public bool DryRun { get; set; }

    [CommandOption("-v|--verbose")]
    [Description("Enable verbose output")]
    public bool Verbose { get; set; }

    public override Spectre.Console.ValidationResult Validate()
    {
        if (string.IsNullOrWhiteSpace(ConfigFile))
        {
            return Spectre.Console.ValidationResult.Error("Config file is required (-c|--config <FILE>)");
        }

        // File.Exists returns false for a directory as well as a missing file, so a folder path
        // fails here too.
        if (!System.IO.File.Exists(ConfigFile))
        {
            return Spectre.Console.ValidationResult.Error($"Config file not found: {ConfigFile}");
        }

        return Spectre.Console.ValidationResult.Success();
    }
}
