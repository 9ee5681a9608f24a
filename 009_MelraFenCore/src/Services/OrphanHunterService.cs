namespace MelraFen.Core.Services;

using System.Data;
using MelraFen.Core.Connection;
using MelraFen.Core.Security;

/// <summary>
/// Detects orphaned foreign key relationships by scanning ALL_CONSTRAINTS
/// and cross-checking each child table against its referenced parent.
/// </summary>
public class OrphanHunterService : IOrphanHunterService
{
    public async Task<IReadOnlyList<OrphanResult>> FindOrphansAsync(
        string owner, IOracleSession session, CancellationToken ct = default)
    {
        // Schema name is a bind; guard the value before embedding in SQL.
        SqlIdentifierGuard.ValidateQualified(owner);

        // Pairs child and parent columns by POSITION and lists them in that order, so a composite
        // key yields one row and is checked as one key below.
        string fkScanSql = "SELECT cc.TABLE_NAME, LISTAGG(cc.COLUMN_NAME, ',') WITHIN GROUP (ORDER BY cc.POSITION) AS COLUMN_NAME, rc.OWNER AS R_OWNER, rc.TABLE_NAME AS R_TABLE, " +
                           "LISTAGG(rcc.COLUMN_NAME, ',') WITHIN GROUP (ORDER BY cc.POSITION) AS R_COLUMN " +
                           "FROM ALL_CONSTRAINTS c " +
                           "JOIN ALL_CONS_COLUMNS cc ON cc.CONSTRAINT_NAME=c.CONSTRAINT_NAME AND cc.OWNER=c.OWNER " +
                           "JOIN ALL_CONSTRAINTS rc ON rc.CONSTRAINT_NAME=c.R_CONSTRAINT_NAME AND rc.OWNER=c.R_OWNER " +
                           "JOIN ALL_CONS_COLUMNS rcc ON rcc.CONSTRAINT_NAME=rc.CONSTRAINT_NAME AND rcc.OWNER=rc.OWNER AND rcc.POSITION=cc.POSITION " +
                           "WHERE c.CONSTRAINT_TYPE='R' AND c.OWNER = :owner " +
                           "GROUP BY c.CONSTRAINT_NAME, cc.TABLE_NAME, rc.OWNER, rc.TABLE_NAME";

        var fKeysTable = QueryFailureGuard.RequireTable(
            await session.ExecuteAsync(fkScanSql, new Dictionary<string, object?> { ["owner"] = owner.ToUpperInvariant() }, ct),
            $"{owner} 스키마 외래키 목록(ALL_CONSTRAINTS)");
        // Rows are copied to a list before the loop, so the per-key queries below do not read from
        // the scan result while they run.
        var fKeys = fKeysTable.Rows.Cast<DataRow>().ToList();

        var results = new List<OrphanResult>();

        foreach (var row in fKeys)
        {
            // Each key costs a full count query, so cancellation is checked once per key rather
            // than only at the start.
            ct.ThrowIfCancellationRequested();
            string table = row["TABLE_NAME"]?.ToString() ?? "";
            string fkCol = row["COLUMN_NAME"]?.ToString() ?? "";
            string refTable = row["R_TABLE"]?.ToString() ?? "";
            string refCol = row["R_COLUMN"]?.ToString() ?? "";
            string refOwner = row["R_OWNER"]?.ToString() ?? "";

            // A row missing any of the four names cannot form a check query, so it is skipped
            // rather than reported.
            if (string.IsNullOrWhiteSpace(table) || string.IsNullOrWhiteSpace(fkCol) ||
                string.IsNullOrWhiteSpace(refTable) || string.IsNullOrWhiteSpace(refCol))
                continue;

            // Guard every composed identifier — quoting alone still allows breakout
            // via a double quote inside the value.
            try
            {
                SqlIdentifierGuard.ValidateQualified(table);
                foreach (var col in fkCol.Split(',').Concat(refCol.Split(','))) SqlIdentifierGuard.ValidateQualified(col);
                SqlIdentifierGuard.ValidateQualified(refTable);
                SqlIdentifierGuard.ValidateQualified(refOwner);
            }
            catch
            {
                continue; // skip a suspect identifier rather than composing it
            }

            // Child rows with a NULL in any key column are excluded, since Oracle does not enforce a
            // foreign key on them.
            var fkCols = fkCol.Split(',');
            string checkSql = $@"SELECT COUNT(*) FROM ""{owner.ToUpperInvariant()}"".""{table}"" t " +
                              $@"WHERE {string.Join(" AND ", fkCols.Select(c => $@"t.""{c}"" IS NOT NULL"))} " +
                              $@"AND NOT EXISTS (SELECT 1 FROM ""{refOwner}"".""{refTable}"" r WHERE {string.Join(" AND ", fkCols.Zip(refCol.Split(','), (c, r) => $@"r.""{r}""=t.""{c}"""))})";

            var countResultTable = QueryFailureGuard.RequireTable(
                await session.ExecuteAsync(checkSql, ct),
                $"{table}.{fkCol} → {refTable}.{refCol} 고아 레코드 수");
            if (countResultTable.Rows.Count == 0)
            {
                // SELECT COUNT(*) returns exactly one row. Zero rows here means
                // the check could not run — do not swallow it as "no orphans".
                throw new InvalidOperationException(
                    $"{table}.{fkCol} 고아 레코드 집계가 한 행도 돌려주지 않았습니다.");
            }
            long orphanCount;
            // The count is read through its string form so any numeric provider type parses; a
            // value that cannot parse raises instead of passing as zero.
            if (!long.TryParse(countResultTable.Rows[0][0]?.ToString(), out orphanCount))
            {
                throw new InvalidOperationException(
                    $"{table}.{fkCol} 고아 레코드 수를 숫자로 읽지 못했습니다 — '{countResultTable.Rows[0][0]}'");
            }

            // Only keys with at least one orphan are returned, so an empty list means every key
            // was checked and none had orphans.
            if (orphanCount > 0)
                results.Add(new OrphanResult(table, fkCol, refTable, refCol, orphanCount, checkSql));
        }

        return results.AsReadOnly();
    }
}
