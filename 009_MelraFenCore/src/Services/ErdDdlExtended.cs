/*
 * Defines a result record for alter statements and two services: one stores keyboard shortcut
 * mappings as indented JSON under the user's application-data folder and falls back to a built-in
 * default list, and the other builds Oracle-style CREATE statements for sequences, views and
 * materialized views after validating owner and name, then can pass DDL text to a session.
 */
using System.Text.Json;

namespace MelraFen.Core.Services;

#region Diagram

/// <summary>Simple FK meta record for ERD diagrams.</summary>
public record ForeignKeyMeta(
    string FkName,
    string FromTable,
    string FromColumn,
    string ToTable,
    string ToColumn);

#endregion

#region Migration Studio

public sealed record StatementExecutionResult(
    SqlBuilder.AlterStatement Statement,
    bool Executed,
    bool Success,
    string? ErrorMessage,
    int? ErrorCode)
{
    /// <summary>
    /// Marks a statement as never run: Executed and Success are false, and there is no error
    /// message or code.
    /// </summary>
    public static StatementExecutionResult Skipped(SqlBuilder.AlterStatement s) =>
        new(s, false, false, null, null);
}

#endregion

#region KeyForge

public sealed class KeyForgeService : IKeyForgeService
{
    private static readonly string SavePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "MelraFen", "keymaps", "keymappings.json");

    private static readonly IReadOnlyList<KeyMapping> DefaultMappings =
    [
        new("exec.run",        "SQL 실행",     "F5"),
        new("exec.format",     "SQL 포맷",     "Ctrl+Shift+F"),
        new("exec.cancel",     "실행 취소",    "Escape"),
        new("nav.commandhub",  "명령 팔레트",  "Ctrl+Shift+P"),
        new("editor.autosave", "자동 저장",    "Ctrl+S"),
        new("data.export",     "데이터 내보내기", "Ctrl+E"),
    ];

    public Task<IReadOnlyList<KeyMapping>> GetDefaultsAsync()
        => Task.FromResult(DefaultMappings);

    public async Task<IReadOnlyList<KeyMapping>> GetMappingsAsync(CancellationToken ct = default)
    {
        // A missing file returns the same shared default instance that GetDefaultsAsync returns,
        // not a copy.
        if (!File.Exists(SavePath)) return DefaultMappings;
        try
        {
            await using var stream = File.OpenRead(SavePath);
            // A JSON literal null falls back to the defaults, and the catch below turns malformed
            // JSON, IO errors and cancellation into defaults too.
            return await JsonSerializer.DeserializeAsync<List<KeyMapping>>(stream, cancellationToken: ct)
                   ?? (IReadOnlyList<KeyMapping>)DefaultMappings;
        }
        catch { return DefaultMappings; }
    }

    public async Task SaveMappingsAsync(IReadOnlyList<KeyMapping> mappings, CancellationToken ct = default)
    {
        // The folder must exist before File.Create; CreateDirectory does nothing if it is already
        // there.
        Directory.CreateDirectory(Path.GetDirectoryName(SavePath)!);
        // File.Create truncates any existing file, so the new list fully replaces the old content.
        await using var stream = File.Create(SavePath);
        await JsonSerializer.SerializeAsync(stream, mappings, new JsonSerializerOptions { WriteIndented = true }, ct);
    }

    /// <summary>
    /// Resetting writes the defaults to disk rather than deleting the file, so later reads load
    /// them from the file.
    /// </summary>
    public Task ResetToDefaultsAsync(CancellationToken ct = default)
        => SaveMappingsAsync(DefaultMappings, ct);
}

#endregion

#region ObjectForge

public class ObjectForgeService : IObjectForgeService
{
    public string GenerateSequenceDdl(SequenceSpec spec)
    {
        Security.SqlIdentifierGuard.ValidateQualified(spec.Owner);
        Security.SqlIdentifierGuard.ValidateQualified(spec.Name);
        // Owner and name are double-quoted; for example, Start 1, Increment 1, no bounds, Cycle
        // false and Cache 20 give NOMINVALUE, NOMAXVALUE, NOCYCLE and CACHE 20 on separate lines.
        return $"CREATE SEQUENCE \"{spec.Owner}\".\"{spec.Name}\"\n"
             + $"START WITH {spec.Start}\nINCREMENT BY {spec.Increment}\n"
             + $"{(spec.MinValue.HasValue ? $"MINVALUE {spec.MinValue}" : "NOMINVALUE")}\n"
             + $"{(spec.MaxValue.HasValue ? $"MAXVALUE {spec.MaxValue}" : "NOMAXVALUE")}\n"
             + $"{(spec.Cycle ? "CYCLE" : "NOCYCLE")}\nCACHE {spec.Cache}";
    }

    public string GenerateViewDdl(ViewSpec spec)
    {
        Security.SqlIdentifierGuard.ValidateQualified(spec.Owner);
        Security.SqlIdentifierGuard.ValidateQualified(spec.Name);
        var readOnly = spec.WithReadOnly ? "\nWITH READ ONLY" : "";
        // SelectSql goes in unchanged after AS, and WITH READ ONLY is added on its own line only
        // when requested.
        return $"CREATE OR REPLACE VIEW \"{spec.Owner}\".\"{spec.Name}\" AS\n{spec.SelectSql}{readOnly}";
    }

    public string GenerateMViewDdl(MViewSpec spec)
    {
        Security.SqlIdentifierGuard.ValidateQualified(spec.Owner);
        Security.SqlIdentifierGuard.ValidateQualified(spec.Name);
        var build  = spec.BuildDeferred  ? "DEFERRED" : "IMMEDIATE";
        var commit = spec.RefreshOnCommit ? "ON COMMIT" : "ON DEMAND";
        // RefreshMode precedes the trigger; for example, FAST with RefreshOnCommit yields REFRESH
        // FAST ON COMMIT.
        return $"CREATE MATERIALIZED VIEW \"{spec.Owner}\".\"{spec.Name}\"\nBUILD {build}\nREFRESH {spec.RefreshMode} {commit}\nAS\n{spec.SelectSql}";
    }

    public async Task ExecuteAsync(string ddl, MelraFen.Core.Connection.IOracleSession session, CancellationToken ct = default)
        => await session.ExecuteAsync(ddl, ct);
}

#endregion
