using System.Data;
using MelraFen.Core.Connection;

namespace MelraFen.Core.SqlAnalysis;

/// <summary>
/// Looks up PK/FK constraints from the Oracle data dictionary (ALL_CONSTRAINTS) and
/// uses them to auto-suggest JOIN conditions.
/// </summary>
/// <remarks>
/// The lookup asks all_* views rather than user_* so that tables of another owner can be
/// looked up too; without an owner it falls back to the session's USER.
/// </remarks>
public class KeyInferenceService
{
    private readonly IOracleSession _session;

    public KeyInferenceService(IOracleSession session)
    {
        _session = session;
    }

    /// <summary>
    /// Reads the PK/FK constraints of one table; falls back to name-pattern inference when the
    /// table has none, and marks the result unknown when the lookup itself fails.
    /// </summary>
    public async Task<TableKeyInfo> GetKeyInfoAsync(string tableName, string? owner = null)
    {
        // TableName keeps the caller's spelling. Only the bind values are upper-cased.
        var info = new TableKeyInfo { TableName = tableName };

        try
        {
            // Only ":owner" or "USER" is ever interpolated into the SQL. The table and owner
            // always go in as binds.
            var ownerExpr = owner is not null ? ":owner" : "USER";

            var parameters = new Dictionary<string, object?>
            {
                ["tableName"] = tableName.ToUpperInvariant()
            };
            if (owner is not null)
                parameters["owner"] = owner.ToUpperInvariant();

            // 'P' and 'R' are Oracle's primary and foreign key types. The ORDER BY puts PK rows
            // first and keeps each constraint's columns in position order. The LEFT JOIN keeps an
            // FK row even when the referenced constraint is not visible, and its ref_table then
            // reads as empty.
            var sql = $@"SELECT cc.column_name, c.constraint_type,
       NVL(rc.table_name, '') AS ref_table
FROM   all_constraints c
JOIN   all_cons_columns cc
         ON c.owner = cc.owner
        AND c.constraint_name = cc.constraint_name
LEFT JOIN all_constraints rc
         ON c.r_owner = rc.owner
        AND c.r_constraint_name = rc.constraint_name
WHERE  c.table_name = :tableName
  AND  c.owner = {ownerExpr}
  AND  c.constraint_type IN ('P','R')
ORDER  BY c.constraint_type, cc.position";

            var result = await _session.ExecuteAsync(sql, parameters);

            // Not informative, and the field must say so. Leaving the constraint
            // lists empty would let control fall past this branch into inference,
            // which reads as "this table has no keys" — the lookup gave no answer.
            // Distinct from the zero-row case below, which IS an answer.
            if (!result.IsSuccess)
            {
                var code = result.ErrorCode;
                MarkUnknown(info, code.HasValue
                    ? $"제약조건 조회 실패 (오류 번호 {code.Value})"
                    : "제약조건 조회 실패 (오류 번호 모름)");
                return info;
            }

            // Success without a result table is no answer either. It must not reach the zero-row
            // branch.
            if (result.Data is null)
            {
                MarkUnknown(info, "제약조건 조회가 결과 표 없이 끝났습니다");
                return info;
            }

            // Zero rows means no visible PK or FK. A name that matches no table also returns zero
            // rows and is inferred the same way.
            if (result.Data.Rows.Count > 0)
            {
                foreach (System.Data.DataRow row in result.Data.Rows)
                {
                    var col      = row[0]?.ToString() ?? "";
                    var type     = row[1]?.ToString() ?? "";
                    var refTable = row[2]?.ToString() ?? "";

                    // A composite PK adds one column per row. A composite FK gives one FkInfo per
                    // column, each with the same RefTable.
                    if (type == "P")
                        info.PkColumns.Add(col);
                    else if (type == "R")
                        info.FkColumns.Add(new FkInfo { Column = col, RefTable = refTable });
                }
                // Source becomes Constraint even when only FK rows came back. PkColumns is then
                // empty and PkSummary is empty too.
                info.Source = KeySource.Constraint;
            }
            else
            {
                InferFromPattern(tableName, info);
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Same field, same display rule: an exception here is indistinguishable
            // from "no rows" at the UI. Keep the exception type, not the message —
            // some drivers put bind values in there.
            MarkUnknown(info, $"제약조건 조회 중 예외 ({ex.GetType().Name})");
        }

        return info;
    }

    // Records the failure. The constraint lists are cleared, not just left empty:
    // a caller should not have to check two fields to know there is no answer.
    private static void MarkUnknown(TableKeyInfo info, string reason)
    {
        // With everything cleared, PkSummary, FkSummary and FullSummary are all empty, and
        // UnknownReason is the only text an Unknown result carries.
        info.PkColumns.Clear();
        info.FkColumns.Clear();
        info.InferredPkCandidates.Clear();
        info.InferredNote = string.Empty;
        info.Source       = KeySource.Unknown;
        info.UnknownReason = reason;
    }

    /// <summary>Looks up keys for multiple tables at once.</summary>
    public async Task<Dictionary<string, TableKeyInfo>> GetKeyInfosAsync(
        IEnumerable<string> tableNames, string? owner = null)
    {
        // Names differing only in case are looked up once, under the first spelling seen. Lookups
        // run one after another on the same session.
        var result = new Dictionary<string, TableKeyInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var tableName in tableNames.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // A failed table comes back marked Unknown and does not stop the others. Only
            // cancellation ends the loop.
            result[tableName] = await GetKeyInfoAsync(tableName, owner);
        }
        return result;
    }

    private static void InferFromPattern(string tableName, TableKeyInfo info)
    {
        // These are name candidates only. Nothing checks that the columns exist.
        info.Source        = KeySource.Inferred;
        info.InferredNote  = "제약조건 없음 — 컬럼명 패턴 기반 유추";

        // Pattern: TABLE_ID / TABLE_SEQ / TABLE_NO / ID / SEQ / NO
        var baseName       = tableName.ToUpperInvariant();
        // Order matters because PkSummary shows only the first. For example, ORDERS yields
        // ORDERS_ID, ID, ORDERS_SEQ, SEQ, ORDERS_NO, NO.
        info.InferredPkCandidates.AddRange(new[]
        {
            $"{baseName}_ID",
            "ID",
            $"{baseName}_SEQ",
            "SEQ",
            $"{baseName}_NO",
            "NO"
        });
    }
}

// ─────────────────────────────────────────────────────────────
// Key lookup result model
// ─────────────────────────────────────────────────────────────

/// <summary>
/// Result of looking up a table's key (PK/FK) structure — confirmed PK/FK columns, presumed
/// (inferred) PK candidates, or the reason no answer could be given.
/// </summary>
public class TableKeyInfo
{
    public string TableName { get; set; } = string.Empty;

    /// <summary>Column names of the actual PK (when a Constraint with constraint_type='P' exists).</summary>
    public List<string> PkColumns { get; set; } = new();

    /// <summary>Column names and referenced table of each FK constraint (when a Constraint with constraint_type='R' exists).</summary>
    public List<FkInfo> FkColumns { get; set; } = new();

    /// <summary>
    /// Inferred PK column candidates (TABLE_ID / TABLE_SEQ / ID / SEQ pattern) — when actual Constraints are missing.
    /// </summary>
    public List<string> InferredPkCandidates { get; set; } = new();

    /// <summary>Short note on the basis of the inference.</summary>
    public string InferredNote { get; set; } = string.Empty;

    public KeySource Source { get; set; }

    /// <summary>
    /// Why this result is <see cref="KeySource.Unknown"/>, when it is. Empty otherwise.
    /// </summary>
    /// <remarks>
    /// When the dictionary query fails, the result must not read as a clean "no constraints
    /// found", nor fall through to the name-pattern inference.
    /// </remarks>
    public string UnknownReason { get; set; } = string.Empty;

    /// <summary>
    /// Display summary — confirmed keys first; otherwise, if there are inferred candidates,
    /// show the first with a question mark and "(유추)" so the reader can judge the degree of
    /// certainty.
    /// </summary>
    public string PkSummary
    {
        get
        {
            if (PkColumns.Count > 0) return $"PK: {string.Join(", ", PkColumns)}";
            if (InferredPkCandidates.Count > 0) return $"PK? {InferredPkCandidates.First()} (유추)";
            return string.Empty;
        }
    }

    /// <summary>
    /// Example: "FK: DEPT_ID→DEPT". An empty RefTable leaves the arrow with nothing after it.
    /// </summary>
    public string FkSummary => FkColumns.Count > 0
        ? $"FK: {string.Join(", ", FkColumns.Select(f => $"{f.Column}→{f.RefTable}"))}"
        : string.Empty;

    public string FullSummary
    {
        get
        {
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(PkSummary)) parts.Add(PkSummary);
            if (!string.IsNullOrEmpty(FkSummary)) parts.Add(FkSummary);
            if (!string.IsNullOrEmpty(InferredNote)) parts.Add(InferredNote);
            // Parts are joined with "\n" whatever the platform's line ending.
            return string.Join("\n", parts);
        }
    }
}

/// <summary>FK column plus the table it references.</summary>
public class FkInfo
{
    public string Column   { get; set; } = string.Empty;
    public string RefTable { get; set; } = string.Empty;
}
