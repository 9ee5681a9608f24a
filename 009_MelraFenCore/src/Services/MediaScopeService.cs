/*
 * Builds Oracle queries that list rows holding a BLOB column and fetch one row's BLOB as a byte
 * array, and guesses a MIME type from leading bytes. Both query methods validate every identifier
 * first, build SQL text by interpolation, run it through the caller's IOracleSession, and pass the
 * result to QueryFailureGuard.RequireTable before reading rows. The listing reports each row's
 * size from LENGTH without reading the BLOB data itself.
 */
using System.Data;
using MelraFen.Core.Connection;
using MelraFen.Core.Security;

namespace MelraFen.Core.Services;

/// <summary>SchedulerJobAction.</summary>
public sealed record SchedulerJobAction(string JobName, string JobType, string JobAction, string ProgramName);
/// <summary>SnippetRecord.</summary>
public record SnippetRecord(string Id, string Title, string Tags, string SqlText, DateTime CreatedAt);
/// <summary>TabState.</summary>
public record TabState(string Title, string Content, int CursorPosition, string FilePath);
/// <summary>WorkSession.</summary>
public record WorkSession(string Name, DateTime SavedAt, IReadOnlyList<TabState> Tabs);

/// <summary>
/// Oracle BLOB column preview and extraction and MIME detection service.
/// </summary>
public class MediaScopeService : IMediaScopeService
{
    /// <summary>GetBlobListAsync</summary>
    public async Task<IReadOnlyList<BlobRecord>> GetBlobListAsync(
        string owner, string table, string pkCol, string blobCol,
        IOracleSession session, CancellationToken ct = default)
    {
        // Identifiers are spliced directly into the SQL text, so each of the four is checked
        // against SqlIdentifierGuard with a 128 limit before the query string is built.
        SqlIdentifierGuard.ValidateQualified(owner,   128);
        SqlIdentifierGuard.ValidateQualified(table,   128);
        SqlIdentifierGuard.ValidateQualified(pkCol,   128);
        SqlIdentifierGuard.ValidateQualified(blobCol, 128);
        // ROWNUM <= 500 caps the list at 500 rows, and rows whose BLOB is NULL are left out.
        var sql = $"SELECT {pkCol}, LENGTH({blobCol}) AS BLOB_SIZE FROM {owner}.{table} WHERE {blobCol} IS NOT NULL AND ROWNUM <= 500";
        var result = QueryFailureGuard.RequireTable(await session.ExecuteAsync(sql, ct), $"{owner}.{table} 의 {blobCol} BLOB 목록");
        var list = new List<BlobRecord>(result.Rows.Count);
        foreach (DataRow row in result.Rows)
        {
            var pk   = row[0] ?? DBNull.Value;
            // A NULL length gives a size of 0; otherwise the database number is converted to long.
            var size = row[1] == DBNull.Value ? 0L : Convert.ToInt64(row[1]);
            var mime = DetectMimeType([]);
            list.Add(new BlobRecord(pk, size, mime));
        }
        return list.AsReadOnly();
    }

    /// <summary>GetBlobAsync</summary>
    public async Task<byte[]> GetBlobAsync(
        string owner, string table, string pkCol,
        object pkVal, string blobCol,
        IOracleSession session, CancellationToken ct = default)
    {
        SqlIdentifierGuard.ValidateQualified(owner,   128);
        SqlIdentifierGuard.ValidateQualified(table,   128);
        SqlIdentifierGuard.ValidateQualified(pkCol,   128);
        SqlIdentifierGuard.ValidateQualified(blobCol, 128);
        // Cancellation is checked before any SQL is built or sent.
        ct.ThrowIfCancellationRequested();
        // String keys are wrapped in single quotes with embedded quotes doubled, so O'Neil becomes
        // 'O''Neil'; other values use ToString.
        var pkLiteral = pkVal is string s ? $"'{s.Replace("'", "''")}'" : pkVal?.ToString() ?? "NULL";
        var sql    = $"SELECT {blobCol} FROM {owner}.{table} WHERE {pkCol} = {pkLiteral}";
        var result = QueryFailureGuard.RequireTable(await session.ExecuteAsync(sql, ct), $"{owner}.{table} 의 {blobCol} 값");
        // No row, a NULL value and an unrecognised value type all return an empty array, so
        // callers cannot tell these cases apart from the result alone.
        if (result.Rows.Count == 0)
        {
            return [];
        }
        var raw = result.Rows[0][0];
        if (raw == null || raw == DBNull.Value)
        {
            return [];
        }
        if (raw is byte[] bytes)
        {
            return bytes;
        }
        if (raw is Stream stream)
        {
            // The buffer is sized from stream.Length; Read may return fewer bytes than asked, so
            // the loop keeps advancing off until the buffer is full or Read returns zero.
            var buf  = new byte[stream.Length];
            var off  = 0;
            while (off < buf.Length)
            {
                var read = stream.Read(buf, off, buf.Length - off);
                if (read <= 0) break;
                off += read;
            }
            return buf;
        }
        return [];
    }

    /// <summary>DetectMimeType</summary>
    public string DetectMimeType(byte[] data)
    {
        // Inputs shorter than four bytes are rejected first because the checks below read up to
        // index 3.
        if (data == null || data.Length < 4)
        {
            return "application/octet-stream";
        }
        // Checks run in order and the first match wins; this one compares three bytes, the later
        // ones four.
        if (data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF)
        {
            return "image/jpeg";
        }
        if (data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47)
        {
            return "image/png";
        }
        if (data[0] == 0x47 && data[1] == 0x49 && data[2] == 0x46 && data[3] == 0x38)
        {
            return "image/gif";
        }
        if (data[0] == 0x25 && data[1] == 0x50 && data[2] == 0x44 && data[3] == 0x46)
        {
            return "application/pdf";
        }
        return "application/octet-stream";
    }
}
