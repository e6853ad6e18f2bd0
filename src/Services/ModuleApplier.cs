/*
 * Applies SQL module definitions to a database through TsqlBatchExecutor and retries failures in
 * later passes, so a module that needs one created later in the same run can still succeed.
 * ApplyAsync builds each script with BuildScript. BuildScript adds the session SET options and can
 * rewrite CREATE to CREATE OR ALTER through ToCreateOrAlter. A module still failing on the last
 * pass, or after a pass with no progress, is written to a dump file by DumpFailedScript and
 * returned in ModuleApplyResult.Failed.
 */
using System.Text;
using Serilog;

namespace SqlCopy.Services;

public class ModuleApplyResult
{
    /// <summary>
    /// Modules in the order they succeeded. A module leaves the pending list once it succeeds, so
    /// it appears here at most once.
    /// </summary>
    public List<ModuleDefinition> Applied { get; } = new();
    /// <summary>
    /// Each module is paired with the exception from its final attempt only; errors from earlier
    /// passes are not kept.
    /// </summary>
    public List<(ModuleDefinition Module, Exception Error)> Failed { get; } = new();
}

public class ModuleApplier
{
    /// <summary>
    /// This is a relative path, so the directory is created under the process's current working
    /// directory.
    /// </summary>
    private const string FailedDumpDir = "failed-modules";

    private readonly TsqlBatchExecutor _executor;
    /// <summary>
    /// This is the most passes the loop runs. Only the pass with index _maxPasses - 1 records
    /// failures.
    /// </summary>
    private readonly int _maxPasses;
    private readonly bool _useCreateOrAlter;

    /// <summary>
    /// At most maxPasses passes are run. At 0 or below, nothing is applied and nothing is recorded
    /// as failed.
    /// </summary>
    public ModuleApplier(TsqlBatchExecutor executor, int maxPasses = 5, bool useCreateOrAlter = false)
    {
        _executor = executor;
        _maxPasses = maxPasses;
        _useCreateOrAlter = useCreateOrAlter;
    }

    public async Task<ModuleApplyResult> ApplyAsync(
        IEnumerable<ModuleDefinition> modules,
        Action<ModuleDefinition, bool>? onProgress = null,
        CancellationToken cancellationToken = default)
    {
        var result = new ModuleApplyResult();
        // Copies the input so the caller's sequence is enumerated once and the pending list can be
        // swapped after each pass.
        var pending = modules.ToList();
        var pass = 0;

        // Example with _maxPasses 5: in pass 0, A and C succeed and B fails because it needs C,
        // which leaves [B]. Pass 1 applies B, pending becomes empty, and Failed stays empty.
        while (pass < _maxPasses && pending.Count > 0)
        {
            // The size before the pass is compared afterwards to spot a pass in which no module
            // succeeded.
            var lastCount = pending.Count;
            var nextPending = new List<ModuleDefinition>();

            foreach (var module in pending)
            {
                // This check sits outside the try, so a cancellation seen here stops the whole run
                // instead of being counted as a module failure.
                cancellationToken.ThrowIfCancellationRequested();
                // Declared before the try, so a failure inside BuildScript leaves it null, and
                // DumpFailedScript then writes a placeholder.
                string? script = null;
                try
                {
                    script = BuildScript(module, _useCreateOrAlter);
                    await _executor.ExecuteAsync(script, cancellationToken);
                    result.Applied.Add(module);
                    onProgress?.Invoke(module, true);
                }
                catch (Exception ex)
                {
                    nextPending.Add(module);
                    // A failure counts as permanent only on the final pass. On earlier passes the
                    // error is dropped and the module is retried.
                    if (pass == _maxPasses - 1)
                    {
                        DumpFailedScript(module, script, ex);
                        result.Failed.Add((module, ex));
                        onProgress?.Invoke(module, false);
                    }
                }
            }

            pending = nextPending;
            // A pass with no successes would only repeat itself, so one last attempt is made and
            // the loop stops. The guard skips this on the final loop pass, whose failures were
            // already recorded above.
            if (pending.Count == lastCount && pass < _maxPasses - 1)
            {
                // No progress in this pass; make one final attempt and record what still fails
                Log.Warning("Retry pass {Pass}: no progress, {Remaining} modules still failing", pass + 1, pending.Count);
                // Every failure here is recorded at once, so each remaining module ends up in
                // either Applied or Failed.
                foreach (var module in pending)
                {
                    string? script = null;
                    try
                    {
                        script = BuildScript(module, _useCreateOrAlter);
                        await _executor.ExecuteAsync(script, cancellationToken);
                        result.Applied.Add(module);
                        onProgress?.Invoke(module, true);
                    }
                    catch (Exception ex)
                    {
                        DumpFailedScript(module, script, ex);
                        result.Failed.Add((module, ex));
                        onProgress?.Invoke(module, false);
                    }
                }
                break;
            }
            pass++;
        }

        return result;
    }

    /// <summary>
    /// Writes one .sql file per failed module: a header block with the name, kind, object id and
    /// error, then the attempted script. Modules with the same safe name and kind write to the same
    /// file.
    /// </summary>
    private static void DumpFailedScript(ModuleDefinition module, string? script, Exception ex)
    {
        try
        {
            Directory.CreateDirectory(FailedDumpDir);
            // Splitting on invalid file-name characters with RemoveEmptyEntries and rejoining with
            // underscores turns each run of bad characters into one underscore. For example,
            // schema dbo and name a/b give dbo.a_b.
            var safeName = string.Join("_", (module.Schema + "." + module.Name).Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
            // For example failed-modules/dbo.a_b.view.sql, with the kind being the lowercased enum
            // name.
            var path = Path.Combine(FailedDumpDir, $"{safeName}.{module.Kind.ToString().ToLowerInvariant()}.sql");

            var sb = new StringBuilder();
            sb.AppendLine($"/* Module: {module.FullName} ({module.Kind})");
            sb.AppendLine($"   ObjectId: {module.ObjectId}");
            sb.AppendLine($"   Error: {ex.Message.Replace("*/", "*_/")}");
            sb.AppendLine("*/");
            sb.AppendLine();
            sb.AppendLine(script ?? "-- (BuildScript failed; no content)");
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            Log.Information("Dumped failed module to {Path}", path);
        }
        catch (Exception dumpError)
        {
            // Dump errors are only logged, so a file-system problem does not abort the apply loop.
            Log.Warning(dumpError, "Failed to dump module {Module}", module.FullName);
        }
    }

    /// <summary>
    /// Produces three GO-separated batches: SET ANSI_NULLS, SET QUOTED_IDENTIFIER, then the
    /// definition. SQL Server stores these two settings with a module when it is created, and
    /// CREATE VIEW, PROCEDURE, FUNCTION or TRIGGER must be the first statement in its batch.
    /// </summary>
    public static string BuildScript(ModuleDefinition module, bool useCreateOrAlter = false)
    {
        var definition = useCreateOrAlter ? ToCreateOrAlter(module.Definition) : module.Definition;

        var sb = new StringBuilder();
        sb.AppendLine($"SET ANSI_NULLS {(module.UsesAnsiNulls ? "ON" : "OFF")}");
        sb.AppendLine("GO");
        sb.AppendLine($"SET QUOTED_IDENTIFIER {(module.UsesQuotedIdentifier ? "ON" : "OFF")}");
        sb.AppendLine("GO");
        sb.AppendLine(definition);
        sb.AppendLine("GO");
        return sb.ToString();
    }

    /// <summary>
    /// Converts a CREATE-style module definition into a CREATE OR ALTER-style one, leaving leading
    /// comments and whitespace untouched. Returns the original string if the first non-trivial token
    /// isn't CREATE followed by a recognized module keyword.
    /// </summary>
    internal static string ToCreateOrAlter(string definition)
    {
        // Null or empty input is returned unchanged.
        if (string.IsNullOrEmpty(definition))
            return definition;

        // i points at CREATE if it is present; everything before it, comments included, is copied
        // through verbatim.
        int i = SkipLeadingTriviaIndex(definition);
        if (i >= definition.Length)
            return definition;

        if (!StartsWithIgnoreCase(definition, i, "CREATE"))
            return definition;

        int afterCreate = i + "CREATE".Length;
        int j = afterCreate;
        while (j < definition.Length && char.IsWhiteSpace(definition[j])) j++;
        // At least one whitespace character must separate CREATE from the keyword. A comment
        // there, or nothing after CREATE, leaves the text unchanged.
        if (j == afterCreate || j >= definition.Length)
            return definition;

        // Recognized module keywords.
        if (!StartsWithIgnoreCase(definition, j, "PROCEDURE")
            && !StartsWithIgnoreCase(definition, j, "PROC")
            && !StartsWithIgnoreCase(definition, j, "VIEW")
            && !StartsWithIgnoreCase(definition, j, "FUNCTION")
            && !StartsWithIgnoreCase(definition, j, "TRIGGER"))
            return definition;

        // Only the CREATE token is replaced, and the whitespace after it is kept: "-- hdr\nCREATE
        // PROC dbo.x" becomes "-- hdr\nCREATE OR ALTER  PROC dbo.x". Text that already reads
        // CREATE OR ALTER, or CREATE TABLE, is returned unchanged because neither OR nor TABLE is
        // a listed keyword.
        return definition.Substring(0, i) + "CREATE OR ALTER" + definition.Substring(afterCreate);
    }

    private static int SkipLeadingTriviaIndex(string s)
    {
        int i = 0;
        while (i < s.Length)
        {
            if (char.IsWhiteSpace(s[i])) { i++; continue; }
            if (i + 1 < s.Length && s[i] == '-' && s[i + 1] == '-')
            {
                while (i < s.Length && s[i] != '\n') i++;
                continue;
            }
            if (i + 1 < s.Length && s[i] == '/' && s[i + 1] == '*')
            {
                i += 2;
                while (i + 1 < s.Length && !(s[i] == '*' && s[i + 1] == '/')) i++;
                if (i + 1 < s.Length) i += 2;
                continue;
            }
            break;
        }
        return i;
    }

    private static bool StartsWithIgnoreCase(string s, int offset, string token)
    {
        if (offset + token.Length > s.Length) return false;
        // Ensure token isn't a prefix of a longer identifier (e.g. CREATEX)
        int after = offset + token.Length;
        if (after < s.Length)
        {
            var c = s[after];
            // For example, the PROC check fails on PROCEDURE because E follows, and the separate
            // PROCEDURE check handles that case.
            if (char.IsLetterOrDigit(c) || c == '_') return false;
        }
        // Ordinal and case-insensitive, so create, Create and CREATE all match.
        return string.Compare(s, offset, token, 0, token.Length, StringComparison.OrdinalIgnoreCase) == 0;
    }
}
