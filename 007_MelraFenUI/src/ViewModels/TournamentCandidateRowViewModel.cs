using System.Collections.Generic;
using System.Data;
using System.Globalization;
using MelraFen.Core.Tuning;
using MelraFen.UI.Themes;

namespace MelraFen.UI.ViewModels;

/// <summary>
/// "SQL 대결하기" 창의 <b>판정 행</b> 하나 — 후보 카드(<see cref="CandidateCardViewModel"/>)와
/// <b>위치 기반으로 1:1 대응</b>한다(호출부가 인덱스로 결합).
/// 내부의 <see cref="Entry"/> 는 계산된 판정 결과이고, 이 계층은 거기에 <b>XAML 바인딩용
/// 표시 파생값(문구·색 키·서식 문자열)만 더한다</b> — 판정을 다시 계산하지 않는다.
/// </summary>
public sealed class TournamentCandidateRowViewModel
{
    /// <summary>
    /// 표본 검증행 {행=컬럼 dict} → DataGrid 에 바인딩할 <see cref="DataTable"/>. 모든 행의 키 합집합을
    /// 처음 나온 순서대로 열로 만들고, 없는 키와 null 값은 <see cref="System.DBNull"/> 로 채운다.
    /// </summary>
    private static DataTable BuildSampleTable(IReadOnlyList<IReadOnlyDictionary<string, object?>> rows)
    {
        // Columns are the union of keys across all rows, in first-seen order, so a key missing
        // from the first row still gets a column. Empty input yields a table with no columns and
        // no rows.
        var table = new DataTable();
        var columns = new List<string>();
        foreach (var row in rows)
        {
            foreach (var k in row.Keys)
            {
                // A key seen in several rows is added only once. DataTable would reject a second
                // column with the same name.
                if (!columns.Contains(k)) columns.Add(k);
            }
        }
        foreach (var c in columns) table.Columns.Add(c);
        foreach (var row in rows)
        {
            // The values array follows the order of columns, which is the order the table's
            // columns were added above.
            var values = new object[columns.Count];
            for (int i = 0; i < columns.Count; i++)
                values[i] = row.TryGetValue(columns[i], out var v) ? (object?)(v ?? System.DBNull.Value) : System.DBNull.Value;
            table.Rows.Add(values);
        }
        return table;
    }

    /// <summary>
    /// Caches for the two sample views, filled lazily by their getters.
    /// </summary>
    private DataView? _baselineSampleView;
    private DataView? _candidateSampleView;

    /// <param name="entry">이 행이 표면화하는 판정 결과. 파생값은 전부 여기서 읽는다.</param>
    /// <param name="sourceCard">대응되는 후보 카드(위치 기반 1:1). 표시 이름의 출처.</param>
    /// <param name="capabilities">튜닝 capability.</param>
    public TournamentCandidateRowViewModel(CandidateTournamentEntry entry, CandidateCardViewModel sourceCard,
                                           OracleTuningCapabilities capabilities)
    {
        // Every display property reads Entry or SourceCard, so both must be non-null.
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(sourceCard);
        Entry = entry;
        SourceCard = sourceCard;
        Capabilities = capabilities;
    }

    /// <summary>이 행이 표면화하는 판정 결과 — 파생값의 유일한 출처.</summary>
    public CandidateTournamentEntry Entry { get; }

    /// <summary>위치 대응되는 후보 카드.</summary>
    public CandidateCardViewModel SourceCard { get; }

    /// <summary>튜닝 capability.</summary>
    public OracleTuningCapabilities Capabilities { get; }

    // ---- 랭킹 -------------------------------------------------------------------------

    /// <summary>이 행이 순위 대상인지 — 생존 + (<see cref="FingerprintVerdict.Identical"/> | <see cref="FingerprintVerdict.SameSet"/>).</summary>
    public bool IsRanked => Entry.Alive
        && (Entry.Verification.Verdict == FingerprintVerdict.Identical || Entry.Verification.Verdict == FingerprintVerdict.SameSet);

    /// <summary>순위 — 호출부가 매긴다.</summary>
    public int Rank { get; set; }

    // ---- 표시 파생값(Entry 에서만) --------------------------------------------------------

    /// <summary>후보 이름 — 위치 대응 카드의 표시 라벨.</summary>
    public string Name => SourceCard.DisplayLabel;

    /// <summary>후보 카드의 id 를 그대로 표면화 — 행 클릭이 올바른 카드 문서를 집는다.</summary>
    public Guid CandidateId => SourceCard.Id;

    /// <summary>점수(0..100) — 순위 대상이 아니면 0, 아니면 ImprovementPct(없으면 0)를 0..100 으로 클램프한 값.</summary>
    public double Score
    {
        get
        {
            // Unranked rows score 0 here and show "-" in ScoreText, so a 0 alone does not tell an
            // excluded row from a ranked one.
            if (!IsRanked) return 0;
            // A missing ImprovementPct counts as 0, and the result is clamped. For example, 34.2
            // stays 34.2, 150 becomes 100, and a slower candidate at -12 becomes 0.
            return System.Math.Clamp(Entry.ImprovementPct ?? 0, 0, 100);
        }
    }

    /// <summary>등급 — 순위 대상이 아니면 None, 점수 30 이상 강력추천, 15 이상 추천, 5 이상 보통, 0 초과 미미, 그 외 더 느림.</summary>
    public CandidateGrade Grade
    {
        get
        {
            // Unranked rows return None before any threshold is checked, so a dropped candidate
            // never shows as Worse.
            if (!IsRanked) return CandidateGrade.None;
            var score = Score;
            // Thresholds are inclusive lower bounds on the clamped score: 30 is Strong, 29.9 is
            // Good, 5 is Moderate and 4.9 is Marginal. Worse is reached only at exactly 0, which
            // covers slower, unchanged and unmeasured candidates alike.
            if (score >= 30) return CandidateGrade.Strong;
            if (score >= 15) return CandidateGrade.Good;
            if (score >= 5) return CandidateGrade.Moderate;
            if (score > 0) return CandidateGrade.Marginal;
            return CandidateGrade.Worse;
        }
    }

    /// <summary>
    /// The default arm covers None, so unranked rows read as excluded.
    /// </summary>
    public string GradeLabel => Grade switch
    {
        CandidateGrade.Strong => L.T("Status_SqlTournament_Grade_Strong", "강력추천"),
        CandidateGrade.Good => L.T("Status_SqlTournament_Grade_Good", "추천"),
        CandidateGrade.Moderate => L.T("Status_SqlTournament_Grade_Moderate", "보통"),
        CandidateGrade.Marginal => L.T("Status_SqlTournament_Grade_Marginal", "미미"),
        CandidateGrade.Worse => L.T("Status_SqlTournament_Grade_Worse", "더 느림"),
        _ => L.T("Status_SqlTournament_Grade_None", "제외"),
    };

    /// <summary>등급 색 키(semantic) — 호출부가 리소스 사전에서 브러시를 해석. 강력추천/추천은 성공,
    /// 보통은 경고 글자색, 그 외는 약함.</summary>
    public string GradeBrushKey => Grade switch
    {
        CandidateGrade.Strong or CandidateGrade.Good => "SuccessBrush",
        CandidateGrade.Moderate => "WarnTextBrush",
        _ => "SubtleBrush",
    };

    /// <summary>"강력추천" 여부 — 셀 배경 하이라이트에 쓴다.</summary>
    public bool IsGradeStrong => Grade == CandidateGrade.Strong;

    /// <summary>등급 정렬 키 — 강력추천(1) → 추천(2) → 보통(3) → 미미(4) → 더 느림(5) → 제외(6).</summary>
    public int GradeRank => Grade switch
    {
        CandidateGrade.Strong => 1,
        CandidateGrade.Good => 2,
        CandidateGrade.Moderate => 3,
        CandidateGrade.Marginal => 4,
        CandidateGrade.Worse => 5,
        _ => 6,
    };

    /// <summary>위험 — 자동 생성 후보가 아니면 안전. 자동 후보는 SEL001/LIT001 = 안전,
    /// NOT001/UNI001/RWN001/DTF001 = 의미변경, 그 외 규칙 = 실험적.</summary>
    public CandidateRisk Risk => !SourceCard.IsAuto ? CandidateRisk.Safe : Entry.Candidate.RuleId switch
    {
        "SEL001" or "LIT001" => CandidateRisk.Safe,
        // 의미가 바뀔 수 있는 규칙들은 의미변경 주의로 묶는다.
        "NOT001" or "UNI001" or "RWN001" or "DTF001" => CandidateRisk.Semantic,
        _ => CandidateRisk.Experimental,
    };

    public string RiskLabel => Risk switch
    {
        CandidateRisk.Safe => L.T("Status_SqlTournament_Risk_Safe", "안전"),
        CandidateRisk.Semantic => L.T("Status_SqlTournament_Risk_Semantic", "의미변경"),
        _ => L.T("Status_SqlTournament_Risk_Experimental", "실험적"),
    };

    /// <summary>위험 색 키(semantic) — 안전=성공, 의미변경=경고 글자색, 실험적=오류.</summary>
    public string RiskBrushKey => Risk switch
    {
        CandidateRisk.Safe => "SuccessBrush",
        CandidateRisk.Semantic => "WarnTextBrush",
        _ => "ErrorBrush",
    };

    /// <summary>위험 정렬 키 — 안전(1) → 의미변경(2) → 실험적(3).</summary>
    public int RiskRank => Risk switch
    {
        CandidateRisk.Safe => 1,
        CandidateRisk.Semantic => 2,
        _ => 3,
    };

    /// <summary>지문 판정 배지에 띄우는 짧은 라벨 — 긴 문구가 좁은 셀에서 글자 단위로 줄바꿈되지 않도록
    /// 배지엔 짧은 라벨만 쓴다(<see cref="VerdictText"/> 는 툴팁/상세 패널용 긴 라벨).</summary>
    public string VerdictPillText => Entry.Verification.Verdict switch
    {
        FingerprintVerdict.Identical => L.T("Status_SqlTournament_VerdictPill_Identical", "동일"),
        FingerprintVerdict.SameSet => L.T("Status_SqlTournament_VerdictPill_SameSet", "유사"),
        FingerprintVerdict.Different => L.T("Status_SqlTournament_VerdictPill_Different", "다름"),
        FingerprintVerdict.Inconclusive => L.T("Status_SqlTournament_VerdictPill_Inconclusive", "판정불가"),
        FingerprintVerdict.Skipped => L.T("Status_SqlTournament_VerdictPill_Skipped", "건너뜀"),
        _ => L.T("Status_SqlTournament_VerdictPill_Identical", "동일"),
    };

    /// <summary>"유사"·"건너뜀" 배지는 기울임(Italic)으로 구분한다.</summary>
    public bool VerdictPillItalic => Entry.Verification.Verdict is FingerprintVerdict.SameSet
        or FingerprintVerdict.Skipped;

    /// <summary>판정 배지의 배경 색 키(semantic) — 성공/Warn/Error. 모든 배지엔 글자("동일"…)가 항상 있어
    /// 색만으로 판정을 정하지 않는다(색각 이상 대비).</summary>
    public string VerdictBrushKey => Entry.Verification.Verdict switch
    {
        FingerprintVerdict.Identical or FingerprintVerdict.SameSet => "SuccessBrush",
        FingerprintVerdict.Different => "ErrorBrush",
        FingerprintVerdict.Inconclusive or FingerprintVerdict.Skipped => "WarnTextBrush",
        _ => "SubtleBrush",
    };

    /// <summary>점수 셀 — 순위 대상이면 "N%", 아니면 "-".</summary>
    public string ScoreText => !IsRanked
        ? "-"
        : Score.ToString("0", CultureInfo.InvariantCulture) + "%";

    /// <summary>개선 시간 셀의 색 키(semantic) — 단축(양수)=성공, 악화(음수)=오류, 0/미측정=보조.</summary>
    public string TimeImproveBrushKey => Entry.ImprovementPct is > 0 ? "SuccessBrush" : Entry.ImprovementPct is < 0 ? "ErrorBrush" : "SubtleBrush";

    /// <summary>논리읽기 개선 셀 색 키 — 양수=성공, 음수=오류, 0/미측정=보조.</summary>
    public string LogicalReadsImproveBrushKey => LogicalReadsImprovePct is > 0 ? "SuccessBrush" : LogicalReadsImprovePct is < 0 ? "ErrorBrush" : "SubtleBrush";

    /// <summary>실행 계획 비용 개선 셀 색 키.</summary>
    public string PlanCostImproveBrushKey => PlanCostImprovePct is > 0 ? "SuccessBrush" : PlanCostImprovePct is < 0 ? "ErrorBrush" : "SubtleBrush";

    /// <summary>개선 시간 셀 — "34.2%" 형식(단축 양수 / 악화 음수). 값이 없으면 "-".</summary>
    public string TimeImprovePctText => Entry.ImprovementPct is { } pct
        ? pct.ToString("0.#", CultureInfo.InvariantCulture) + "%"
        : "-";

    /// <summary>응답시간 셀 — 생존 후보면 중앙값 ms, 아니면 "-".</summary>
    public string ResponseMsText => Entry.Alive
        ? Entry.MedianMs.ToString(CultureInfo.InvariantCulture)
        : "-";

    /// <summary>논리읽기 개선 — 현재 항상 null(미측정).</summary>
    public double? LogicalReadsImprovePct => null;

    /// <summary>
    /// Uses the same "0.#" format as TimeImprovePctText, so 12.34 shows as "12.3%" and -5 shows as
    /// "-5%".
    /// </summary>
    public string LogicalReadsImprovePctText => LogicalReadsImprovePct is { } lri
        ? lri.ToString("0.#", CultureInfo.InvariantCulture) + "%"
        : "-";

    /// <summary>실행 계획 비용 개선 — 현재 항상 null(미측정).</summary>
    public double? PlanCostImprovePct => null;

    /// <summary>실행 계획 비용 개선 — 값이 있으면 숫자(0.#%), 없으면 "-".</summary>
    public string PlanCostImprovePctText => PlanCostImprovePct is { } pci
        ? pci.ToString("0.#", CultureInfo.InvariantCulture) + "%"
        : "-";

    /// <summary>후보 쪽 수집 실패 한 줄 — 대안 측정 실패(<c>Alive == false</c>)일 때만 채운다(그 외엔 빈 문자열).</summary>
    public bool ShowCandidateFailure => !Entry.Alive;

    /// <summary>
    /// Only non-alive candidates get text. A null FailureReason falls back to the no-reason label,
    /// so the placeholder is never left empty.
    /// </summary>
    public string CandidateFailureText => Entry.Alive
        ? string.Empty
        : L.F("Status_SqlTournament_CandidateFailure", "대안(after) SQL 이 검증 단계에서 실패해 측정(계측)을 건너뛰었어요 — {0}", new object[] { Entry.FailureReason ?? L.T("Status_SqlTournament_NoReason", "사유 없음") });

    /// <summary>
    /// Inconclusive and Skipped both take their reason from InconclusiveReason. The default arm is
    /// reached only by verdict values not listed here.
    /// </summary>
    public string VerdictText => Entry.Verification.Verdict switch
    {
        FingerprintVerdict.Identical => L.T("Status_SqlTournament_Verdict_Identical", "동일 (Identical) — 결과가 완전히 같아요"),
        FingerprintVerdict.SameSet => L.T("Status_SqlTournament_Verdict_SameSet", "집합 동일 (SameSet) — 순서만 다르고 내용은 같아요"),
        FingerprintVerdict.Different => L.T("Status_SqlTournament_Verdict_Different", "다름 (Different) — 결과가 달라요"),
        FingerprintVerdict.Inconclusive => L.F("Status_SqlTournament_Verdict_Inconclusive", "판정 불가 (Inconclusive) — {0}", new object[] { Entry.Verification.InconclusiveReason ?? L.T("Status_SqlTournament_NoReason", "사유 없음") }),
        FingerprintVerdict.Skipped => L.F("Status_SqlTournament_Verdict_Skipped", "생략됨 (Skipped) — {0}", new object[] { Entry.Verification.InconclusiveReason ?? L.T("Status_SqlTournament_NoReason", "사유 없음") }),
        _ => L.T("Status_SqlTournament_Verdict_NotRun", "실행 전"),
    };

    /// <summary>기준·대안의 <c>RowCount</c> 일치 여부 — 계산된 결과를 읽기만 한다.</summary>
    public bool RowCountMatch => Entry.Verification.Baseline.RowCount == Entry.Verification.Candidate.RowCount;

    /// <summary>기준 쪽 행 수.</summary>
    public int RowCountBefore => Entry.Verification.Baseline.RowCount;

    /// <summary>
    /// Row counts can match while contents differ. The hash fields below are what tell the contents
    /// apart.
    /// </summary>
    public int RowCountAfter => Entry.Verification.Candidate.RowCount;

    /// <summary>행 수 일치 여부 한 줄 — "행 수 — 기준(before) N / 대안(after) M  (일치|불일치)".</summary>
    public string RowCountMatchText => L.F("Status_SqlTournament_RowCount", "행 수 — 기준(before) {0} / 대안(after) {1}  ({2})", new object[] { RowCountBefore, RowCountAfter, RowCountMatch ? L.T("Status_SqlTournament_Match", "일치") : L.T("Status_SqlTournament_Mismatch", "불일치") });

    /// <summary>일치/불일치 접미 문구를 한 곳에서 만든다.</summary>
    public string MatchSuffixText(bool match) => match ? L.T("Status_SqlTournament_Match", "일치") : L.T("Status_SqlTournament_Mismatch", "불일치");

    /// <summary>순서 포함 지문의 일치 문구.</summary>
    public string OrderedHashMatchSuffixText => MatchSuffixText(OrderedHashMatch);

    /// <summary>집합(순서 무시) 지문의 일치 문구 — 집합 지문 미검증(<see cref="UnorderedAvailable"/>==false)이면
    /// 빈 문자열(사유는 <see cref="UnorderedUnavailableReason"/> 가 알린다).</summary>
    public string UnorderedHashMatchSuffixText => UnorderedAvailable ? MatchSuffixText(UnorderedHashMatch) : string.Empty;

    // ---- 지문 근거(행 수 / 순서 지문 / 집합 지문 / 차이 요약 / 샘플 행) 표시용 파생값 ----
    // 전부 Verification 에서 읽기만 한다.

    /// <summary>순서 있는 지문(OrderedHash)이 기준·대안 양쪽에 같은지.</summary>
    public bool OrderedHashMatch => string.Equals(Entry.Verification.Baseline.OrderedHash, Entry.Verification.Candidate.OrderedHash, StringComparison.Ordinal);

    /// <summary>OrderedHash 기준(before) 앞 16자(없으면 "-").</summary>
    public string OrderedHashBeforeShort => ShortHash(Entry.Verification.Baseline.OrderedHash);

    /// <summary>OrderedHash 대안(after) 앞 16자(없으면 "-").</summary>
    public string OrderedHashAfterShort => ShortHash(Entry.Verification.Candidate.OrderedHash);

    /// <summary>UnorderedHash 가 기준·대안 양쪽 모두 계산됐는지.</summary>
    public bool UnorderedAvailable => Entry.Verification.Baseline.UnorderedAvailable && Entry.Verification.Candidate.UnorderedAvailable;

    /// <summary>미검증 사유 — 기준 쪽, 없으면 대안 쪽 사유, 둘 다 없으면 "표본만 비교함".</summary>
    public string UnorderedUnavailableReason => Entry.Verification.Baseline.UnorderedSkippedReason ?? Entry.Verification.Candidate.UnorderedSkippedReason ?? L.T("Status_SqlTournament_UnorderedSampleOnlyReason", "표본만 비교함");

    /// <summary>UnorderedHash 기준(before) — 미검증이면 "-", 아니면 앞 16자.</summary>
    public string UnorderedHashBeforeShort => UnorderedAvailable
        ? ShortHash(Entry.Verification.Baseline.UnorderedHash)
        : "-";

    /// <summary>UnorderedHash 대안(after) — 미검증이면 "-", 아니면 앞 16자.</summary>
    public string UnorderedHashAfterShort => UnorderedAvailable
        ? ShortHash(Entry.Verification.Candidate.UnorderedHash)
        : "-";

    /// <summary>집합 지문이 기준·대안 양쪽에 같은지 — 미검증이면 false.</summary>
    public bool UnorderedHashMatch => UnorderedAvailable && string.Equals(Entry.Verification.Baseline.UnorderedHash, Entry.Verification.Candidate.UnorderedHash, StringComparison.Ordinal);

    /// <summary>"다름" 판정일 때만 차이 요약 블록을 보여준다.</summary>
    public bool ShowDiffBlock => Entry.Verification.Verdict is FingerprintVerdict.Different;

    /// <summary>차이 요약 한 줄 — <see cref="FingerprintDiffSummarizer.Summarize"/> 결과와 표본 행 수로 만든다.
    /// <see cref="ShowDiffBlock"/> 가 false 면 빈 문자열.</summary>
    public string DiffSummaryText
    {
        get
        {
            // The diff block and everything built for it exist only for the Different verdict.
            // Every other verdict gets an empty string.
            if (!ShowDiffBlock) return string.Empty;
            // Both counts are limited to the sample rows. The message also passes both sample
            // sizes, so the reader sees the scope, e.g. 3 and 1 within samples of 50/50.
            var (baselineOnly, candidateOnly) = FingerprintDiffSummarizer.Summarize(Entry.Verification);
            return L.F("Status_SqlTournament_DiffSummary",
                "기준(before)에만 있음(표본 기준) {0}건 / 대안(after)에만 있음(표본 기준) {1}건 — 표본 {2}/{3}건 안에서의 차이예요(전체 차이가 아니에요).",
                new object[]
                {
                    baselineOnly,
                    candidateOnly,
                    Entry.Verification.Baseline.SampleRows.Count,
                    Entry.Verification.Candidate.SampleRows.Count,
                });
        }
    }

    /// <summary>
    /// For display only. A 64-character digest shows its first 16 characters, a shorter string
    /// shows whole, and null or empty shows "-". The match flags compare full strings, so two
    /// hashes with the same prefix can still read as a mismatch.
    /// </summary>
    private static string ShortHash(string? hash)
        => string.IsNullOrEmpty(hash) ? "-" : (hash.Length <= 16 ? hash : hash[..16]);

    /// <summary>기준(before) 샘플 행 뷰 — <see cref="ShowDiffBlock"/> 일 때만 만들어 인스턴스에 캐시한다.</summary>
    public DataView? BaselineSampleView
    {
        get
        {
            // This check runs before the cache, so a row whose verdict is not Different never
            // builds a table and the grid gets null.
            if (!ShowDiffBlock) return null;
            // The table is built once per instance on first read and reused, so repeated bindings
            // don't rebuild it.
            return _baselineSampleView
                ?? (_baselineSampleView = BuildSampleTable(Entry.Verification.Baseline.SampleRows).DefaultView);
        }
    }

    /// <summary>대안(after) 샘플 행 뷰 — <see cref="ShowDiffBlock"/> 일 때만 만들어 인스턴스에 캐시한다.</summary>
    public DataView? CandidateSampleView
    {
        get
        {
            // Same rule as the baseline view: the table exists only for Different, and it is built
            // once and cached.
            if (!ShowDiffBlock) return null;
            return _candidateSampleView
                ?? (_candidateSampleView = BuildSampleTable(Entry.Verification.Candidate.SampleRows).DefaultView);
        }
    }
}
