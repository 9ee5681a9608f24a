/*
 * Keeps SQL snippets in one indented JSON file under the user's application data folder, with no
 * in-memory cache. Every call reads the whole file, and every change rewrites all of it. Reads
 * return snippets newest first by CreatedAt, and writes upsert or remove by Id.
 */
using System.Text.Json;

namespace MelraFen.Core.Services;

public class SnippetVaultService : ISnippetVaultService
{
    private static readonly string DataPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "MelraFen", "snippets.json");
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    public SnippetVaultService() { }

    private async Task<List<SnippetRecord>> LoadAsync(CancellationToken ct)
    {
        // A missing or unparsable file reads as an empty list. Save and delete load through
        // LoadForWriteAsync instead, so an unparsable file is never overwritten.
        if (!File.Exists(DataPath)) return [];
        try { return JsonSerializer.Deserialize<List<SnippetRecord>>(await File.ReadAllBytesAsync(DataPath, ct), JsonOpts) ?? []; }
        catch (JsonException) { return []; }
    }

    private async Task<List<SnippetRecord>> LoadForWriteAsync(CancellationToken ct)
    {
        // Unlike LoadAsync, a parse error propagates so the stored file is left untouched.
        if (!File.Exists(DataPath)) return [];
        return JsonSerializer.Deserialize<List<SnippetRecord>>(await File.ReadAllBytesAsync(DataPath, ct), JsonOpts) ?? [];
    }

    private async Task SaveAllAsync(List<SnippetRecord> records, CancellationToken ct)
    {
        // The MelraFen folder may not exist before the first save, so it is created here.
        Directory.CreateDirectory(Path.GetDirectoryName(DataPath)!);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(records, JsonOpts);
        await File.WriteAllBytesAsync(DataPath, bytes, ct);
    }

    public async Task<IReadOnlyList<SnippetRecord>> GetAllAsync(CancellationToken ct = default)
    {
        var records = await LoadAsync(ct);
        // Newest first by CreatedAt. SearchAsync uses the same order.
        return records.OrderByDescending(s => s.CreatedAt).ToList().AsReadOnly();
    }

    public async Task<IReadOnlyList<SnippetRecord>> SearchAsync(string keyword, CancellationToken ct = default)
    {
        var records = await LoadAsync(ct);
        // A blank or whitespace keyword returns the full list, the same as GetAllAsync.
        if (string.IsNullOrWhiteSpace(keyword))
            return records.OrderByDescending(s => s.CreatedAt).ToList().AsReadOnly();

        var kw = keyword.Trim();
        // The keyword is trimmed and matched as a case-insensitive substring against title, tags
        // or SQL text, so "  emp " finds a snippet whose SQL mentions EMP.
        return records.Where(s =>
            s.Title.Contains(kw, StringComparison.OrdinalIgnoreCase) ||
            s.Tags.Contains(kw, StringComparison.OrdinalIgnoreCase) ||
            s.SqlText.Contains(kw, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(s => s.CreatedAt)
            .ToList().AsReadOnly();
    }

    public async Task SaveAsync(SnippetRecord snippet, CancellationToken ct = default)
    {
        var records = await LoadForWriteAsync(ct);
        // Upsert by Id: the first record with the same Id is replaced in place, otherwise the
        // snippet is appended. Position in the file does not matter, because reads sort by date.
        var idx = records.FindIndex(s => s.Id == snippet.Id);
        if (idx >= 0) records[idx] = snippet;
        else records.Add(snippet);
        await SaveAllAsync(records, ct);
    }

    public async Task DeleteAsync(string id, CancellationToken ct = default)
    {
        var records = await LoadForWriteAsync(ct);
        // Removes every record with that Id. When none match, the file is still rewritten with the
        // same contents.
        records.RemoveAll(s => s.Id == id);
        await SaveAllAsync(records, ct);
    }
}
