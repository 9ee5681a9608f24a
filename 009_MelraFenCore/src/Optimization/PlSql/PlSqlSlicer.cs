using System.Collections.Generic;
using System.Linq;

namespace MelraFen.Core.Optimization.PlSql
{
    /// <summary>
    /// 후방 슬라이싱(Weiser 의존 체인). 기준 문장(criterion)이 읽는 변수들
    /// ∪ 그 변수들의 정의(IN(REACH)) 문장... 을 재귀적으로 수집한다.
    /// 제어 의존은 "함께 조회"가 목적이므로 이 문장을 둘러싼 루프 헤더까지만
    /// 근사 포함한다(상세 제어 의존 폭주 방지).
    /// 해석기 명칭 기준의 순수 데이터 상관분석이며 SQL 의미 보장은 없다.
    /// </summary>
    public static class PlSqlSlicer
    {
        /// <returns>만나는 순서(Index 오름차순).</returns>
        public static IReadOnlyList<PlSqlStatement> BackwardSlice(
            PlSqlCfg cfg, ReachingDefinitions rd, int criterionIndex,
            int maxStatements = 40)
        {
            // Statements are keyed by Index, so duplicate indexes in the CFG would make
            // ToDictionary throw; an unknown criterion yields an empty slice.
            var byIndex = cfg.Statements.ToDictionary(s => s.Index);
            if (!byIndex.ContainsKey(criterionIndex)) return System.Array.Empty<PlSqlStatement>();

            var slice = new HashSet<int> { criterionIndex };
            var work = new Queue<int>();
            work.Enqueue(criterionIndex);
            int guard = 0;
            // The guard caps the walk at 5000 dequeues; the slice set already stops re-enqueueing,
            // so this only bounds unusually large graphs.
            while (work.Count > 0 && guard++ < 5000)
            {
                int si = work.Dequeue();
                if (!byIndex.TryGetValue(si, out var stmt)) continue;

                // 1) 데이터(Weiser) 체인 — 핵심
                foreach (var v in rd.VariablesUsedBy(stmt))
                {
                    // Only definitions reaching this statement for this variable are followed, and
                    // Add returning false keeps each statement from being queued twice.
                    foreach (var d in rd.ReachingDefsOf(si, v))
                        if (slice.Add(d.StatementIndex)) work.Enqueue(d.StatementIndex);
                }

                // 2) 제어 근사 — 이 문장을 지배하는 루프 헤더(가장 안쪽부터 바깥으로).
                for (var loop = cfg.InnermostLoopOf(si); loop != null; loop = ParentLoop(cfg, loop))
                {
                    // A loop header block with no statements contributes nothing to the slice.
                    var header = cfg.Blocks[loop.Header].Statements.FirstOrDefault();
                    if (header != null && slice.Add(header.Index)) work.Enqueue(header.Index);
                }
            }

            // Ordering by Index before Take means a cap of 40 keeps the earliest statements in
            // source order, not the ones nearest the criterion.
            return slice.Where(byIndex.ContainsKey).OrderBy(i => i)
                        .Take(maxStatements).Select(i => byIndex[i]).ToList();
        }

        /// <summary>
        /// The enclosing loop is the deepest other loop whose blocks strictly contain the inner
        /// loop's blocks; null ends the outward walk.
        /// </summary>
        private static PlSqlNaturalLoop? ParentLoop(PlSqlCfg cfg, PlSqlNaturalLoop inner)
            => cfg.Loops
                  .Where(o => !ReferenceEquals(o, inner) && o.Blocks.IsProperSupersetOf(inner.Blocks))
                  .OrderByDescending(o => o.Depth).FirstOrDefault();
    }
}
