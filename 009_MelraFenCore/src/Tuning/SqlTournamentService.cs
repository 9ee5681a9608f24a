using System.Diagnostics;
using MelraFen.Core.Connection;

namespace MelraFen.Core.Tuning;

/// <summary>
/// 튜닝 _진가검증_ 의 성적표를 만드는 토너먼트. **항상 대조군(원본) 대비**로 판정해요.
/// <br/>흐름: (1) 원본과 각 대안을 핑거프린트해서 대조군과의 동일성을 검증 → (2) 실행에 성공한 안만 동일 조건에서
/// 시간을 잰다 — '대조군 + 통과 안' 들을 **같은 세션에서 교대로** (워밍업 → 본측정 라운드별 회전, 중앙값)
/// → (3) 가장 빠른 안 먼저.
/// <br/>실행에 실패한 안은 시간을 재지 않고 사유를 달아 순위 맨 뒤에 보여줘요.
/// </summary>
public sealed class SqlTournamentService : ISqlTournamentService
{
    private readonly ISqlResultFingerprintService _fingerprintService;

    public SqlTournamentService(ISqlResultFingerprintService fingerprintService)
    {
        _fingerprintService = fingerprintService ?? throw new ArgumentNullException(nameof(fingerprintService));
    }

    /// <summary>원본(baseline) + 대안들로 토너먼트를 돌려 각 SQL 의 시간을 재서 성적표를 만들어요.</summary>
    public async Task<SqlTournamentResult> RunAsync(
        IOracleSession session,
        string baselineSql,
        IReadOnlyList<SqlCandidate> candidates,
        SqlTournamentOptions options,
        IProgress<SqlTournamentProgress>? progress = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(candidates);
        if (string.IsNullOrWhiteSpace(baselineSql))
        {
            throw new ArgumentException("기준(baseline) SQL 이 비어 있어요.", nameof(baselineSql));
        }
        if (candidates.Count == 0)
        {
            throw new ArgumentException("대안(candidate) SQL 이 최소 1개 필요해요.", nameof(candidates));
        }
        // Every candidate is checked before any SQL runs, so one blank candidate rejects the whole
        // call and nothing reaches the session.
        foreach (var candidate in candidates)
        {
            if (string.IsNullOrWhiteSpace(candidate.Sql))
            {
                throw new ArgumentException("대안(candidate) SQL 이 비어 있어요.", nameof(candidates));
            }
        }

        // 1) 검증 — 원본(baseline) + 각 대안을 핑거프린트해요.
        progress?.Report(new SqlTournamentProgress("baseline-verify", Done: 0, Total: 1));
        // The baseline is fingerprinted first because every candidate is compared against it. All
        // fingerprint calls run one after another on the same session.
        var baselineFp = await _fingerprintService
            .ComputeAsync(session, baselineSql, options.Fingerprint, ct).ConfigureAwait(false);
        progress?.Report(new SqlTournamentProgress("baseline-verify", Done: 1, Total: 1));

        var candidateFps = new List<SqlFingerprintResult>(candidates.Count);
        for (int i = 0; i < candidates.Count; i++)
        {
            progress?.Report(new SqlTournamentProgress("candidate-verify", Done: i, Total: candidates.Count));
            var fp = await _fingerprintService
                .ComputeAsync(session, candidates[i].Sql, options.Fingerprint, ct).ConfigureAwait(false);
            candidateFps.Add(fp);
            progress?.Report(new SqlTournamentProgress("candidate-verify", Done: i + 1, Total: candidates.Count));
        }

        // Verifications stay index-aligned with candidates. Whether a candidate is timed depends
        // only on Succeeded, not on the equivalence outcome.
        var verifications = candidateFps
            .Select(fp => FingerprintVerifier.VerifyEquivalence(baselineFp, fp))
            .ToList();

        // 2) 통과자 선별 — Succeeded(실제 실행)인 안만 시간을 재요. 실행 실패 자리는 시간표에 비워 두되,
        //    검증 사유를 나중에 합쳐 줘요. 모든 안이 실행 실패면 시간 측정을 건너뛰고 빈 성적표를 돌려줘요.
        var aliveIndices = new List<int>();
        for (int i = 0; i < candidates.Count; i++)
        {
            if (candidateFps[i].Succeeded)
            {
                aliveIndices.Add(i);
            }
        }
        // If nothing can be timed, the baseline is never run for timing. BaselineMedianMs is 0 and
        // every entry keeps Rank 0.
        if (aliveIndices.Count == 0)
        {
            // 모든 대안이 실행 실패 — 시간을 잴 수 없으니 빈 성적표를 돌려줘요.
            var noTimingEntries = new CandidateTournamentEntry[candidates.Count];
            for (int i = 0; i < candidates.Count; i++)
            {
                noTimingEntries[i] = new CandidateTournamentEntry(
                    Candidate: candidates[i],
                    Verification: verifications[i],
                    Alive: false,
                    FailureReason: candidateFps[i].ErrorMessage,
                    Rounds: Array.Empty<TournamentRoundMeasurement>(),
                    MedianMs: 0,
                    ImprovementPct: null,
                    Rank: 0);
            }
            return new SqlTournamentResult
            {
                BaselineRounds = Array.Empty<TournamentRoundMeasurement>(),
                BaselineMedianMs = 0,
                Candidates = noTimingEntries
            };
        }

        // 3) 시간 측정 — 대조군 + 통과한 안을 같은 세션에서 교대 실행 (중앙값).
        //    라운드 i 에서 lineup 의 시작 위치가 회전해서 제각각인 DB 부하를 균등하게 분배해요.
        //    실패한 라운드는 기록하되 outlier 로 버림 (중앙값 계산은 eligible 만).
        var lineup = new List<string>(capacity: 1 + aliveIndices.Count) { baselineSql };
        // Lineup index 0 is always the baseline, and aliveIndices[k] sits at lineup index k + 1.
        // Step 4 reads the rounds back through this mapping.
        lineup.AddRange(aliveIndices.Select(ex => candidates[ex].Sql));
        int lineupSize = lineup.Count;

        // 워밍업 — 캐시 안정화용, 버림.
        int warmupDone = 0;
        // Example: WarmupRuns 1 with a baseline and two live candidates gives 3 warm-up runs.
        int warmupTotal = options.WarmupRuns * lineupSize;
        for (int i = 0; i < options.WarmupRuns; i++)
        {
            foreach (var sql in lineup)
            {
                progress?.Report(new SqlTournamentProgress("warmup", Done: warmupDone, Total: warmupTotal));
                // Warm-up runs use the fixed lineup order without rotation, and their results are
                // discarded.
                await MeasureOnceAsync(session, sql, options.Timeout, round: i, ct).ConfigureAwait(false);
                warmupDone++;
            }
        }
        progress?.Report(new SqlTournamentProgress("warmup", Done: warmupTotal, Total: warmupTotal));

        var roundsByLineupIdx = new List<TournamentRoundMeasurement>[lineupSize];
        for (int i = 0; i < lineupSize; i++)
        {
            roundsByLineupIdx[i] = new List<TournamentRoundMeasurement>(options.MeasureRuns);
        }

        int measureTotal = options.MeasureRuns * lineupSize;
        for (int i = 0; i < options.MeasureRuns; i++)
        {
            for (int rot = 0; rot < lineupSize; rot++)
            {
                // Example with lineupSize 3: round 0 runs 0,1,2, round 1 runs 1,2,0, and round 2
                // runs 2,0,1. Each SQL goes first once every lineupSize rounds.
                int idx = (rot + i) % lineupSize;
                var sql = lineup[idx];
                var m = await MeasureOnceAsync(session, sql, options.Timeout, round: i, ct).ConfigureAwait(false);
                // Results are stored by lineup index, not by run order, so each list gets exactly
                // one measurement per round.
                roundsByLineupIdx[idx].Add(m);
                // Example: round 1, rot 2, lineupSize 3 reports Done 6 of Total 9.
                progress?.Report(new SqlTournamentProgress(
                    "measure", Done: i * lineupSize + rot + 1, Total: measureTotal));
            }
        }

        // 4) 대조군 + 각 통과 안 중앙값 → 향상률. 실행 실패 안은 Alive = false.
        var baselineRounds = roundsByLineupIdx[0];
        // This is 0 when every baseline round timed out or failed. Improvement is then null for
        // all candidates.
        long baselineMedianMs = Median(baselineRounds);

        var entries = new Dictionary<int, CandidateTournamentEntry>(candidates.Count);
        for (int exIdx = 0; exIdx < aliveIndices.Count; exIdx++)
        {
            int originalIdx = aliveIndices[exIdx];
            var rounds = roundsByLineupIdx[exIdx + 1];
            long medianMs = Median(rounds);
            // Example: baseline 200 ms and candidate 150 ms give 25.0; a candidate at 250 ms gives
            // -25.0.
            double? improvementPct = baselineMedianMs > 0 && rounds.Any(r => !r.TimedOut)
                ? (double)(baselineMedianMs - medianMs) / baselineMedianMs * 100.0
                : null;

            entries[originalIdx] = new CandidateTournamentEntry(
                Candidate: candidates[originalIdx],
                Verification: verifications[originalIdx],
                Alive: true,
                FailureReason: null,
                Rounds: rounds,
                MedianMs: medianMs,
                ImprovementPct: improvementPct,
                Rank: 0); // 순위는 정렬 단계에서 부여
        }

        // Candidates that were not timed are filled in under their original index, so every
        // candidate slot ends up with an entry.
        for (int i = 0; i < candidates.Count; i++)
        {
            if (!entries.ContainsKey(i))
            {
                entries[i] = new CandidateTournamentEntry(
                    Candidate: candidates[i],
                    Verification: verifications[i],
                    Alive: false,
                    FailureReason: candidateFps[i].ErrorMessage,
                    Rounds: Array.Empty<TournamentRoundMeasurement>(),
                    MedianMs: 0,
                    ImprovementPct: null,
                    Rank: 0);
            }
        }

        // 5) 순위 — 통과한 안(Alive) 이 중앙값 오름차순으로 앞에, 실행 실패한 안(Alive = false) 은 맨 뒤에. 순위는 1..N.
        var ordered = entries
            .OrderBy(kv => !kv.Value.Alive ? 1 : 0)
            .ThenBy(kv => kv.Value.Alive && kv.Value.Rounds.Any(r => !r.TimedOut) ? kv.Value.MedianMs : long.MaxValue)
            .ToList();
        var finalEntries = new CandidateTournamentEntry[candidates.Count];
        // Rank is written back at the original index, so finalEntries stays in input order while
        // Rank gives the position.
        for (int r = 0; r < ordered.Count; r++)
        {
            int originalIdx = ordered[r].Key;
            var entry = ordered[r].Value;
            finalEntries[originalIdx] = entry with { Rank = r + 1 };
        }

        return new SqlTournamentResult
        {
            BaselineRounds = baselineRounds,
            BaselineMedianMs = baselineMedianMs,
            Candidates = finalEntries
        };
    }

    private static async Task<TournamentRoundMeasurement> MeasureOnceAsync(
        IOracleSession session,
        string sql,
        TimeSpan timeout,
        int round,
        CancellationToken ct)
    {
        // The timeout cancels only this one run. The caller's token still cancels the whole
        // tournament.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);

        var sw = Stopwatch.StartNew();
        try
        {
            await session.ExecuteAsync(sql, cts.Token).ConfigureAwait(false);
            sw.Stop();
            return new TournamentRoundMeasurement(round, sw.ElapsedMilliseconds, TimedOut: false);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only when the timeout fired. If the caller cancelled, the filter fails and
            // the exception propagates.
            sw.Stop();
            return new TournamentRoundMeasurement(round, sw.ElapsedMilliseconds, TimedOut: true);
        }
        catch (System.Exception) when (!ct.IsCancellationRequested)
        {
            // 서버 에러 — 측정한 시간을 기록하고 outlier 로 표시해요.
            sw.Stop();
            // Server errors are also flagged TimedOut so that Median drops them, but the elapsed
            // time is still kept.
            return new TournamentRoundMeasurement(round, sw.ElapsedMilliseconds, TimedOut: true);
        }
    }

    private static long Median(IReadOnlyList<TournamentRoundMeasurement> rounds)
    {
        // 중앙값은 정상 라운드만으로 계산해요. 모든 라운드가 타임아웃/에러면 0.
        var eligible = rounds
            .Where(r => !r.TimedOut)
            .Select(r => r.ElapsedMs)
            .OrderBy(x => x)
            .ToList();
        if (eligible.Count == 0)
        {
            return 0;
        }
        var mid = eligible.Count / 2;
        if (eligible.Count % 2 == 1)
        {
            return eligible[mid];
        }
        // With an even count the two middle values are averaged. Example: 101 and 104 give 102.5,
        // which Math.Round rounds to even, giving 102.
        return (long)Math.Round((eligible[mid - 1] + eligible[mid]) / 2.0);
    }
}
