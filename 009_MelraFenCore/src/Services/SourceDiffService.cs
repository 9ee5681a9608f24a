namespace MelraFen.Core.Services;

using MelraFen.Core.Connection;
using MelraFen.Core.Security;

// 서로 다른 스키마 간 동일 이름의 PL/SQL 비교 — LCS 기반 줄 단위 diff
public class SourceDiffService : ISourceDiffService
{
    // ALL_SOURCE 에서 소스를 읽어 LCS(최장 공통 부분 수열) 기반 diff 계산
    public async Task<SourceDiffResult> CompareObjectAsync(
        string objectName, string objectType, string sourceOwner, string targetOwner,
        IOracleSession session, CancellationToken ct = default)
    {
        var src = await GetSourceAsync(session, sourceOwner, objectName, objectType, ct);
        var tgt = await GetSourceAsync(session, targetOwner, objectName, objectType, ct);
        return ComputeDiff(objectName, objectType, src, tgt);
    }

    // DDL 문자열 직접 비교 (DBMS_METADATA 결과 또는 파일 DDL)
    public Task<SourceDiffResult> CompareDdlAsync(string ddl1, string ddl2, string label, CancellationToken ct = default)
        => Task.FromResult(ComputeDiff(label, "DDL", ddl1, ddl2));

    // ALL_SOURCE 소스 텍스트 읽기 (대문자 OWNER/NAME/TYPE)
    private static async Task<string> GetSourceAsync(
        IOracleSession session, string owner, string name, string type, CancellationToken ct)
    {
        SqlIdentifierGuard.ValidateQualified(owner);
        SqlIdentifierGuard.ValidateQualified(name);
        SqlIdentifierGuard.ValidateQualified(type.Replace(' ', '_'));
        var result = await session.ExecuteAsync("SELECT TEXT FROM ALL_SOURCE WHERE OWNER = :owner AND NAME = :name AND TYPE = :type ORDER BY LINE",
            new Dictionary<string, object> { ["owner"] = owner.ToUpperInvariant(), ["name"] = name.ToUpper(), ["type"] = type.ToUpper() }, ct);
        var dt = QueryFailureGuard.RequireTable(result, $"{owner}.{name} 소스(ALL_SOURCE)");
        // ALL_SOURCE TEXT rows normally end with their own newline, so they are joined with no
        // separator.
        return string.Join("", dt.Rows.Cast<System.Data.DataRow>().Select(r => r["TEXT"]?.ToString() ?? ""));
    }

    // LCS 기반 diff — 추가/삭제/동일 줄 분류
    private static SourceDiffResult ComputeDiff(string name, string type, string src, string tgt)
    {
        var srcLines = src.Split('\n');
        var tgtLines = tgt.Split('\n');
        var lcs = ComputeLcs(srcLines, tgtLines);
        var added = lcs.Count(l => l.Kind == DiffLineKind.Added);
        var removed = lcs.Count(l => l.Kind == DiffLineKind.Removed);
        return new SourceDiffResult(name, type, lcs.AsReadOnly(), added, removed, added + removed > 0);                // 차이 있음
    }

    // 동적 계획법 LCS — context/added/removed 순으로 줄 정렬
    private static List<DiffLine> ComputeLcs(string[] src, string[] tgt)
    {
        // LCS 길이 DP 테이블
        int m = src.Length, n = tgt.Length;
        var dp = new int[m + 1, n + 1];
        // The table is (m+1)×(n+1) ints. Row and column 0 stay 0 and stand for an empty prefix;
        // memory and time grow as m×n lines.
        for (int i = 1; i <= m; i++)
            for (int j = 1; j <= n; j++)
                dp[i, j] = src[i - 1] == tgt[j - 1] ? dp[i - 1, j - 1] + 1 : Math.Max(dp[i - 1, j], dp[i, j - 1]);

        // 역추적하여 diff 줄 생성
        var result = new List<DiffLine>();
        int x = m, y = n;
        while (x > 0 || y > 0)
        {
            // Backtracking runs from the end, so lines are collected in reverse and flipped at the
            // end.
            if (x > 0 && y > 0 && src[x - 1] == tgt[y - 1])
            { result.Add(new DiffLine(DiffLineKind.Context, x, y, src[x - 1])); x--; y--; }
            else if (y > 0 && (x == 0 || dp[x, y - 1] >= dp[x - 1, y]))
            { result.Add(new DiffLine(DiffLineKind.Added, null, y, tgt[y - 1])); y--; }
            else
            { result.Add(new DiffLine(DiffLineKind.Removed, x, null, src[x - 1])); x--; }
        }
        result.Reverse();
        return result;
    }
}
