/*
 * Expands each command-line argument of the form -@file into the arguments listed in that file, in
 * place and in order, and passes all other arguments through. ReadParameterFile skips blank lines
 * and lines beginning with #. ParseLine splits each remaining line into arguments with shell-like
 * quoting.
 */
using System.Text;

namespace SqlCopy.Services;

public class ParameterFileReader
{
    public static string[] ProcessArguments(string[] args)
    {
        var result = new List<string>();

        foreach (var arg in args)
        {
            // Arguments read from a file are added as they are, so a -@ entry inside a parameter
            // file is not expanded again.
            if (arg.StartsWith("-@"))
            {
                // Parameter file reference
                var fileName = arg.Substring(2);
                // A bare -@ is rejected before any file access.
                if (string.IsNullOrWhiteSpace(fileName))
                {
                    Serilog.Log.Error("Invalid parameter file syntax: {Arg}. Use -@<fileName>", arg);
                    throw new ArgumentException($"Invalid parameter file syntax: {arg}. Use -@<fileName>");
                }

                try
                {
                    var fileArgs = ReadParameterFile(fileName);
                    result.AddRange(fileArgs);
                    Serilog.Log.Information("Loaded {Count} parameters from file: {FileName}", fileArgs.Count, fileName);
                }
                catch (FileNotFoundException)
                {
                    // Both catch blocks log and rethrow the original exception; this one logs
                    // without the exception details.
                    Serilog.Log.Error("Parameter file not found: {FileName}", fileName);
                    throw;
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, "Error reading parameter file: {FileName}", fileName);
                    throw;
                }
            }
            else
            {
                result.Add(arg);
            }
        }

        return result.ToArray();
    }

    private static List<string> ReadParameterFile(string fileName)
    {
        // A relative name is resolved against the current working directory.
        if (!File.Exists(fileName))
        {
            throw new FileNotFoundException($"Parameter file not found: {fileName}");
        }

        var args = new List<string>();
        var lines = File.ReadAllLines(fileName);

        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line))
                continue;

            var trimmedLine = line.TrimStart();
            // Only a line whose first non-blank character is # is a comment; a # later in a line
            // stays part of an argument.
            if (trimmedLine.StartsWith("#"))
                continue;

            var lineArgs = ParseLine(trimmedLine);
            args.AddRange(lineArgs);
        }

        return args;
    }

    /// <summary>
    /// Splits on whitespace outside quotes and drops the quote characters: --name "a b" x\"y gives
    /// --name, a b and x"y. Quotes join onto adjacent text, so ab"c d" gives abc d. An empty ""
    /// adds nothing, and an unclosed quote takes the rest of the line as one argument.
    /// </summary>
    private static List<string> ParseLine(string line)
    {
        var args = new List<string>();
        var current = new StringBuilder();
        var inQuotes = false;
        var quoteChar = '\0';

        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];

            // Handle quotes
            if ((c == '"' || c == '\'') && (i == 0 || line[i - 1] != '\\'))
            {
                if (!inQuotes)
                {
                    inQuotes = true;
                    quoteChar = c;
                    continue;
                }
                else if (c == quoteChar)
                {
                    inQuotes = false;
                    quoteChar = '\0';
                    continue;
                }
            }

            // Handle whitespace
            if (char.IsWhiteSpace(c) && !inQuotes)
            {
                if (current.Length > 0)
                {
                    args.Add(current.ToString());
                    current.Clear();
                }
                continue;
            }

            // Handle escape sequences
            if (c == '\\' && i + 1 < line.Length && (line[i + 1] == '"' || line[i + 1] == '\''))
            {
                // Skip the backslash, next character will be added normally
                continue;
            }

            // Any other backslash, as in C:\dir, is kept literally.
            current.Append(c);
        }

        // Add last argument
        if (current.Length > 0)
        {
            args.Add(current.ToString());
        }

        return args;
    }
}
