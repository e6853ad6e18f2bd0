using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Dapper;
using Microsoft.Data.SqlClient;
using Serilog;
using Spectre.Console;
using SqlCopy.Configuration;

namespace SqlCopy.Services;

/// <summary>
/// Reads the definitions of views, procedures, functions and triggers from sys.sql_modules,
/// including modules created WITH ENCRYPTION when a way to read them is given.
/// </summary>
public class ModuleDdlService
{
    private const string DefaultEncryptedObjectsProcedure = "dbo.spGetEncryptedObjects";

    private sealed class ModuleRow
    {
        public int ObjectId { get; set; }
        public string Schema { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public string TypeDesc { get; set; } = string.Empty;
        public string? Definition { get; set; }
        public bool UsesAnsiNulls { get; set; }
        public bool UsesQuotedIdentifier { get; set; }
    }

    private sealed record EncryptedImage(byte[] FamilyGuid, long ObjectId, int SubObjectId, int ValueNumber, byte[] Image);

    private readonly string _connectionString;
    private readonly string? _decryptViaSql;
    private readonly string? _getEncryptedObjectsSql;

    /// <summary>
    /// decryptViaSql: template run per encrypted module with {schema} and {name} filled in, returning
    /// the text as its first column. getEncryptedObjectsSql: query returning the encrypted images;
    /// without it, EXEC dbo.spGetEncryptedObjects is used when that procedure exists.
    /// </summary>
    public ModuleDdlService(ConnectionSettings settings, string? decryptViaSql, string? getEncryptedObjectsSql)
    {
        _connectionString = ConnectionFactory.BuildConnectionString(settings);
        _decryptViaSql = string.IsNullOrWhiteSpace(decryptViaSql) ? null : decryptViaSql;
        _getEncryptedObjectsSql = string.IsNullOrWhiteSpace(getEncryptedObjectsSql) ? null : getEncryptedObjectsSql;
    }

    /// <summary>
    /// The modules named in moduleNames ("schema.name", any case) of the given kinds (null means
    /// all), ordered by type, schema and name. An encrypted module that cannot be read is left out
    /// with a warning.
    /// </summary>
    public async Task<List<ModuleDefinition>> ExtractAllAsync(
        IReadOnlyCollection<ModuleKind>? kinds,
        IEnumerable<string> moduleNames,
        CancellationToken cancellationToken = default)
    {
        var wanted = new HashSet<string>(moduleNames, StringComparer.OrdinalIgnoreCase);
        if (wanted.Count == 0) return new List<ModuleDefinition>();

        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync(cancellationToken);

        const string sql = """
            SELECT
                o.object_id AS ObjectId,
                s.name AS [Schema],
                o.name AS [Name],
                o.type AS [Type],
                o.type_desc AS TypeDesc,
                m.definition AS Definition,
                m.uses_ansi_nulls AS UsesAnsiNulls,
                m.uses_quoted_identifier AS UsesQuotedIdentifier
            FROM sys.sql_modules m
            INNER JOIN sys.objects o ON o.object_id = m.object_id
            INNER JOIN sys.schemas s ON s.schema_id = o.schema_id
            WHERE o.is_ms_shipped = 0 AND o.type IN ('V','P','FN','IF','TF','TR')
            ORDER BY o.type, s.name, o.name
            """;
        var rows = await conn.QueryAsync<ModuleRow>(new CommandDefinition(sql, cancellationToken: cancellationToken));

        var modules = rows
            .Select(r => new ModuleDefinition
            {
                ObjectId = r.ObjectId,
                Schema = r.Schema,
                Name = r.Name,
                Type = r.Type,
                TypeDesc = r.TypeDesc,
                Definition = r.Definition ?? string.Empty,
                UsesAnsiNulls = r.UsesAnsiNulls,
                UsesQuotedIdentifier = r.UsesQuotedIdentifier
            })
            .Where(m => wanted.Contains(m.FullName) && (kinds == null || kinds.Contains(m.Kind)))
            .ToList();

        var encrypted = modules.Where(m => string.IsNullOrEmpty(m.Definition)).ToList();
        if (encrypted.Count > 0)
        {
            await ReadEncryptedAsync(conn, encrypted, cancellationToken);
            foreach (var m in encrypted.Where(m => string.IsNullOrEmpty(m.Definition)))
                Warn($"Module {m.FullName} is encrypted and could not be read; it is left out (use --decrypt-via-sql or --get-encrypted-objects-sql)");
        }

        Log.Information("Extracted {Count} module definitions ({Encrypted} encrypted)", modules.Count, encrypted.Count);
        return modules.Where(m => !string.IsNullOrEmpty(m.Definition)).ToList();
    }

    /// <summary>
    /// Fills in the definitions of encrypted modules where the options allow it.
    /// </summary>
    private async Task ReadEncryptedAsync(SqlConnection conn, List<ModuleDefinition> encrypted, CancellationToken cancellationToken)
    {
        if (_decryptViaSql != null)
        {
            foreach (var m in encrypted)
            {
                var sql = _decryptViaSql.Replace("{schema}", m.Schema).Replace("{name}", m.Name);
                try
                {
                    await using var cmd = new SqlCommand(sql, conn);
                    var value = await cmd.ExecuteScalarAsync(cancellationToken);
                    m.Definition = value is string text ? text : string.Empty;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Log.Warning(ex, "--decrypt-via-sql failed for {Module}", m.FullName);
                }
            }
            return;
        }

        var fetchSql = _getEncryptedObjectsSql;
        if (fetchSql == null && await ProcedureExistsAsync(conn, DefaultEncryptedObjectsProcedure, cancellationToken))
            fetchSql = $"EXEC {DefaultEncryptedObjectsProcedure}";
        if (fetchSql == null) return;

        List<EncryptedImage> images;
        try
        {
            images = await FetchImagesAsync(conn, fetchSql, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warning(ex, "Fetching encrypted module images failed: {Sql}", fetchSql);
            Warn($"Fetching encrypted module images failed: {ex.Message}");
            return;
        }

        // The query may return objects that were not asked for; only the requested ids are used.
        var byId = images.GroupBy(i => i.ObjectId).ToDictionary(g => g.Key, g => g.ToList());
        foreach (var m in encrypted)
        {
            if (!byId.TryGetValue(m.ObjectId, out var parts)) continue;
            var text = new StringBuilder();
            foreach (var part in parts.OrderBy(p => p.SubObjectId).ThenBy(p => p.ValueNumber))
                text.Append(Decrypt(part));
            m.Definition = text.ToString();
        }
    }

    private static async Task<bool> ProcedureExistsAsync(SqlConnection conn, string name, CancellationToken cancellationToken)
    {
        const string sql = "SELECT CASE WHEN OBJECT_ID(@name, 'P') IS NULL THEN 0 ELSE 1 END";
        var exists = await conn.ExecuteScalarAsync<int>(new CommandDefinition(sql, new { name }, cancellationToken: cancellationToken));
        return exists == 1;
    }

    /// <summary>
    /// Expects the columns family_guid, objectID, subobjid, valnum and imageval.
    /// </summary>
    private static async Task<List<EncryptedImage>> FetchImagesAsync(SqlConnection conn, string sql, CancellationToken cancellationToken)
    {
        var images = new List<EncryptedImage>();
        await using var cmd = new SqlCommand(sql, conn);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        int guidCol = reader.GetOrdinal("family_guid"), idCol = reader.GetOrdinal("objectID"),
            subCol = reader.GetOrdinal("subobjid"), valCol = reader.GetOrdinal("valnum"),
            imageCol = reader.GetOrdinal("imageval");
        while (await reader.ReadAsync(cancellationToken))
        {
            if (reader.IsDBNull(imageCol)) continue;
            var familyGuid = reader.GetValue(guidCol) switch
            {
                Guid g => g.ToByteArray(),
                var v => (byte[])v
            };
            images.Add(new EncryptedImage(
                familyGuid,
                Convert.ToInt64(reader.GetValue(idCol)),
                Convert.ToInt32(reader.GetValue(subCol)),
                Convert.ToInt32(reader.GetValue(valCol)),
                (byte[])reader.GetValue(imageCol)));
        }
        return images;
    }

    /// <summary>
    /// The server's format: RC4 over imageval with key SHA-1(family_guid, objectID as 4 bytes
    /// little-endian, subobjid as 2 bytes little-endian); the plain text is UTF-16LE.
    /// </summary>
    private static string Decrypt(EncryptedImage image)
    {
        var keyInput = new byte[image.FamilyGuid.Length + 6];
        image.FamilyGuid.CopyTo(keyInput, 0);
        BinaryPrimitives.WriteInt32LittleEndian(keyInput.AsSpan(image.FamilyGuid.Length), (int)image.ObjectId);
        BinaryPrimitives.WriteInt16LittleEndian(keyInput.AsSpan(image.FamilyGuid.Length + 4), (short)image.SubObjectId);
        var key = SHA1.HashData(keyInput);
        return Encoding.Unicode.GetString(Rc4(key, image.Image));
    }

    private static byte[] Rc4(byte[] key, byte[] data)
    {
        var s = new byte[256];
        for (var i = 0; i < 256; i++) s[i] = (byte)i;
        for (int i = 0, j = 0; i < 256; i++)
        {
            j = (j + s[i] + key[i % key.Length]) & 0xFF;
            (s[i], s[j]) = (s[j], s[i]);
        }

        var output = new byte[data.Length];
        for (int k = 0, i = 0, j = 0; k < data.Length; k++)
        {
            i = (i + 1) & 0xFF;
            j = (j + s[i]) & 0xFF;
            (s[i], s[j]) = (s[j], s[i]);
            output[k] = (byte)(data[k] ^ s[(s[i] + s[j]) & 0xFF]);
        }
        return output;
    }

    private static void Warn(string message)
    {
        Log.Warning("{Message}", message);
        AnsiConsole.MarkupLine($"[yellow]Warning:[/] {Markup.Escape(message)}");
    }
}
