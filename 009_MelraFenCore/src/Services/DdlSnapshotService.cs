/*
 * Captures the DDL of one schema's valid objects into one JSON file per snapshot, and later lists,
 * deletes or compares those files. TakeSnapshotAsync reads object names from ALL_OBJECTS and gets
 * text through DBMS_METADATA.GET_DDL for a fixed set of types and from ALL_SOURCE for the rest. It
 * writes the result under SnapshotDir, named by a new id. The id doubles as the file name, so each
 * method that takes an id checks its format before building a path. CompareAsync loads two
 * snapshots and classifies objects as added, removed or modified by a key of owner, name and type.
 */
using System.Data;
using MelraFen.Core.Connection;
using MelraFen.Core.Models;
using MelraFen.Core.Security;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MelraFen.Core.Services;

/// <summary>
/// JAVIS DDLSnapshot core.ts 포팅.
/// takeSnapshot, listSnapshots, deleteSnapshot, compareSnapshots.
/// </summary>
public class DDLSnapshotService : IDDLSnapshotService
{
    // 저장소: %APPDATA%\DBASydanoForOracle\ddl_snapshots\
    private static readonly string SnapshotDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "MelraFen", "ddl_snapshots");

    public async Task<DdlSnapshot> TakeSnapshotAsync(
        string owner, string label, IOracleSession session,
        CancellationToken ct = default)
    {
        SqlIdentifierGuard.ValidateQualified(owner);
        // The owner is uppercased once, and that one value goes into the object query, the DDL
        // queries and each SnapshotObject.
        string upperOwner = owner.ToUpperInvariant();

        QueryResult objResult = await session.ExecuteAsync(
            "SELECT OBJECT_NAME, OBJECT_TYPE FROM ALL_OBJECTS WHERE OWNER = :owner AND STATUS='VALID' " +
                   "ORDER BY OBJECT_TYPE, OBJECT_NAME",
            new Dictionary<string, object?> { ["owner"] = upperOwner }, ct);

        ct.ThrowIfCancellationRequested();

        List<SnapshotObject> objects = new();
        // If the object query fails, no error is raised; the snapshot is still written, with no
        // objects.
        if (objResult.IsSuccess && objResult.Data != null)
        {
            foreach (DataRow row in objResult.Data.Rows)
            {
                ct.ThrowIfCancellationRequested();
                string objName = row["OBJECT_NAME"]?.ToString() ?? "";
                string objType = row["OBJECT_TYPE"]?.ToString() ?? "";
                if (string.IsNullOrEmpty(objName) || string.IsNullOrEmpty(objType)) continue;

                string ddlText;
                try
                {
                    // Only these five types go through GET_DDL; every other type, including
                    // PACKAGE BODY, is read from ALL_SOURCE.
                    if (objType == "TABLE" || objType == "VIEW" || objType == "SEQUENCE" ||
                        objType == "SYNONYM" || objType == "INDEX")
                    {
                        QueryResult ddlResult = await session.ExecuteAsync(
                            "SELECT DBMS_METADATA.GET_DDL(:objType, :objName, :owner) FROM DUAL",
                            new Dictionary<string, object?>
                            {
                                ["objType"] = objType,
                                ["objName"] = objName,
                                ["owner"] = upperOwner
                            }, ct);
                        // A failed or empty GET_DDL result leaves the text empty rather than
                        // skipping the object.
                        ddlText = ddlResult.IsSuccess && ddlResult.Data?.Rows.Count > 0
                            ? ddlResult.Data.Rows[0][0]?.ToString() ?? ""
                            : "";
                    }
                    else
                    {
                        // PROCEDURE/FUNCTION/PACKAGE/TYPE/TRIGGER — ALL_SOURCE에서 추출
                        // 소스는 치환 없이 그대로 보존
                        QueryResult srcResult = await session.ExecuteAsync(
                            "SELECT TEXT FROM ALL_SOURCE WHERE OWNER = :owner AND NAME = :objName AND TYPE = :objType ORDER BY LINE",
                            new Dictionary<string, object?>
                            {
                                ["owner"] = upperOwner,
                                ["objName"] = objName,
                                ["objType"] = objType
                            }, ct);
                        if (srcResult.IsSuccess && srcResult.Data != null)
                        {
                            StringBuilder sb = new();
                            // TEXT rows are joined in LINE order with nothing inserted between
                            // them; a type with no source rows ends up with an empty string.
                            foreach (DataRow srcRow in srcResult.Data.Rows)
                                sb.Append(srcRow[0]?.ToString() ?? "");
                            ddlText = sb.ToString();
                        }
                        else ddlText = "";
                    }
                }
                catch { ddlText = ""; }

                // Every listed object is recorded even when its text could not be read, because
                // the catch turns any failure into an empty string. A cancellation swallowed there
                // is raised again by the check at the next row or by the file write.
                objects.Add(new SnapshotObject(upperOwner, objName, objType, ddlText));
            }
        }

        // The id is a GUID in N format (32 lowercase hex digits), which is exactly what
        // ValidateSnapshotId accepts. A blank label is replaced by the local time as yyyy-MM-dd
        // HH:mm.
        DdlSnapshot snapshot = new(
            Guid.NewGuid().ToString("N"),
            string.IsNullOrWhiteSpace(label) ? DateTime.Now.ToString("yyyy-MM-dd HH:mm") : label,
            DateTime.Now,
            objects.AsReadOnly());

        Directory.CreateDirectory(SnapshotDir);
        string filePath = Path.Combine(SnapshotDir, snapshot.Id + ".json");
        string json = JsonSerializer.Serialize(snapshot, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(filePath, json, Encoding.UTF8, ct);

        return snapshot;
    }

    public async Task<IReadOnlyList<DdlSnapshot>> ListSnapshotsAsync(CancellationToken ct = default)
    {
        // No directory yields an empty list rather than an exception.
        if (!Directory.Exists(SnapshotDir))
            return Array.Empty<DdlSnapshot>();

        string[] files = Directory.GetFiles(SnapshotDir, "*.json");
        List<DdlSnapshot> snapshots = new(files.Length);
        foreach (string file in files)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                string json = await File.ReadAllTextAsync(file, ct);
                DdlSnapshot? snap = JsonSerializer.Deserialize<DdlSnapshot>(json);
                if (snap != null) snapshots.Add(snap);
            }
            catch { /* 손상된 파일 무시 */ }
        }

        // Files that fail to read or parse are skipped, and the rest are ordered newest first by
        // TakenAt.
        return snapshots.OrderByDescending(s => s.TakenAt).ToList().AsReadOnly();
    }

    /// <summary>
    /// 스냅샷 ID는 디스크에 저장되는 파일 이름의 일부라 경로 문자가 들어가면 SnapshotDir 밖의 .json이 읽히거나 지워질 수 있다.
    /// take가 항상 발급하는 32자리 16진수만 받는다.
    /// </summary>
    private static void ValidateSnapshotId(string id)
    {
        // The pattern is case-sensitive, so an uppercase hex id is rejected even though it names
        // the same GUID.
        if (!Regex.IsMatch(id, @"^[0-9a-f]{32}$"))
            throw new ArgumentException("유효하지 않은 스냅샷 ID입니다.");
    }

    public Task DeleteSnapshotAsync(string id, CancellationToken ct = default)
    {
        ValidateSnapshotId(id);
        string filePath = Path.Combine(SnapshotDir, id + ".json");
        // Deleting an id that has no file is a no-op rather than an error.
        if (File.Exists(filePath))
            File.Delete(filePath);
        return Task.CompletedTask;
    }

    /// <summary>JAVIS: compareSnapshots — 두 스냅샷 DDL 비교</summary>
    public async Task<IReadOnlyList<DdlChange>> CompareAsync(
        string snapId1, string snapId2, CancellationToken ct = default)
    {
        DdlSnapshot snap1 = await LoadSnapshotAsync(snapId1, ct);
        DdlSnapshot snap2 = await LoadSnapshotAsync(snapId2, ct);

        // ToDictionary throws if two objects in one snapshot share a key, compared without regard
        // to case.
        Dictionary<string, string> a = snap1.Objects.ToDictionary(
            o => $"{o.Owner}.{o.Name}.{o.Type}", o => o.Ddl, StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> b = snap2.Objects.ToDictionary(
            o => $"{o.Owner}.{o.Name}.{o.Type}", o => o.Ddl, StringComparer.OrdinalIgnoreCase);

        List<DdlChange> changes = new();

        // Changes come out in three groups: additions in the order of the newer snapshot, then
        // removals, then modifications, both in the order of the older one.
        foreach (KeyValuePair<string, string> kv in b)
        {
            string key = kv.Key, newDdl = kv.Value;
            if (!a.ContainsKey(key))
            {
                // Split keeps at most three parts, so HR.EMP.TABLE gives name EMP and type TABLE;
                // the owner is dropped from the change.
                string[] parts = key.Split('.', 3);
                string name = parts.Length >= 2 ? parts[1] : key;
                string type = parts.Length >= 3 ? parts[2] : "";
                changes.Add(new DdlChange(name, type, DdlChangeKind.Added, null, newDdl));
            }
        }

        foreach (KeyValuePair<string, string> kv in a)
        {
            string key = kv.Key, oldDdl = kv.Value;
            if (!b.ContainsKey(key))
            {
                string[] parts = key.Split('.', 3);
                string name = parts.Length >= 2 ? parts[1] : key;
                string type = parts.Length >= 3 ? parts[2] : "";
                changes.Add(new DdlChange(name, type, DdlChangeKind.Removed, oldDdl, null));
            }
        }

        foreach (KeyValuePair<string, string> kv in a)
        {
            string key = kv.Key, oldDdl = kv.Value;
            // DDL is compared ordinally, so any difference in case or whitespace counts as a
            // modification.
            if (b.TryGetValue(key, out string? newDdl) && !string.Equals(oldDdl, newDdl, StringComparison.Ordinal))
            {
                string[] parts = key.Split('.', 3);
                string name = parts.Length >= 2 ? parts[1] : key;
                string type = parts.Length >= 3 ? parts[2] : "";
                changes.Add(new DdlChange(name, type, DdlChangeKind.Modified, oldDdl, newDdl));
            }
        }

        return changes.AsReadOnly();
    }

    private async Task<DdlSnapshot> LoadSnapshotAsync(string id, CancellationToken ct)
    {
        // The id is checked before the path is built. A missing file throws FileNotFoundException,
        // and a JSON body of null throws InvalidDataException.
        ValidateSnapshotId(id);
        string filePath = Path.Combine(SnapshotDir, id + ".json");
        if (!File.Exists(filePath))
            throw new FileNotFoundException("스냅샷을 찾을 수 없습니다: " + id);

        string json = await File.ReadAllTextAsync(filePath, ct);
        return JsonSerializer.Deserialize<DdlSnapshot>(json)
            ?? throw new InvalidDataException("스냅샷 파일이 손상되었습니다: " + id);
    }
}
