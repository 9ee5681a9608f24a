/*
 * Keeps query notes as a single JSON array in a file under the user's application data folder and
 * reads the whole file on every call. The read methods return notes sorted newest first by
 * CreatedAt. SaveAsync and DeleteAsync load the full list, change it in memory, then write the
 * whole list back.
 */
using System.Text.Json;
using MelraFen.Core.Models;

namespace MelraFen.Core.Services;

/// <summary>IQueryNoteService의 JSON 파일 기반 구현.</summary>
public class QueryNoteService : IQueryNoteService
{
    private static readonly string DataPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "MelraFen", "notes.json");

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    private async Task<List<QueryNote>> LoadAsync(CancellationToken ct, bool forWrite = false)
    {
        // A missing file reads as no notes, so the first save starts from an empty list.
        if (!File.Exists(DataPath)) return [];
        try
        {
            var bytes = await File.ReadAllBytesAsync(DataPath, ct);
            // A file that holds "null" or is malformed yields an empty list. For save and delete a
            // malformed file throws instead, so the unreadable notes are not overwritten.
            return JsonSerializer.Deserialize<List<QueryNote>>(bytes, JsonOpts) ?? [];
        }
        catch (JsonException) when (!forWrite) { return []; }
    }

    private async Task SaveAllAsync(List<QueryNote> records, CancellationToken ct)
    {
        // The folder may not exist before the first save; CreateDirectory does nothing when it
        // already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(DataPath)!);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(records, JsonOpts);
        await File.WriteAllBytesAsync(DataPath, bytes, ct);
    }

    public async Task<IReadOnlyList<QueryNote>> GetAllAsync(CancellationToken ct = default)
    {
        var records = await LoadAsync(ct);
        return records.OrderByDescending(n => n.CreatedAt).ToList().AsReadOnly();
    }

    public async Task<IReadOnlyList<QueryNote>> SearchAsync(string keyword, CancellationToken ct = default)
    {
        var records = await LoadAsync(ct);
        // A null, empty or whitespace-only keyword returns every note, the same result as
        // GetAllAsync.
        if (string.IsNullOrWhiteSpace(keyword))
            return records.OrderByDescending(n => n.CreatedAt).ToList().AsReadOnly();

        // Trimming lets " sql " match "sql"; a note matches when its title, content or tags text
        // contains the keyword, ignoring case.
        var kw = keyword.Trim();
        return records
            .Where(n => n.Title.Contains(kw, StringComparison.OrdinalIgnoreCase)
                     || n.Content.Contains(kw, StringComparison.OrdinalIgnoreCase)
                     || n.Tags.Contains(kw, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(n => n.CreatedAt)
            .ToList().AsReadOnly();
    }

    public async Task SaveAsync(QueryNote note, CancellationToken ct = default)
    {
        var records = await LoadAsync(ct, forWrite: true);
        // Matching on Id makes this an upsert: a note with the same Id is replaced at its old
        // position, otherwise the new note is appended.
        var idx = records.FindIndex(n => n.Id == note.Id);
        if (idx >= 0) records[idx] = note;
        else records.Add(note);
        await SaveAllAsync(records, ct);
    }

    public async Task DeleteAsync(string id, CancellationToken ct = default)
    {
        var records = await LoadAsync(ct, forWrite: true);
        // An unknown id removes nothing, but the file is still rewritten.
        records.RemoveAll(n => n.Id == id);
        await SaveAllAsync(records, ct);
    }
}
