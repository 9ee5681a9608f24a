/*
 * Fills in a comment for each SELECT result column. It asks the session where each result column
 * comes from, and gets back a base table and column. It then groups the distinct base tables and
 * picks each table's owner from the owner candidates, falling back to its synonym target. It loads
 * each table's column comments and writes them by ordinal. Only a failed describe stops the work.
 * Failed owner, synonym or per-table comment lookups are added to Detail, and the state reflects
 * whatever was resolved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MelraFen.Abstractions;
using MelraFen.Core.Connection;
using MelraFen.Core.Security;
using MelraFen.Core.Text;

namespace MelraFen.Core.CodeGen;

/// <summary>SELECT 결과 컬럼별 코멘트 조회 결과.</summary>
public sealed record SqlCommentResolution(
    IReadOnlyList<string> CommentByOrdinal,
    ColumnCommentState State,
    int Resolved,
    int Total,
    int NoOriginCount,
    bool HasSetOperator,
    string? Detail)
{
    /// <summary><paramref name="CommentByOrdinal"/>에 결과 컬럼이 하나 이상 있다.</summary>
    public bool HasAnyOrdinals => CommentByOrdinal.Count > 0;
}

/// <summary>SELECT 결과 컬럼의 원본 표·컬럼을 알아내 결과 컬럼별 코멘트를 채우는 도우미.</summary>
public sealed class SqlColumnCommentResolver
{
    /// <summary>표가 이보다 많이 등장하는 쿼리는 조회하지 않는다(N+1 상한 방지).</summary>
    public const int MaxDistinctTables = 10;

    /// <summary>
    /// Serves both the describe call and the repository queries built on it.
    /// </summary>
    private readonly IOracleSession _session;

    public SqlColumnCommentResolver(IOracleSession session)
    {
        _session = session;
    }

    /// <summary><paramref name="sql"/>의 결과 컬럼별 원본 코멘트를 조회한다. <paramref name="connectedUser"/>는 같은 이름의 표가 여러 소유자에 있을 때 우선할 소유자로 쓴다.</summary>
    public async Task<SqlCommentResolution> ResolveAsync(string sql, string? connectedUser, CancellationToken ct = default)
    {
        // --- 1) 결과 컬럼 원본 조회 — 이를 지원하는 접속만 ---------------------------------------------------------------
        if (_session is not IResultColumnOriginDescriber describer)
            return new SqlCommentResolution(Array.Empty<string>(), ColumnCommentState.DescribeUnsupported, 0, 0, 0, false,
                "이 접속은 결과 컬럼의 원본을 알려주지 않아요.");

        // A failed describe returns QueryFailed with no ordinals and all counts zero.
        var outcome = await describer.DescribeResultColumnsAsync(sql, ct);
        if (!outcome.TryGetValue(out var origins))
        {
            var failure = outcome.Failure;
            return new SqlCommentResolution(Array.Empty<string>(), ColumnCommentState.QueryFailed, 0, 0, 0, false, failure.Message);
        }

        // Total counts every result column, including expressions with no origin.
        var total = origins.Count;
        var hasSetOperator = HasSetOperator(sql);

        // --- 2) 원본 표별로 묶는다 ---------------------------------------------------------------------------------------
        var distinctTables = origins.Where(o => o.HasOrigin).Select(o => o.BaseTableName)
            .Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
        // For example, 5 result columns of which 3 have an origin give a noOriginCount of 2.
        var noOriginCount = total - origins.Count(o => o.HasOrigin);

        // With no known base table, every ordinal gets an empty comment and the state is
        // PartiallyResolved, not AmbiguousOwner.
        if (distinctTables.Count == 0)
            return new SqlCommentResolution(Enumerable.Repeat(string.Empty, total).ToList(), ColumnCommentState.PartiallyResolved, 0, total,
                noOriginCount, hasSetOperator, "결과 컬럼의 원본 표를 하나도 알 수 없었어요(수식·집계·CTE 등).");

        // For example, 11 distinct tables skip every lookup, so there is no query per table.
        if (distinctTables.Count > MaxDistinctTables)
            return new SqlCommentResolution(Enumerable.Repeat(string.Empty, total).ToList(), ColumnCommentState.PartiallyResolved, 0, total,
                noOriginCount, hasSetOperator, $"조인한 표가 {distinctTables.Count}개라 상한({MaxDistinctTables})을 넘어 코멘트를 조회하지 않았어요.");

        var repo = new ObjectBrowserRepository(_session);
        // Keyed case-insensitively by the table name as the describe reported it, so step 5 can
        // look it up with origin.BaseTableName.
        var commentsByBaseTable = new Dictionary<string, IReadOnlyDictionary<string, string>>(System.StringComparer.OrdinalIgnoreCase);
        var ambiguousAny = false;
        var resolvedAny = false;
        var failureDetails = new List<string>();

        // --- 3) 표 이름별 소유자 후보를 조회한다 -----------------------------------------------------------------------------
        var ownersOutcome = await repo.ResolveTableOwnersAsync(distinctTables, ct);
        IReadOnlyDictionary<string, System.Collections.Generic.IReadOnlyList<string>> ownerCandidates;
        // If the owner lookup fails, the map is left empty, so every table goes on to synonym
        // resolution.
        if (ownersOutcome.TryGetValue(out var owners)) ownerCandidates = owners;
        else { ownerCandidates = new Dictionary<string, IReadOnlyList<string>>(System.StringComparer.OrdinalIgnoreCase); failureDetails.Add("표 소유자 조회 실패: " + ownersOutcome.Failure.Message); }

        // --- 4) 소유자 후보가 없는 표는 동의어를 해석한다 ---------------------------------------------------------------------
        var unknownOwnerTables = distinctTables.Where(t => !ownerCandidates.TryGetValue(t, out var c) || c.Count == 0).ToList();
        // Starts empty, so a table with neither an owner nor a synonym is still queried, with no
        // owner.
        IReadOnlyDictionary<string, (string Owner, string ActualTable)> synonymMap = new Dictionary<string, (string Owner, string ActualTable)>(System.StringComparer.OrdinalIgnoreCase);
        if (unknownOwnerTables.Count > 0)
        {
            var synonymOutcome = await repo.ResolveSynonymsAsync(unknownOwnerTables, ct);
            if (synonymOutcome.TryGetValue(out var synonyms)) synonymMap = synonyms;
            else failureDetails.Add("동의어 조회 실패: " + synonymOutcome.Failure.Message);
        }

        foreach (var baseTable in distinctTables)
        {
            if (!SqlIdentifierGuard.IsValid(baseTable, 128)) continue; // 식별자로 쓸 수 없는 이름은 건너뛴다(SQL에 끼워 넣지 않음)

            // 1순위: 조회한 소유자 후보
            (string Owner, string ActualTable)? resolved = null;
            // One candidate is used as the owner. With several candidates, the connected user wins
            // if it is among them. Otherwise the table is skipped and marked ambiguous.
            if (ownerCandidates.TryGetValue(baseTable, out var candidates) && candidates.Count > 0)
            {
                if (candidates.Count == 1) resolved = (candidates[0], baseTable); // 후보가 하나면 그 소유자로 조회한다
                else if (connectedUser is not null && candidates.Any(c => string.Equals(c, connectedUser, System.StringComparison.OrdinalIgnoreCase)))
                    resolved = (connectedUser, baseTable); // 여러 소유자에 같은 이름 — 접속 계정을 우선한다(추정)
                else { ambiguousAny = true; continue; }
            }
            // 2순위: 동의어 — 대상 소유자·표로 조회하고 원래 표 이름으로 기록한다
            else if (synonymMap.TryGetValue(baseTable, out var syn))
                resolved = syn;

            // An unresolved table has a null owner and passes. Only a resolved owner is checked.
            if (resolved is { } actual && actual.Owner is not null && !SqlIdentifierGuard.IsValid(actual.Owner, 128))
                continue; // 식별자로 쓸 수 없는 소유자는 조회하지 않는다

            // A synonym is queried under its target owner and table, but its comments are stored
            // under the name the describe reported.
            var commentsOutcome = await repo.GetColumnCommentsOutcomeAsync(resolved?.ActualTable ?? baseTable, resolved?.Owner, ct);
            if (commentsOutcome.TryGetValue(out var comments))
            {
                // An empty comment map is neither stored nor counted as resolved.
                if (comments.Count > 0) { commentsByBaseTable[baseTable] = comments; resolvedAny = true; }
                // 빈 결과는 실패로 취급하지 않는다.
            }
            else failureDetails.Add($"'{baseTable}' 코멘트 조회 실패: {commentsOutcome.Failure.Message}");
        }

        // --- 5) 결과 컬럼별 코멘트 조립 ---------
        var resolved2 = new string[total];
        // Counts the ordinals that end up with a non-empty normalized comment.
        var count = 0;
        foreach (var origin in origins)
        {
            // Ordinal is used directly as the array index, so each one must fall in 0..total-1.
            if (!origin.HasOrigin) { resolved2[origin.Ordinal] = string.Empty; continue; }
            if (commentsByBaseTable.TryGetValue(origin.BaseTableName, out var byColumn)
                && byColumn.TryGetValue(origin.BaseColumnName, out var raw))
            {
                // A comment that normalizes to empty counts as unresolved and leaves an empty
                // string.
                var normalized = CommentTextSanitizer.Normalize(raw);
                if (!string.IsNullOrEmpty(normalized)) { resolved2[origin.Ordinal] = normalized; count++; continue; }
            }
            resolved2[origin.Ordinal] = string.Empty;
        }

        ColumnCommentState state;
        // The state is Available only when all columns are filled and every one has an origin. For
        // example, 3 of 4 filled gives PartiallyResolved. With 0 filled and only ambiguous tables,
        // the state is AmbiguousOwner. If some table resolved but none of its columns matched, the
        // state is still PartiallyResolved.
        if (count == total && total > 0 && noOriginCount == 0) state = ColumnCommentState.Available;
        else if (count > 0) state = ColumnCommentState.PartiallyResolved;
        else if (ambiguousAny && !resolvedAny) state = ColumnCommentState.AmbiguousOwner;
        else state = ColumnCommentState.PartiallyResolved;

        // Failure messages are joined with spaces, and the detail is null when nothing failed.
        var detail = failureDetails.Count > 0 ? string.Join(" ", failureDetails) : null;
        return new SqlCommentResolution(resolved2, state, count, total, noOriginCount, hasSetOperator, detail);
    }

    /// <summary>집합 연산(UNION·INTERSECT·MINUS)이 있는지 본다.</summary>
    private static bool HasSetOperator(string sql) =>
        Regex.IsMatch(SqlScrub.StripComments(sql.Replace('\r', '\n')), @"\b(UNION|INTERSECT|MINUS)\b", RegexOptions.IgnoreCase);
}
