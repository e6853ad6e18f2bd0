using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using Serilog;

namespace SqlCopy.Services;

/// <summary>
/// Runs T-SQL scripts on an open connection, batch by batch, split at lines that hold only GO.
/// </summary>
public partial class TsqlBatchExecutor
{
    private readonly SqlConnection _connection;

    public TsqlBatchExecutor(SqlConnection connection)
    {
        _connection = connection;
    }

    /// <summary>
    /// Same rule as script execution: GO alone on its line, any case, surrounding whitespace allowed.
    /// </summary>
    [GeneratedRegex(@"^\s*GO\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex GoLineRegex();

    /// <summary>
    /// Runs each non-blank batch in order; the first failing batch throws and later ones are not run.
    /// </summary>
    public async Task ExecuteAsync(string script, CancellationToken cancellationToken = default)
    {
        var batch = new StringBuilder();
        using var reader = new StringReader(script);
        while (reader.ReadLine() is { } line)
        {
            if (GoLineRegex().IsMatch(line))
            {
                await RunBatchAsync(batch.ToString(), cancellationToken);
                batch.Clear();
            }
            else
            {
                batch.AppendLine(line);
            }
        }
        await RunBatchAsync(batch.ToString(), cancellationToken);
    }

    /// <summary>
    /// Reads the file as UTF-8 and runs it like <see cref="ExecuteAsync"/>.
    /// </summary>
    public async Task ExecuteFileAsync(string path, CancellationToken cancellationToken = default)
    {
        var script = await File.ReadAllTextAsync(path, Encoding.UTF8, cancellationToken);
        await ExecuteAsync(script, cancellationToken);
    }

    private async Task RunBatchAsync(string batch, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(batch)) return;

        await using var command = _connection.CreateCommand();
        command.CommandText = batch;
        // DDL such as an index build after a large load can run long, so no client timeout applies.
        command.CommandTimeout = 0;
        Log.Debug("Executing batch: {Batch}", batch);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
}
