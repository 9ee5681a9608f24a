using System.Threading;
using System.Threading.Tasks;
using MelraFen.Core.Connection;

namespace MelraFen.Core.Optimization;

/// <summary>SQL 전후 벤치마크 서비스. 사람이 쓴 SQL만 받아 Oracle 모니터링 뷰를 직접 읽는다.</summary>
public interface ISqlBenchmarkService
{
    /// <summary>SQL을 한 번 실행하고 그 자신의 세션 지표를 돌려준다 — 주 경로의 ExecutionMeta와 독립.</summary>
    Task<SqlBenchmarkRun> RunOneAsync(IOracleSession session, string sql, BenchmarkOptions? options = null, CancellationToken ct = default);

    /// <summary>원안과 개선안을 실행하고 비교 행을 만든다.</summary>
    Task<SqlBenchmarkComparison> CompareAsync(IOracleSession session, string originalSql, string improvedSql, BenchmarkOptions? options = null, CancellationToken ct = default);
}
