/*
 * Races alternative SQL rewrites against a baseline query over an Oracle session and groups the
 * outcome for display. Candidate cards come from the generation service or are added by hand. The
 * card collection's change events keep the count and badge properties notified as cards are added,
 * removed or toggled. RunTournamentAsync probes session capabilities first, hands only included
 * cards to the tournament service, then sorts each returned entry into ranked, rejected or failed
 * lists by its index-matched card and lists excluded cards as skipped. Derived display properties
 * are re-announced in batches through RaiseResultChanged and RaiseCandidateCountsChanged, and
 * separate helpers check for and build the sample tables the example SQL expects.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelraFen.Core.Connection;
using MelraFen.Core.Tuning;

namespace MelraFen.UI.ViewModels
{
    /// <summary>
    /// Owns the card collection and the four result collections; only its own methods fill the
    /// result collections, clearing them together at the start of each accepted run.
    /// </summary>
    public sealed class SqlTournamentViewModel : ObservableObject
    {
        /// <summary>
        /// Session shared by the sample-table helpers, the capability probe and the tournament run;
        /// nothing here opens or disposes it.
        /// </summary>
        private readonly IOracleSession _session;
        /// <summary>
        /// Used in run order: capabilities are probed first, then the tournament runs; the
        /// generation service is used only by GenerateCandidates.
        /// </summary>
        private readonly ISqlTournamentService _tournamentService;
        private readonly IOracleTuningCapabilityService _capabilityService;
        private readonly ICandidateGenerationService _candidateGenerationService;
        private bool _isRunning;
        private int _progressDone;
        private int _progressTotal;
        /// <summary>
        /// Last probe result, replaced on every run that reaches the probe and kept after a
        /// cancelled or failed run.
        /// </summary>
        private OracleTuningCapabilities? _capabilities;
        private TournamentCandidateRowViewModel? _selectedCandidate;
        private bool _hasGeneratedOnce;   // 한 번이라도 생성했으면 true → "후보 다시 생성" 툴팁 표시
        private int _manualCandidateSeq;  // 직접 추가한 후보 카드에 붙일 순번
        private Guid? _previousTopCandidateId;  // TopCandidateChanged 비교 기준 - 1위 변경시에만 발행
        private string _beforeSql = string.Empty;
        private string _progressText = string.Empty;
        private string _statusText = string.Empty;

        /// <summary>후보 카드 목록. 자동 생성(IsAuto) + 수동(IsAuto=false).</summary>
        public ObservableCollection<CandidateCardViewModel> CandidateCards { get; } = new();

        /// <summary>
        /// Filled only by RunTournamentAsync and re-sorted there so index 0 has the fastest median;
        /// RecommendHeadlineText and the top-candidate event read that index.
        /// </summary>
        public ObservableCollection<TournamentCandidateRowViewModel> RankedCandidates { get; } = new();
        /// <summary>
        /// Rows whose entry stayed Alive but was not ranked.
        /// </summary>
        public ObservableCollection<TournamentCandidateRowViewModel> RejectedCandidates { get; } = new();
        /// <summary>
        /// Rows whose entry is not Alive.
        /// </summary>
        public ObservableCollection<TournamentCandidateRowViewModel> FailedCandidates { get; } = new();
        /// <summary>
        /// Cards left unchecked when the run started, each with a reason.
        /// </summary>
        public ObservableCollection<SkippedCandidateRowViewModel> SkippedCandidates { get; } = new();

        public SqlTournamentViewModel(
            IOracleSession session,
            ISqlTournamentService tournamentService,
            IOracleTuningCapabilityService capabilityService,
            ICandidateGenerationService candidateGenerationService)
        {
            // Each dependency is required, so a null fails construction at once rather than at
            // first use.
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _tournamentService = tournamentService ?? throw new ArgumentNullException(nameof(tournamentService));
            _capabilityService = capabilityService ?? throw new ArgumentNullException(nameof(capabilityService));
            _candidateGenerationService = candidateGenerationService ?? throw new ArgumentNullException(nameof(candidateGenerationService));
            // Subscribing here lets every card added later, by generation or by hand, get its
            // IsIncluded watcher through OnCandidateCardsChanged.
            CandidateCards.CollectionChanged += OnCandidateCardsChanged;
        }

        /// <summary>
        /// 1위 후보가 바뀔 때 발행한다.
        /// 같은 후보로 다시 실행해서 1위가 그대로면 발행하지 않는다.
        /// </summary>
        public event EventHandler<TournamentCandidateRowViewModel?>? TopCandidateChanged;

        /// <summary>
        /// Read at call time by GenerateCandidates and RunTournamentAsync; changing it does not
        /// clear existing cards or results.
        /// </summary>
        public string BeforeSql
        {
            get => _beforeSql;
            set => SetProperty(ref _beforeSql, value);
        }

        public bool IsRunning
        {
            get => _isRunning;
            private set
            {
                // SetProperty returns false when the value is unchanged, so the alias notification
                // fires only on a real transition.
                if (!SetProperty(ref _isRunning, value)) return;
                OnPropertyChanged(nameof(IsExecuting));
            }
        }

        /// <summary>
        /// Alias of IsRunning with no field of its own, which is why IsRunning's setter raises it.
        /// </summary>
        public bool IsExecuting => IsRunning;

        /// <summary>
        /// Written by the progress callback and reset to zero at run start and on cancellation.
        /// </summary>
        public int ProgressDone
        {
            get => _progressDone;
            private set => SetProperty(ref _progressDone, value);
        }

        public int ProgressTotal
        {
            get => _progressTotal;
            private set => SetProperty(ref _progressTotal, value);
        }

        public string ProgressText
        {
            get => _progressText;
            private set => SetProperty(ref _progressText, value);
        }

        /// <summary>
        /// Holds the latest message from generation, the run guard or the run outcome; each step
        /// overwrites it.
        /// </summary>
        public string StatusText
        {
            get => _statusText;
            private set => SetProperty(ref _statusText, value);
        }

        /// <summary>
        /// Set only by the general catch in RunTournamentAsync and cleared at the start of each
        /// accepted run or by ClearLastException; it raises no change notification, so readers
        /// check it after awaiting the run.
        /// </summary>
        public Exception? LastException { get; private set; }

        public void ClearLastException() => LastException = null;

        /// <summary>
        /// Raises nothing itself; HasResult, ReportText and the baseline texts learn of it through
        /// RaiseResultChanged.
        /// </summary>
        public SqlTournamentResult? LastResult { get; private set; }

        public OracleTuningCapabilities? Capabilities
        {
            get => _capabilities;
            private set
            {
                // Only these three texts are raised here; the capability flags further down are
                // raised by RaiseResultChanged.
                if (!SetProperty(ref _capabilities, value)) return;
                OnPropertyChanged(nameof(HasCapabilities));
                OnPropertyChanged(nameof(CapabilitySummaryText));
                OnPropertyChanged(nameof(CapabilityDegradationsTooltip));
            }
        }

        public bool HasCapabilities => Capabilities != null;

        /// <summary>
        /// These flags have no setters, so they change on screen only when RaiseResultChanged or
        /// RaiseCandidateCountsChanged announces them.
        /// </summary>
        public bool HasResult => LastResult != null;
        public bool HasRankedCandidates => RankedCandidates.Count > 0;
        public bool HasRejectedCandidates => RejectedCandidates.Count > 0;
        public bool HasFailedCandidates => FailedCandidates.Count > 0;
        public bool HasSkippedCandidates => SkippedCandidates.Count > 0;
        public bool HasCandidateCards => CandidateCards.Count > 0;

        /// <summary>"X건만 포함" 계산 - IsIncluded=true인 후보 수.</summary>
        public int IncludedCandidateCount => CandidateCards.Count(c => c.IsIncluded);

        public int TotalCandidateCount => CandidateCards.Count;

        /// <summary>
        /// With five cards of which three are included, this formats 3 and 5 into the localized
        /// pattern.
        /// </summary>
        public string CandidateCountBadgeText =>
            Themes.L.F("Win_SqlTournament_CandidateCountBadge", "포함됨 {0} / 전체 {1}", IncludedCandidateCount, TotalCandidateCount);

        /// <summary>자동 후보 생성 버튼 툴팁 - 한 번 이상 생성한 뒤("다시 생성")에만 안내성 툴팁을 붙인다.</summary>
        public string GenerateCandidatesButtonTooltip
        {
            get => _hasGeneratedOnce
                ? Themes.L.T("Win_SqlTournament_RegenerateCandidatesTooltip", "다시 생성 — 기존 카드는 지우지 않고 새로 찾은 규칙만 추가해요")
                : string.Empty;
        }

        /// <summary>
        /// Set to null at run start and to the top-ranked row at the end of a successful run; the
        /// public setter also lets the view change it.
        /// </summary>
        public TournamentCandidateRowViewModel? SelectedCandidate
        {
            get => _selectedCandidate;
            set => SetProperty(ref _selectedCandidate, value);
        }

        /// <summary>능력 배너 본문 - Capabilities==null이면 "".</summary>
        public string CapabilitySummaryText
        {
            get
            {
                var c = Capabilities;
                if (c == null) return string.Empty;
                // Each tier becomes a label through PlanLabel, RuntimeLabel and DictLabel, which
                // fall back to a default label for unlisted tiers.
                var summary = Themes.L.F("Status_SqlTournament_CapabilitySummary",
                    "실행계획: {0} · 세션통계: {1} · 딕셔너리: {2}",
                    PlanLabel(c.Plan), RuntimeLabel(c.Runtime), DictLabel(c.Dictionary));
                // With two degradations the suffix shows the count 2, and the full list is left to
                // CapabilityDegradationsTooltip.
                return c.Degradations.Count > 0
                    ? summary + Themes.L.F("Status_SqlTournament_CapabilityDegradationsSuffix", "  (제한사항 {0}건 — 툴팁 참고)", c.Degradations.Count)
                    : summary;
            }
        }

        /// <summary>배너 툴팁 - Degradations를 줄바꿈으로 합친 문자열.</summary>
        public string CapabilityDegradationsTooltip
        {
            get
            {
                var c = Capabilities;
                return (c != null && c.Degradations.Count > 0) ? string.Join("\n", c.Degradations) : string.Empty;
            }
        }

        // ---- 기준(before) 지표 히어로 바인딩용 ---------------------------------------

        /// <summary>
        /// 기준 히어로의 Visibility 바인딩용 - 결과에 후보 항목이 하나 이상 있을 때만 true.
        /// </summary>
        public bool HasBaselineMetrics
            => LastResult is { Candidates: { Count: > 0 } };

        /// <summary>기준 중앙 실행시간 - 결과가 없으면 "-".</summary>
        public string BaselineMedianMsText
            => LastResult != null ? LastResult.BaselineMedianMs.ToString() : "-";

        /// <summary>
        /// 기준 행 수 - 첫 후보 항목의 검증 결과에서 읽는다. 결과가 없으면 "-".
        /// </summary>
        public string BaselineRowCountText
            => (LastResult != null && LastResult.Candidates != null && LastResult.Candidates.Count > 0)
                ? LastResult.Candidates[0].Verification.Baseline.RowCount.ToString()
                : "-";

        /// <summary>논리 읽기 불가 표시 - 세션 통계를 전혀 쓸 수 없을 때 true.</summary>
        public bool ShowLogicalReadsUnavailable
            => Capabilities != null
               && Capabilities.Runtime == RuntimeCapabilityTier.TimingOnly;

        /// <summary>플랜 비용 실측 불가 표시 - DBMS_XPLAN을 쓸 수 없을 때 true.</summary>
        public bool ShowPlanCostUnavailable
            => Capabilities != null && Capabilities.Plan != PlanCapabilityTier.DbmsXplan;

        /// <summary>예상치 전용 모드 판단 - PLAN_TABLE 예상치만 가능할 때 true.</summary>
        public bool PlanEstimateOnly
            => Capabilities != null && Capabilities.Plan == PlanCapabilityTier.PlanTable;

        /// <summary>플랜 비용을 실측할 수 없는 이유 문구.</summary>
        public string PlanCostUnavailableReasonText
            => Capabilities?.Plan == PlanCapabilityTier.PlanTable
                ? Themes.L.T("Status_SqlTournament_Cap_PlanEstimateOnly", "예상치만 가능해요 — 실측 통계는 DBMS_XPLAN 권한이 필요해요")
                : Themes.L.T("Status_SqlTournament_Cap_NoPlan", "실행계획을 읽을 수 없어요(PLAN_TABLE도 안 돼요)");

        /// <summary>
        /// Counts are read at call time, so these headers update only when RaiseResultChanged
        /// announces them.
        /// </summary>
        public string RejectedExpanderHeaderText
            => Themes.L.F("Win_SqlTournament_Expander_RejectedHeader", "결과 불일치 후보 ({0})", RejectedCandidates.Count);

        public string FailedExpanderHeaderText
            => Themes.L.F("Win_SqlTournament_Expander_FailedHeader", "실행 실패 후보 ({0})", FailedCandidates.Count);

        public string SkippedExpanderHeaderText
            => Themes.L.F("Win_SqlTournament_Expander_SkippedHeader", "건너뛴 후보 ({0})", SkippedCandidates.Count);

        /// <summary>추천 헤드라인 - 1위 후보의 등급/이름/개선율, 1위가 없으면 안내 문구.</summary>
        public string RecommendHeadlineText
            => RankedCandidates.Count > 0
                ? Themes.L.F("Win_SqlTournament_RecommendHeadline", "{0} 추천 — {1} (개선 {2})",
                    RankedCandidates[0].GradeLabel, RankedCandidates[0].Name, RankedCandidates[0].ScoreText)
                : Themes.L.T("Win_SqlTournament_RecommendNone", "추천할 후보가 없어요 — 결과가 같으면서 더 빠른 후보가 없었어요.");

        /// <summary>결과 보고서 텍스트 - 결과가 없으면 "".</summary>
        public string ReportText
            => LastResult != null ? SqlTournamentReport.FormatTournament(LastResult) : string.Empty;

        /// <summary>예시 SQL 표본 카탈로그(SqlTournamentSampleCatalog.All).</summary>
        public IReadOnlyList<SqlTournamentSampleExample> SampleExamples => SqlTournamentSampleCatalog.All;

        /// <summary>
        /// 예제 SQL이 가정하는 표(ot_orders·ot_bad_cust)가 현재 세션 계정에 준비돼 있는지 확인 -
        /// USER_TABLES(= 이 세션 계정 소유 표)에서 표본 표 수를 세는 단일 쿼리로 판정한다.
        /// 표를 만들지는 않는다 - 생성은 <see cref="CreateSampleTablesAsync"/>가 맡는다.
        /// </summary>
        public async Task<bool> ProbeSampleTablesExistAsync(CancellationToken ct)
        {
            // 읽기 전용 판정이라 트랜잭션 없이 반복 SELECT해도 안전
            var probe = await _session.ExecuteAsync(
                "SELECT COUNT(*) AS CNT FROM USER_TABLES WHERE TABLE_NAME IN ('OT_ORDERS','OT_BAD_CUST')",
                ct).ConfigureAwait(false);
            // A failed query, missing data or an empty result all count as not ready rather than
            // throwing.
            if (!probe.IsSuccess || probe.Data == null || probe.Data.Rows.Count == 0) return false;

            // TABLE_NAME is unique within USER_TABLES and the IN list names two tables, so found
            // is 0, 1 or 2.
            var found = Convert.ToInt32(probe.Data.Rows[0][0]);
            // The IN list is fixed text while the threshold comes from the catalog; for example,
            // if only OT_ORDERS exists, found is 1, which passes only when the catalog requires at
            // most one name.
            return found >= SqlTournamentSampleCatalog.RequiredTableNames.Count;
        }

        /// <summary>
        /// 표본 표(ot_orders 15000건/ot_bad_cust 25건)와 인덱스를 만들고 통계를 수집한다. 표가 이미 있으면(-955) 건너뛰고,
        /// 데이터는 표가 비어 있을 때만 넣으며, 인덱스가 이미 있으면(-955, -1408) 건너뛰어 여러 번 호출해도 안전하다.
        /// 표 만들기+COMMIT을 하나의 ExecutePlSqlAsync 호출로 처리해 호출처가 표1·표2·인덱스 4개를 따로 트랜잭션 관리하지 않도록 한다.
        /// </summary>
        public async Task CreateSampleTablesAsync(CancellationToken ct)
        {
            // Nested blocks each swallow only the listed SQLCODEs and re-raise the rest, so any
            // other error aborts the whole block and comes back as a failed result. The orders
            // insert cross joins 300 by 50 dual rows for 15000 rows, giving cust_no 2500 values
            // from 100000 to 102499 and a NULL status on every tenth row. The 25 bad customers,
            // 100000 plus 97 times 1 to 25, span 100097 to 102425 and so all occur in orders.
            // COMMIT precedes the index DDL, and statistics are gathered last, cascading to the
            // new indexes.
            var (result, _) = await _session.ExecutePlSqlAsync(
                "BEGIN\n" +
                "  BEGIN\n" +
                "    EXECUTE IMMEDIATE 'CREATE TABLE ot_orders (\n" +
                "      order_id  NUMBER        NOT NULL,\n" +
                "      cust_no   VARCHAR2(20)  NOT NULL,\n" +
                "      order_dt  DATE          NOT NULL,\n" +
                "      status    VARCHAR2(10),\n" +
                "      amount    NUMBER(12,2),\n" +
                "      memo      VARCHAR2(200),\n" +
                "      pad       VARCHAR2(400)\n" +
                "    )';\n" +
                "  EXCEPTION WHEN OTHERS THEN\n" +
                "    IF SQLCODE != -955 THEN RAISE; END IF;\n" +
                "  END;\n" +
                "\n" +
                "  BEGIN\n" +
                "    EXECUTE IMMEDIATE 'CREATE TABLE ot_bad_cust (\n" +
                "      cust_no VARCHAR2(20) NOT NULL,\n" +
                "      use_yn  VARCHAR2(1)\n" +
                "    )';\n" +
                "  EXCEPTION WHEN OTHERS THEN\n" +
                "    IF SQLCODE != -955 THEN RAISE; END IF;\n" +
                "  END;\n" +
                "\n" +
                "  DECLARE\n" +
                "    v_cnt NUMBER;\n" +
                "  BEGIN\n" +
                "    SELECT COUNT(*) INTO v_cnt FROM ot_orders WHERE ROWNUM = 1;\n" +
                "    IF v_cnt = 0 THEN\n" +
                "      INSERT INTO ot_orders (order_id, cust_no, order_dt, status, amount, memo, pad)\n" +
                "      SELECT ROWNUM,\n" +
                "             TO_CHAR(100000 + MOD(ROWNUM, 2500)),\n" +
                "             DATE '2023-01-01' + MOD(ROWNUM, 1095),\n" +
                "             CASE MOD(ROWNUM, 10) WHEN 0 THEN NULL ELSE 'A' END,\n" +
                "             ROUND(DBMS_RANDOM.VALUE(1000, 900000), 2),\n" +
                "             '주문 메모 ' || ROWNUM,\n" +
                "             RPAD('X', 380, 'X')\n" +
                "        FROM (SELECT 1 FROM dual CONNECT BY LEVEL <= 300),\n" +
                "             (SELECT 1 FROM dual CONNECT BY LEVEL <= 50);\n" +
                "    END IF;\n" +
                "  END;\n" +
                "\n" +
                "  DECLARE\n" +
                "    v_cnt NUMBER;\n" +
                "  BEGIN\n" +
                "    SELECT COUNT(*) INTO v_cnt FROM ot_bad_cust WHERE ROWNUM = 1;\n" +
                "    IF v_cnt = 0 THEN\n" +
                "      INSERT INTO ot_bad_cust (cust_no, use_yn)\n" +
                "      SELECT TO_CHAR(100000 + (ROWNUM * 97)), 'Y'\n" +
                "        FROM (SELECT 1 FROM dual CONNECT BY LEVEL <= 25);\n" +
                "    END IF;\n" +
                "  END;\n" +
                "\n" +
                "  COMMIT;\n" +
                "\n" +
                "  BEGIN\n" +
                "    EXECUTE IMMEDIATE 'CREATE INDEX ix_ord_dt ON ot_orders (order_dt)';\n" +
                "  EXCEPTION WHEN OTHERS THEN\n" +
                "    IF SQLCODE NOT IN (-955, -1408) THEN RAISE; END IF;\n" +
                "  END;\n" +
                "\n" +
                "  BEGIN\n" +
                "    EXECUTE IMMEDIATE 'CREATE INDEX ix_ord_cust ON ot_orders (cust_no)';\n" +
                "  EXCEPTION WHEN OTHERS THEN\n" +
                "    IF SQLCODE NOT IN (-955, -1408) THEN RAISE; END IF;\n" +
                "  END;\n" +
                "\n" +
                "  BEGIN\n" +
                "    EXECUTE IMMEDIATE 'CREATE INDEX ix_ord_status ON ot_orders (status)';\n" +
                "  EXCEPTION WHEN OTHERS THEN\n" +
                "    IF SQLCODE NOT IN (-955, -1408) THEN RAISE; END IF;\n" +
                "  END;\n" +
                "\n" +
                "  BEGIN\n" +
                "    EXECUTE IMMEDIATE 'CREATE INDEX ix_bad_cust ON ot_bad_cust (cust_no)';\n" +
                "  EXCEPTION WHEN OTHERS THEN\n" +
                "    IF SQLCODE NOT IN (-955, -1408) THEN RAISE; END IF;\n" +
                "  END;\n" +
                "\n" +
                "  DBMS_STATS.GATHER_TABLE_STATS(USER, 'OT_ORDERS', cascade => TRUE);\n" +
                "  DBMS_STATS.GATHER_TABLE_STATS(USER, 'OT_BAD_CUST', cascade => TRUE);\n" +
                "END;",
                ct).ConfigureAwait(false);

            // The tuple's second value is discarded; a failure becomes an exception carrying the
            // session's error text, or a fixed message when that is null.
            if (!result.IsSuccess)
            {
                throw new InvalidOperationException(result.ErrorMessage ?? "예제 참조 표 생성에 실패했어요.");
            }
        }

        private void OnCandidateCardsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // NewItems is set for Add and Insert and OldItems for Remove; a Replace carries both,
            // so a swapped card moves the handler from the old card to the new one.
            if (e.NewItems != null)
            {
                foreach (CandidateCardViewModel c in e.NewItems)
                {
                    c.PropertyChanged += OnCandidateCardPropertyChanged;
                }
            }
            if (e.OldItems != null)
            {
                foreach (CandidateCardViewModel c in e.OldItems)
                {
                    c.PropertyChanged -= OnCandidateCardPropertyChanged;
                }
            }

            // Any add or remove changes the totals, so they are re-announced even when no
            // IsIncluded toggle happened.
            RaiseCandidateCountsChanged();
        }

        /// <summary>카드의 IsIncluded 체크가 바뀔 때도 포함됨 카운트/배지를 다시 알린다.</summary>
        private void OnCandidateCardPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Other card property changes, such as IsExpanded, leave the counts alone and are
            // ignored.
            if (e.PropertyName == nameof(CandidateCardViewModel.IsIncluded))
            {
                RaiseCandidateCountsChanged();
            }
        }

        /// <summary>
        /// Groups every property derived from CandidateCards so the badge, totals and card-list
        /// visibility stay in step.
        /// </summary>
        private void RaiseCandidateCountsChanged()
        {
            OnPropertyChanged(nameof(IncludedCandidateCount));
            OnPropertyChanged(nameof(TotalCandidateCount));
            OnPropertyChanged(nameof(CandidateCountBadgeText));
            OnPropertyChanged(nameof(HasCandidateCards));
        }

        /// <summary>
        /// 자동 후보 생성 - <see cref="ICandidateGenerationService"/>가 돌려준 후보 중 같은 RuleId의 자동 카드가 아직 없는 것만
        /// 카드로 추가한다. 이미 같은 RuleId 카드가 있으면 건너뛴다(기존 카드를 덮어쓰지 않고 보존).
        /// </summary>
        public void GenerateCandidates()
        {
            // 버튼 툴팁 문구 전환("후보 다시 생성")은 첫 클릭 후에만 보이게 갱신
            _hasGeneratedOnce = true;
            OnPropertyChanged(nameof(GenerateCandidatesButtonTooltip));

            // Only automatic cards are checked, so a manual card never blocks a generated one;
            // ordinal comparison treats rule ids that differ in case as different.
            var existingRuleIds = new HashSet<string>(
                CandidateCards.Where(c => c.IsAuto).Select(c => c.Candidate.RuleId),
                StringComparer.Ordinal);

            // New default options on each call; BeforeSql is passed as it is, even when empty.
            var generated = _candidateGenerationService.Generate(BeforeSql, new CandidateGenerationOptions());

            int added = 0;
            foreach (var candidate in generated)
            {
                // Adding each id after its card also drops repeats within one batch: with existing
                // auto rules A and B and generated A, C, C, only one C card is added and added
                // ends at 1.
                if (existingRuleIds.Contains(candidate.RuleId)) continue;

                // Each Add raises CollectionChanged, which subscribes the card and re-announces
                // the counts.
                CandidateCards.Add(new CandidateCardViewModel(candidate, isAuto: true, manualDisplayLabel: null));
                existingRuleIds.Add(candidate.RuleId);
                added++;
            }

            // The no-candidates message also appears when every generated rule already had a card,
            // since only added is checked.
            StatusText = added > 0
                ? Themes.L.F("Status_SqlTournament_CandidatesGenerated", "자동 생성 후보 {0}건을 추가했어요.", added)
                : Themes.L.T("Status_SqlTournament_NoAutoCandidates", "자동으로 만들 수 있는 대체 SQL 후보가 없어요 — 감지된 패턴이 전부 서술형 권고(인덱스 생성·구조 변경 제안)라 자동 대체 쿼리로 바꿀 수 없었어요. 직접 후보 추가 버튼으로 직접 작성해 보세요.");
        }

        /// <summary>
        /// "+ 직접 후보 추가" - 빈 후보로 "직접 입력 #N" 라벨의 CandidateCardViewModel을 만들어 맨 앞(Insert(0))에 붙이고 IsExpanded=true로 연다.
        /// </summary>
        public CandidateCardViewModel AddManualCandidate()
        {
            // Incremented before use and never reset, so the first manual card is #1 and numbers
            // freed by RemoveCandidate are not reused.
            _manualCandidateSeq++;
            // Every text field of the candidate starts empty with Warning severity; the card's
            // visible name comes from manualDisplayLabel.
            var manual = new CandidateCardViewModel(
                new SqlCandidate(
                    string.Empty,
                    "",
                    "",
                    MelraFen.Core.Optimization.HintSeverity.Warning,
                    "",
                    "",
                    null,
                    "",
                    null),
                isAuto: false,
                manualDisplayLabel: Themes.L.F("Win_SqlTournament_ManualCandidateDefaultLabel", "직접 입력 #{0}", _manualCandidateSeq))
            {
                IsExpanded = true,
            };

            // Inserting at index 0 puts the newest manual card first and still triggers the
            // handler subscription.
            CandidateCards.Insert(0, manual);
            return manual;
        }

        /// <summary>카드 제거 - 컬렉션에서 뺀다. "+ 직접 후보 추가"의 짝 - 잘못 추가한 카드를 되돌린다.</summary>
        public void RemoveCandidate(CandidateCardViewModel card)
        {
            // A null card is ignored; a card not in the collection makes Remove return false with
            // no change.
            if (card == null) return;
            CandidateCards.Remove(card);
        }

        /// <summary>
        /// 후보 카드 목록(CandidateCards)에서 포함=true(IsIncluded)인 카드만 골라 실행하고,
        /// 결과는 RankedCandidates/RejectedCandidates/FailedCandidates 컬렉션에 나눠 담는다.
        /// 각 카드는 ToRunCandidate()로 실행용 후보가 된다. 포함=false 카드는 실행하지 않고
        /// 사유와 함께 SkippedCandidates에 담는다.
        /// </summary>
        public async Task RunTournamentAsync(CancellationToken ct)
        {
            // Snapshot taken once; its order is the order sent to the service and later used to
            // pair result entries with cards.
            var includedCards = CandidateCards.Where(c => c.IsIncluded).ToList();
            // The guard runs before anything is cleared, so previous results stay visible when the
            // run is refused.
            if (string.IsNullOrWhiteSpace(BeforeSql) || includedCards.Count == 0)
            {
                StatusText = Themes.L.T("Status_SqlTournament_NeedCandidates", "기준 SQL과 포함된 후보가 최소 1개 필요해요.");
                return;
            }

            // Excluded cards are captured at the same moment, so toggling a card during the await
            // does not move it between lists.
            var skippedCards = CandidateCards.Where(c => !c.IsIncluded).ToList();

            LastException = null;
            RankedCandidates.Clear();
            RejectedCandidates.Clear();
            FailedCandidates.Clear();
            SkippedCandidates.Clear();
            LastResult = null;
            SelectedCandidate = null;
            // Announced before the long await so the view hides the old result panels while the
            // run is in progress.
            RaiseResultChanged();

            IsRunning = true;
            ProgressDone = 0;
            ProgressTotal = 0;
            ProgressText = string.Empty;
            StatusText = Themes.L.T("Status_SqlTournament_ProbingCapabilities", "권한 탐침 중...");

            try
            {
                // ConfigureAwait(true) resumes on the captured context, so the setters and
                // collection updates below run where the call started, which for a WPF window is
                // the UI thread.
                Capabilities = await _capabilityService.ProbeAsync(_session, ct).ConfigureAwait(true);

                // Progress captures the current synchronization context when constructed, so
                // reports are posted back there; for example Done 3, Total 8 and phase "measure"
                // show "(3/8)" followed by the measuring label.
                var progress = new Progress<SqlTournamentProgress>(p =>
                {
                    ProgressDone = p.Done;
                    ProgressTotal = p.Total;
                    ProgressText = $"({p.Done}/{p.Total}) {PhaseLabel(p.Phase)}";
                });

                StatusText = Themes.L.T("Status_SqlTournament_Running", "토너먼트 실행 중...");

                var options = new SqlTournamentOptions();
                // ToRunCandidate is applied in includedCards order, keeping each position aligned
                // with its result entry.
                var candidatesToRun = includedCards.Select(c => c.ToRunCandidate()).ToArray();
                var result = await _tournamentService
                    .RunAsync(_session, BeforeSql, candidatesToRun, options, progress, ct)
                    .ConfigureAwait(true);

                LastResult = result;

                // 결과 Entry를 포함된 카드와 인덱스로 1:1 매칭
                for (int i = 0; i < result.Candidates.Count && i < includedCards.Count; i++)
                {
                    // Pairing is by position only; the loop bound stops at the shorter of the
                    // entry list and the card list, so any surplus on either side gets no row.
                    var row = new TournamentCandidateRowViewModel(result.Candidates[i], includedCards[i], Capabilities);
                    // Ranked takes priority; an unranked entry goes to failed when not Alive and
                    // to rejected otherwise.
                    if (row.IsRanked)
                    {
                        RankedCandidates.Add(row);
                    }
                    else if (!row.Entry.Alive)
                    {
                        FailedCandidates.Add(row);
                    }
                    else
                    {
                        RejectedCandidates.Add(row);
                    }
                }

                // 순위표는 중앙 실행시간 오름차순으로 1..N 재정렬(결과불일치/실행실패는 순위표 밖)
                var reranked = RankedCandidates
                    .OrderBy(r => r.Entry.MedianMs)
                    .ToList();
                // Rebuilt from the sorted copy; OrderBy is stable, so equal medians keep their
                // result order. For example, medians 120, 80 and 95 become rank 1 for 80, rank 2
                // for 95 and rank 3 for 120.
                RankedCandidates.Clear();
                for (int i = 0; i < reranked.Count; i++)
                {
                    reranked[i].Rank = i + 1;
                    RankedCandidates.Add(reranked[i]);
                }

                // 포함=false로 건너뛴 카드 — 사유와 함께 표시
                foreach (var skippedCard in skippedCards)
                {
                    // IsReadyToInclude separates a complete card left unchecked from an unfinished
                    // one; the key goes to the row together with the fallback text.
                    string reasonKey = skippedCard.IsReadyToInclude
                        ? "Status_SqlTournament_SkippedReason_NotIncluded"
                        : "Status_SqlTournament_SkippedReason_Empty";
                    string reason = skippedCard.IsReadyToInclude
                        ? "포함 체크가 안 된 채 실행됐어요."
                        : "후보 SQL이 완성되지 않아 실행에서 빠졌어요.";
                    SkippedCandidates.Add(new SkippedCandidateRowViewModel(skippedCard, reasonKey, reason));
                }

                var top = RankedCandidates.Count > 0 ? RankedCandidates[0] : null;
                if (top != null)
                {
                    // 1위가 이전 실행과 달라졌을 때만 발행 - 같은 후보로 다시 실행해서 1위가 그대로면 발행하지 않는다.
                    if (top.CandidateId != _previousTopCandidateId)
                    {
                        TopCandidateChanged?.Invoke(this, top);
                    }
                }
                // Updated even when there is no top, so a run with no ranked candidates resets the
                // comparison and the next run with any winner raises the event again; cancelled or
                // failed runs never reach this line and keep the old id.
                _previousTopCandidateId = top?.CandidateId;

                // Selecting the winner, or null when nothing ranked, gives the detail pane its
                // default row.
                SelectedCandidate = top;
                // The two messages differ only in the pointer to the failure table below.
                StatusText = FailedCandidates.Count == 0
                    ? Themes.L.F("Status_SqlTournament_Done", "완료 — 순위표 {0}건 / 결과불일치 {1}건 / 실행실패 {2}건",
                        RankedCandidates.Count, RejectedCandidates.Count, FailedCandidates.Count)
                    : Themes.L.F("Status_SqlTournament_DoneWithFailures",
                        "완료 — 순위표 {0}건 / 결과불일치 {1}건 / 실행실패 {2}건(사유는 아래 표 참고)",
                        RankedCandidates.Count, RejectedCandidates.Count, FailedCandidates.Count);
            }
            catch (OperationCanceledException)
            {
                // Cancellation resets progress but leaves LastException null and keeps any
                // capabilities already probed; the result lists cleared at start stay empty.
                ProgressDone = 0;
                ProgressTotal = 0;
                ProgressText = string.Empty;
                StatusText = Themes.L.T("Status_SqlTournament_Cancelled", "취소됨");
            }
            catch (Exception ex)
            {
                // Any other error, from the probe or the service, is stored for the view instead
                // of being rethrown, so the awaiting caller sees a completed task.
                LastException = ex;
                StatusText = Themes.L.T("Status_SqlTournament_Error", "문제가 생겼어요 — 자세한 내용은 알림창을 확인하세요.");
            }
            finally
            {
                // Runs on every exit after the guard, so the busy flag clears and the
                // result-dependent properties reflect whatever was filled before the exit.
                IsRunning = false;
                RaiseResultChanged();
            }
        }

        /// <summary>
        /// Lists every property computed from LastResult, Capabilities or the result lists, because
        /// none of them raises its own change.
        /// </summary>
        private void RaiseResultChanged()
        {
            OnPropertyChanged(nameof(HasResult));
            OnPropertyChanged(nameof(HasRankedCandidates));
            OnPropertyChanged(nameof(HasRejectedCandidates));
            OnPropertyChanged(nameof(HasFailedCandidates));
            OnPropertyChanged(nameof(HasSkippedCandidates));
            OnPropertyChanged(nameof(HasBaselineMetrics));
            OnPropertyChanged(nameof(BaselineMedianMsText));
            OnPropertyChanged(nameof(BaselineRowCountText));
            OnPropertyChanged(nameof(ShowLogicalReadsUnavailable));
            OnPropertyChanged(nameof(ShowPlanCostUnavailable));
            OnPropertyChanged(nameof(PlanEstimateOnly));
            OnPropertyChanged(nameof(PlanCostUnavailableReasonText));
            OnPropertyChanged(nameof(RecommendHeadlineText));
            OnPropertyChanged(nameof(RejectedExpanderHeaderText));
            OnPropertyChanged(nameof(FailedExpanderHeaderText));
            OnPropertyChanged(nameof(SkippedExpanderHeaderText));
            OnPropertyChanged(nameof(ReportText));
        }

        /// <summary>
        /// Known phase codes from progress reports map to labels; an unknown code is shown as raw
        /// text.
        /// </summary>
        private static string PhaseLabel(string phase) => phase switch
        {
            "baseline-verify" => Themes.L.T("Status_SqlTournament_Phase_BaselineVerify", "기준(before) 검증 중"),
            "candidate-verify" => Themes.L.T("Status_SqlTournament_Phase_CandidateVerify", "대안(after) 검증 중"),
            "warmup" => Themes.L.T("Status_SqlTournament_Phase_Warmup", "워밍업 중"),
            "measure" => Themes.L.T("Status_SqlTournament_Phase_Measure", "측정 중"),
            _ => phase
        };

        /// <summary>
        /// Any tier other than the two listed shows the shared no-access label.
        /// </summary>
        private static string PlanLabel(PlanCapabilityTier t) => t switch
        {
            PlanCapabilityTier.DbmsXplan => Themes.L.T("Status_SqlTournament_Plan_DbmsXplan", "DBMS_XPLAN 가능"),
            PlanCapabilityTier.PlanTable => Themes.L.T("Status_SqlTournament_Plan_PlanTable", "PLAN_TABLE만 가능"),
            _ => Themes.L.T("Status_SqlTournament_NoAccess", "조회 불가"),
        };

        /// <summary>
        /// Tiers other than the two listed, TimingOnly among them, fall back to the response-time
        /// label.
        /// </summary>
        private static string RuntimeLabel(RuntimeCapabilityTier t) => t switch
        {
            RuntimeCapabilityTier.SessionStats => Themes.L.T("Status_SqlTournament_Runtime_SessionStats", "세션 통계 가능"),
            RuntimeCapabilityTier.RowsourceStats => Themes.L.T("Status_SqlTournament_Runtime_RowsourceStats", "행소스 통계 가능"),
            _ => Themes.L.T("Status_SqlTournament_Runtime_ResponseTimeOnly", "응답시간만 비교"),
        };

        /// <summary>
        /// Any unlisted dictionary tier reuses the same no-access key as PlanLabel.
        /// </summary>
        private static string DictLabel(DictionaryCapabilityTier t) => t switch
        {
            DictionaryCapabilityTier.Dba => Themes.L.T("Status_SqlTournament_Dict_Dba", "DBA 뷰 가능"),
            DictionaryCapabilityTier.All => Themes.L.T("Status_SqlTournament_Dict_All", "ALL 뷰 가능"),
            DictionaryCapabilityTier.User => Themes.L.T("Status_SqlTournament_Dict_UserOnly", "USER 뷰만 가능"),
            _ => Themes.L.T("Status_SqlTournament_NoAccess", "조회 불가"),
        };
    }
}
