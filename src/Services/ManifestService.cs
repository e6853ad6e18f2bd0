/*
 * Builds, writes and reads a pipe-delimited text manifest that gives each table its row count,
 * size in MB and an action. GenerateManifestAsync turns table statistics into entries that all
 * carry one default action. WriteManifestAsync saves them under '#' header lines, and ReadManifest
 * parses such a file back into entries. Numbers are written and parsed with the invariant culture,
 * and actions are written in lowercase, which matches what the parser expects.
 */
using System.Globalization;
using SqlCopy.Configuration;
using SqlCopy.Models;
using Serilog;

namespace SqlCopy.Services;

public class ManifestService
{
    /// <summary>
    /// Generates a manifest from table statistics
    /// </summary>
    public async Task<List<ManifestEntry>> GenerateManifestAsync(ConnectionSettings connectionSettings, ManifestAction defaultAction = ManifestAction.Structure)
    {
        var statsService = new TableStatisticsService(connectionSettings);
        var allTables = await statsService.GetAllTableStatisticsAsync();
        return allTables
            .Select(s => new ManifestEntry
            {
                Schema = s.Schema,
                TableName = s.TableName,
                RowCount = s.RowCount,
                SizeMB = s.TotalSizeMB,
                Action = defaultAction
            })
            .ToList();
    }

    /// <summary>
    /// Writes a manifest to disk
    /// </summary>
    public async Task WriteManifestAsync(string filePath, List<ManifestEntry> entries, string sourceServer, string sourceDatabase)
    {
        // Passing false for append overwrites any existing file at the path.
        await using var writer = new StreamWriter(filePath, false, System.Text.Encoding.UTF8);
        await writer.WriteLineAsync($"# SqlCopy Manifest - Generated {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        await writer.WriteLineAsync($"# Source: {sourceServer}/{sourceDatabase}");
        await writer.WriteLineAsync("# Format: Schema.Table | Rows | Size (MB) | Action");
        await writer.WriteLineAsync("# Actions: data / structure / skip");
        await writer.WriteLineAsync("#");

        // Sorting by schema and then table name gives a stable file order whatever order the
        // entries arrive in.
        foreach (var entry in entries.OrderBy(e => e.Schema).ThenBy(e => e.TableName))
        {
            var action = entry.Action.ToString().ToLowerInvariant();
            var rows = entry.RowCount.ToString(CultureInfo.InvariantCulture);
            var size = entry.SizeMB.ToString("F2", CultureInfo.InvariantCulture);
            // The padding only aligns columns for reading. Longer values are not cut, and the
            // reader trims every field, so the padding never affects parsing.
            await writer.WriteLineAsync($"{entry.FullName,-50} | {rows,-12} | {size,-12} | {action}");
        }
    }

    /// <summary>
    /// Reads a manifest from disk
    /// </summary>
    public List<ManifestEntry> ReadManifest(string filePath)
    {
        var entries = new List<ManifestEntry>();
        var lines = File.ReadAllLines(filePath);

        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith('#')) continue;

            // Fields after the fourth are ignored.
            var parts = trimmed.Split('|');
            if (parts.Length < 4)
            {
                Log.Warning("Skipping invalid manifest line: {Line}", trimmed);
                continue;
            }

            var tableName = parts[0].Trim();
            // The split is at the first dot, so "dbo.Orders.Archive" gives schema "dbo" and table
            // "Orders.Archive".
            var dotIndex = tableName.IndexOf('.');
            if (dotIndex < 0)
            {
                Log.Warning("Skipping manifest entry without schema: {Name}", tableName);
                continue;
            }

            var schema = tableName[..dotIndex];
            var name = tableName[(dotIndex + 1)..];

            // NumberStyles.Any accepts group separators such as "1,234". Text that cannot be
            // parsed becomes 0 rather than rejecting the line.
            var rows = long.TryParse(parts[1].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var r) ? r : 0;

            // For example, "1,024.50" becomes "1024.50" and parses to 1024.5. Unparsable text
            // becomes 0.0.
            var size = double.TryParse(
                parts[2].Trim().Replace(",", "").Replace(" ", ""),  // Remove thousand separators
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var s) ? s : 0.0;
            // The match ignores case. Any other text, including "structure" or a misspelling,
            // falls back to Structure.
            var action = parts[3].Trim().ToLowerInvariant() switch
            {
                "data" => ManifestAction.Data,
                "skip" => ManifestAction.Skip,
                _ => ManifestAction.Structure
            };

            entries.Add(new ManifestEntry
            {
                Schema = schema,
                TableName = name,
                RowCount = rows,
                SizeMB = size,
                Action = action
            });
        }

        Log.Information("Read {Count} entries from manifest {File}", entries.Count, filePath);
        return entries;
    }
}
