/*
 * Logs each SQL execution to a bounded in-memory list and also appends it as one JSON line to a
 * file under local application data. Record adds to the list under a lock, then writes the file
 * outside the lock and silently ignores file errors. GetRecent and ExportToCsvAsync take a copy
 * under the same lock. Clear empties both the list and the file.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using MelraFen.Abstractions;

namespace MelraFen.Core.Services;

/// <summary>실행 이력 한 건.</summary>
public record AuditEntry(
    DateTime ExecutedAt,
    string ConnectionName,
    string SqlText,
    bool IsSuccess,
    long RowsAffected,
    string? ErrorMessage,
    TimeSpan Duration);

/// <summary>SQL 실행 Audit Trail - 인메모리 + JSONL 파일 병행 저장.</summary>
public class AuditTrailService : IAuditTrailService
{
    private static readonly string _auditPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MelraFen", "audit.jsonl");

    private readonly List<AuditEntry> _cache = [];
    private readonly object _lock = new();

    /// <inheritdoc />
    public void Record(AuditEntry entry)
    {
        lock (_lock)
        {
            _cache.Add(entry);
            // The oldest entry is dropped once the count passes 1000, so the list keeps only the
            // latest 1000 entries; the 1001st entry pushes out index 0.
            if (_cache.Count > 1000) _cache.RemoveAt(0);
        }

        // 파일에도 추가 저장
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_auditPath)!);
            var line = JsonSerializer.Serialize(entry);
            // The file has no size limit, unlike the in-memory list.
            File.AppendAllText(_auditPath, line + Environment.NewLine);
        }
        catch { /* 감사 파일 실패는 무시 */ }
    }

    /// <inheritdoc />
    public IReadOnlyList<AuditEntry> GetRecent(int count = 200)
    {
        lock (_lock)
            return _cache.TakeLast(count).ToList().AsReadOnly();
    }

    /// <inheritdoc />
    public void Clear()
    {
        lock (_lock) _cache.Clear();
        try { if (File.Exists(_auditPath)) File.Delete(_auditPath); } catch { }
    }

    /// <inheritdoc />
    public async Task ExportToCsvAsync(string filePath, CancellationToken ct = default)
    {
        List<AuditEntry> snapshot;
        // The copy lets the CSV be built without holding the lock while Record adds entries.
        lock (_lock) snapshot = [.. _cache];

        var sb = new StringBuilder();
        sb.AppendLine("실행시간,연결명,SQL,성공여부,영향행수,오류,소요시간ms");
        // Double quotes in the SQL text and error message become single quotes; the connection
        // name is written unescaped.
        foreach (var e in snapshot)
            sb.AppendLine($"\"{e.ExecutedAt:yyyy-MM-dd HH:mm:ss}\",\"{e.ConnectionName}\"," +
                $"\"{e.SqlText.Replace("\"", "'")}\",{e.IsSuccess},{e.RowsAffected}," +
                $"\"{(e.ErrorMessage ?? "").Replace("\"", "'")}\",{e.Duration.TotalMilliseconds:F0}");

        await File.WriteAllTextAsync(filePath, sb.ToString(), Encoding.UTF8, ct);
    }
}
