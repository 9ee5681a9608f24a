namespace MelraFen.Core.Optimization.PlSql;

/// <summary>
/// 규칙이 돌려주는 결과를 화면용 한 줄 모양으로 바꾼 것.
/// <para><see cref="Location"/> — "멤버명:행번호" 꼴의 계산형 속성. <see cref="Line"/> 이 0 이하면 멤버 이름만 준다.</para>
/// <para><see cref="Impact"/> — <see cref="PlSqlCostModel"/> 이 계산한 추정치 (왕복 × 가중치 × 신뢰도).</para>
/// </summary>
public sealed class PlSqlRecommendation
{
    /// <summary>문제가 있는 줄 번호 (문장이 시작된 행). 0 이하면 줄 정보가 없다.</summary>
    public int Line { get; init; }

    /// <summary>개선 효과 추정 (대략치). 반복 횟수 × 연산 가중치 × 신뢰도. 순서 비교에 쓴다.</summary>
    public double Impact { get; init; }

    /// <summary>"N회 반복" 같은 설명. 값이 없으면 빈 문자열.</summary>
    public string ImpactNote { get; init; } = string.Empty;

    /// <summary>이 힌트의 근거가 되는 코드 조각.</summary>
    public string Evidence { get; init; } = string.Empty;

    /// <summary>어떤 규칙이 만들었는지 ("LP001" 같은 규칙 번호).</summary>
    public string RuleId { get; init; } = string.Empty;

    /// <summary>제목을 다국어로 바꿔 낼 때 쓰는 키.</summary>
    public string TitleKey { get; init; } = string.Empty;

    /// <summary>WHY 설명을 다국어로 바꿔 낼 때 쓰는 키.</summary>
    public string WhySlowKey { get; init; } = string.Empty;

    /// <summary>설명 본문을 다국어로 바꿔 낼 때 쓰는 키.</summary>
    public string DescriptionKey { get; init; } = string.Empty;

    /// <summary>이 힌트의 근거가 된 문장들만 추린 백워드 슬라이스 (없으면 빈 목록).</summary>
    public IReadOnlyList<PlSqlStatement> Slice { get; init; } = Array.Empty<PlSqlStatement>();

    /// <summary>
    /// Never null. It defaults to an empty hint, and the ranking reads Hint.Severity.
    /// </summary>
    public OptimizationHint Hint { get; init; } = new();

    /// <summary>"멤버:35" 처럼 줄 번호를 함께 붙인 위치 — 줄 정보가 없으면 멤버 이름만 나온다.</summary>
    public string Location => Line > 0 ? $"{MemberName}:{Line}" : MemberName;

    /// <summary>
    /// This is the key for the caps and dedupe, compared without regard to case.
    /// </summary>
    public string MemberName { get; init; } = string.Empty;

    // ─── cap 접기 ───
    public string DocAnchor { get; init; } = string.Empty;
    /// <summary>
    /// Greater than 0 only on the first kept finding of a member+rule group that went over
    /// MaxSameRulePerMember.
    /// </summary>
    public int FoldedCount { get; init; }
}

/// <summary>
/// 오브젝트 전체를 분석한 결과. <see cref="SkippedRuleIds"/> — 필요한 단계 (CFG·데이터흐름·호출그래프) 가
/// 실패해서 건너뛴 규칙.
/// </summary>
public sealed class PlSqlOptimizerResult
{
    public IReadOnlyList<PlSqlRecommendation> Recommendations { get; init; } = Array.Empty<PlSqlRecommendation>();

    /// <summary>cap 적용 전 원본 개수.</summary>
    public int TotalFound { get; init; }

    /// <summary>
    /// Set when the caps dropped findings. HiddenCount depends on it.
    /// </summary>
    public bool Truncated { get; init; }
    /// <summary>
    /// True only for the "nothing found" result. It is false for the source-missing result too,
    /// even though there are no findings.
    /// </summary>
    public bool IsClean { get; init; }

    /// <summary>cap 으로 숨겨진 개수.</summary>
    public int HiddenCount => Truncated ? TotalFound - Recommendations.Count : 0;

    // ─── 단계별 성공 여부 ───
    public bool CfgOk { get; init; }
    public bool DataFlowOk { get; init; }
    public bool CallGraphOk { get; init; }

    // ─── 표시용 내용 ───
    public int RulesEvaluated { get; init; }
    /// <summary>분석한 멤버 수.</summary>
    public int MemberCount { get; init; }
    public string? AnalysisNote { get; init; }

    public IReadOnlyList<string> SkippedRuleIds { get; init; } = Array.Empty<string>();
}

/// <summary>
/// PL/SQL 소스를 분석해 개선 힌트를 만들어 주는 곳.
///
/// <para>규칙 구현이 여러 클래스로 나뉘어 있어도 이 class 하나를 통해 호출한다.</para>
/// </summary>
public sealed class PlSqlOptimizer
{
    public const int MaxHintsPerMember = 5;
    public const int MaxHintsTotal = 50;
    /// <summary>멤버당 같은 규칙 최대 건수.</summary>
    public const int MaxSameRulePerMember = 3;

    private readonly IReadOnlyList<PlSqlRuleSpec> _rules;
    private readonly SqlOptimizer _sqlRules;

    /// <summary>
    /// The default constructor uses the full rule list and a new SqlOptimizer.
    /// </summary>
    public PlSqlOptimizer() : this(PlSqlRules.All, new SqlOptimizer()) { }

    public PlSqlOptimizer(IReadOnlyList<PlSqlRuleSpec> rules, SqlOptimizer sqlRules)
    {
        _rules = rules;
        _sqlRules = sqlRules;
    }

    /// <summary>등록된 규칙 수.</summary>
    public int RuleCount => _rules.Count;

    public PlSqlOptimizerResult Analyze(string objectName, string objectType, string owner, string source)
    {
        // Whitespace-only source is treated as missing. IsClean is false so that "not seen" is
        // never shown as "no problems". Every rule is listed as skipped.
        if (string.IsNullOrWhiteSpace(source))
        {
            return new PlSqlOptimizerResult
            {
                Recommendations = new[] { SourceMissingHint(objectName) },
                TotalFound = 0, IsClean = false,
                CfgOk = false, DataFlowOk = false, CallGraphOk = false,
                RulesEvaluated = 0,
                SkippedRuleIds = _rules.Select(r => r.RuleId).ToList(),
                AnalysisNote = "소스를 읽지 못해 분석하지 못했어요.",
            };
        }

        var ctx = BuildContext(objectName, objectType, owner, source);
        var cfgOk = ctx.CfgOk;
        var dfOk = ctx.DataFlowOk;
        var cgOk = ctx.CallGraphOk;
        var memberCount = ctx.Members.Count;
        // Only the first incomplete CFG is reported in the note. Other incomplete members are not
        // listed.
        var note = ctx.Members.Select(m => m.Cfg).FirstOrDefault(c => !c.IsComplete) is { } incomplete
            ? $"{incomplete.MemberName}: {incomplete.IncompleteReason}" : null;

        // ─── 규칙 실행 (각 규칙을 격리 — 한 규칙이 예외를 던져도 나머지는 돈다) ───
        var raw = new List<(PlSqlRuleSpec Spec, PlSqlFinding Finding)>();
        var skipped = new List<string>();
        var evaluated = 0;
        foreach (var spec in _rules)
        {
            // A rule whose stage failed is counted in skipped and not in evaluated, so
            // RulesEvaluated plus SkippedRuleIds.Count equals the rule count.
            if (!StageAvailable(spec.RequiredStage, ctx))
            {
                skipped.Add(spec.RuleId);
                continue;
            }
            evaluated++;
            // Only Detect itself is guarded. A finding that makes ToRecommendation throw later
            // still escapes Analyze.
            try
            {
                foreach (var f in spec.Detect(ctx))
                    raw.Add((spec, f));
            }
            catch { /* 한 규칙의 실패로 멈추지 않는다 */ }
        }

        PlSqlRecommendation ToRec((PlSqlRuleSpec Spec, PlSqlFinding Finding) x)
            => ToRecommendation(x.Spec, x.Finding, ctx);

        // Dedupe runs before ranking, so the first copy in rule order survives. The later sort
        // then puts higher impact first, so the caps keep the strongest findings of each member.
        var ranked = Dedupe(raw).Select(ToRec)
            .OrderByDescending(r => r.Impact)
            .ThenByDescending(r => r.Hint.Severity)
            .ThenBy(r => r.MemberName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.Line)
            .ToList();

        var found = ranked.Count;
        // The clean result still reports stage status. It can come from skipped rules rather than
        // from real checks, which CleanHint's stage text makes visible.
        if (found == 0)
        {
            return new PlSqlOptimizerResult
            {
                Recommendations = new[] { CleanHint(evaluated, ctx) },
                TotalFound = 0, Truncated = false, IsClean = true,
                CfgOk = cfgOk, DataFlowOk = dfOk, CallGraphOk = cgOk,
                RulesEvaluated = evaluated, SkippedRuleIds = skipped,
                MemberCount = memberCount, AnalysisNote = note,
            };
        }

        var capped = ApplyCaps(ranked);
        return new PlSqlOptimizerResult
        {
            Recommendations = capped, TotalFound = found, Truncated = found > capped.Count, IsClean = false,
            CfgOk = cfgOk, DataFlowOk = dfOk, CallGraphOk = cgOk,
            RulesEvaluated = evaluated, SkippedRuleIds = skipped,
            MemberCount = memberCount, AnalysisNote = note,
        };
    }

    /// <summary>분석 컨텍스트를 만든다. CFG · 데이터흐름 · 호출그래프 세 단계 성공 여부가 함께 붙는다.</summary>
    public PlSqlAnalysisContext BuildContext(string objectName, string objectType, string owner, string source)
    {
        // ─── 분석 컨텍스트 구축 (한 번만) — 모든 멤버마다 CFG·데이터흐름을 짓는다 ───
        var members = PlSqlSourceSplitter.Split(PlSqlStatementReader.Read(source), objectName.ToUpperInvariant());
        var analyses = new List<PlSqlMemberAnalysis>();
        var cfgOk = true;
        var dfOk = true;
        foreach (var m in members)
        {
            PlSqlCfg cfg;
            try { cfg = new PlSqlCfgBuilder().Build(m.Name, m.Statements); }
            catch (Exception ex) { cfg = new PlSqlCfg { MemberName = m.Name, Statements = m.Statements, IsComplete = false, IncompleteReason = ex.Message }; cfg.Blocks.Add(new PlSqlBasicBlock { Id = 0 }); }
            if (!cfg.IsComplete) cfgOk = false;

            var df = ReachingDefinitions.Analyze(cfg);
            if (!df.IsComplete) dfOk = false;
            analyses.Add(new PlSqlMemberAnalysis { Unit = m, Cfg = cfg, DataFlow = df });
        }

        // 호출 그래프 구성에 실패하면 빈 그래프로 두고 false.
        var cgOk = true;
        PlSqlCallGraph graph;
        // On failure the graph is rebuilt from an empty member list so CallGraph is never null.
        // Rules that need it are then skipped through StageAvailable.
        try { graph = PlSqlCallGraph.Build(members); } catch { graph = PlSqlCallGraph.Build(Array.Empty<PlSqlMemberUnit>()); cgOk = false; }

        return new PlSqlAnalysisContext
        {
            ObjectName = objectName, Owner = owner, ObjectType = objectType, Source = source,
            Members = analyses, CallGraph = graph,
            PackageDeclarations = members.Where(u => u.Kind == "BODY").SelectMany(u => u.Statements)
                .Where(s => s.Kind == PlSqlStatementKind.Declaration).ToList(),
            CfgOk = cfgOk, DataFlowOk = dfOk, CallGraphOk = cgOk,
            SqlRules = _sqlRules,
        };
    }

    /// <summary>이 단계의 규칙을 돌릴 수 있는지</summary>
    public static bool StageAvailable(PlSqlAnalysisStage stage, PlSqlAnalysisContext ctx) => stage switch
    {
        PlSqlAnalysisStage.Lexical     => true,
        PlSqlAnalysisStage.ControlFlow => ctx.CfgOk,
        PlSqlAnalysisStage.DataFlow    => ctx.CfgOk && ctx.DataFlowOk,
        PlSqlAnalysisStage.CallGraph   => ctx.CfgOk && ctx.CallGraphOk,
        _ => true,
    };

    // ─── 중복 제거·cap 접기 ─────────────────────────────────────────────────────

    /// <summary>같은 규칙이 같은 멤버·줄·내용으로 두 번 나오면 하나로 합친다.</summary>
    private static List<(PlSqlRuleSpec Spec, PlSqlFinding Finding)> Dedupe(List<(PlSqlRuleSpec Spec, PlSqlFinding Finding)> raw)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<(PlSqlRuleSpec, PlSqlFinding)>();
        foreach (var r in raw)
        {
            // The key holds the finding's own RuleId, not spec.RuleId. Two specs that report the
            // same id, member, line and detail collapse into one. The comparer ignores case for
            // the whole key, including Detail.
            var key = $"{r.Finding.RuleId}|{r.Finding.MemberName}|{r.Finding.Line}|{r.Finding.Detail}";
            if (seen.Add(key)) result.Add(r);
        }
        return result;
    }

    /// <summary>멤버당 5개 · 총합 50개 상한 — 같은 멤버·같은 규칙은 3건까지 남기고, 넘친 수는 첫 건의 FoldedCount 로 접는다.</summary>
    private static List<PlSqlRecommendation> ApplyCaps(List<PlSqlRecommendation> ranked)
    {
        var perMember = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // The key joins member and rule with "|", matching ruleTotals and ruleKey below. All three
        // must build the key the same way or the ruleTotals lookup throws.
        var perRule = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);   // member+rule
        var ruleTotals = ranked
            .GroupBy(r => $"{r.MemberName}|{r.RuleId}", StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

        var kept = new List<PlSqlRecommendation>();
        foreach (var r in ranked)
        {
            // The total cap is checked before the per-member cap, so the loop stops at 50 kept
            // even if later members have not reached 5.
            if (kept.Count >= MaxHintsTotal) break;
            perMember.TryGetValue(r.MemberName, out var mc);
            // A member at its limit skips the finding but does not stop the loop, so lower-ranked
            // findings of other members can still be kept.
            if (mc >= MaxHintsPerMember) continue;

            var ruleKey = $"{r.MemberName}|{r.RuleId}";
            perRule.TryGetValue(ruleKey, out var rc);
            // A finding dropped by the same-rule limit does not raise the member count, so the
            // member's other rules still get its free places.
            if (rc >= MaxSameRulePerMember) continue;

            // Only the first kept finding of a member+rule group (rc == 0) carries the folded
            // count. Example: 7 hits of one rule in one member keep 3, and the first of them gets
            // FoldedCount 4.
            var folded = rc == 0 && ruleTotals[ruleKey] > MaxSameRulePerMember
                ? ruleTotals[ruleKey] - MaxSameRulePerMember : 0;
            kept.Add(folded > 0 ? Clone(r, folded) : r);
            perMember[r.MemberName] = mc + 1;
            perRule[ruleKey] = rc + 1;
        }
        return kept;
    }
    /// <summary>
    /// Clone copies every init property and only changes FoldedCount. A new property added to
    /// PlSqlRecommendation must be added here too, or it is lost on folded findings.
    /// </summary>
    private static PlSqlRecommendation Clone(PlSqlRecommendation r, int folded) => new()
    {
        Hint = r.Hint, RuleId = r.RuleId, MemberName = r.MemberName, Line = r.Line,
        Impact = r.Impact, ImpactNote = r.ImpactNote, Evidence = r.Evidence,
        TitleKey = r.TitleKey, WhySlowKey = r.WhySlowKey, DescriptionKey = r.DescriptionKey,
        Slice = r.Slice, DocAnchor = r.DocAnchor, FoldedCount = folded,
    };

    private static PlSqlRecommendation ToRecommendation(PlSqlRuleSpec spec, PlSqlFinding f, PlSqlAnalysisContext ctx)
    {
        var member = ctx.Members.FirstOrDefault(m => m.Name.Equals(f.MemberName, StringComparison.OrdinalIgnoreCase));
        // Any failed stage halves the impact of every finding in the object, not only findings
        // from the failed stage. This can reorder findings across objects that are compared by
        // Impact.
        var confidence = ctx.CfgOk && ctx.DataFlowOk && ctx.CallGraphOk ? 1.0 : 0.5;   // 분석 성공 시 1.0 / 부분 0.5
        var rt = PlSqlCostModel.EstimatedRoundTrips(f.Iterations, 1);
        var impact = PlSqlCostModel.Impact(rt, spec.Weight, confidence);
        var iterNote = PlSqlCostModel.DescribeIterations(f.Iterations);

        // ─── 본문: 고정 문구 + 함수별 차이 한 줄 + 반복 관계 ───
        var detail = string.IsNullOrEmpty(f.Detail) ? string.Empty : $" ({f.Detail})";

        string title, whySlow, description;
        // The finding's override wins over the rule template. A blank template becomes null, so
        // SuggestedSql is either real text or null.
        string? suggestedSql = string.IsNullOrEmpty(f.SuggestedOverride) ? NullIfEmpty(spec.SuggestedTemplate) : f.SuggestedOverride!;
        OptimizationHint? delegated = f.DelegatedHint;

        {
            // A delegated hint replaces WhySlow, the description body and severity. The title
            // keeps the rule's own fallback as a prefix.
            title = delegated is null ? spec.TitleFallback : $"{spec.TitleFallback} — {delegated.Title}";
            whySlow = delegated?.WhySlow ?? spec.WhySlowFallback;
            description = delegated is null
                ? $"[{f.MemberName}:{f.Line}] {spec.DescriptionFallback}"
                : $"[{f.MemberName}:{f.Line}] {delegated.Description}";
        }
        // The iteration note is appended to the description and is also kept separately as
        // ImpactNote.
        if (!string.IsNullOrEmpty(iterNote)) description += $"\n{iterNote}";

        var hint = new OptimizationHint
        {
            RuleId = spec.RuleId,
            Severity = delegated?.Severity ?? spec.BaseSeverity,
            Category = spec.Category, DocAnchor = spec.DocAnchor, IsSynthetic = false,
            Title = title + detail, WhySlow = whySlow,
            Description = description,
            SuggestedSql = suggestedSql,
        };

        // ─── 슬라이스: 멤버를 찾았고 데이터흐름이 성공했으며 문장 idx 가 있을 때만 백워드 슬라이스를 만든다 ───
        IReadOnlyList<PlSqlStatement> slice = Array.Empty<PlSqlStatement>();
        // Slicing needs data flow to be OK, a member that was found, and a non-negative statement
        // index. Otherwise Slice stays an empty list and is never null.
        if (member is not null && f.StatementIndex >= 0 && ctx.DataFlowOk)
        {
            // slicing 이 예외를 던져도 결과는 나온다
            try { slice = PlSqlSlicer.BackwardSlice(member.Cfg, member.DataFlow, f.StatementIndex, 40); }
            catch { slice = Array.Empty<PlSqlStatement>(); }
        }

        return new PlSqlRecommendation
        {
            Hint = hint,
            RuleId = spec.RuleId, MemberName = f.MemberName, Line = f.Line,
            Impact = impact, ImpactNote = iterNote, Evidence = spec.Evidence,
            TitleKey = spec.TitleKey,
            WhySlowKey = spec.WhySlowKey,
            DescriptionKey = spec.DescriptionKey,
            Slice = slice,
            DocAnchor = spec.DocAnchor,
        };
    }

    private static string? NullIfEmpty(string s) => string.IsNullOrWhiteSpace(s) ? null : s;

    private static PlSqlRecommendation CleanHint(int evaluated, PlSqlAnalysisContext ctx)
    {
        var stages = $"CFG {(ctx.CfgOk ? "OK" : "FAIL")} · dataflow {(ctx.DataFlowOk ? "OK" : "FAIL")} · call-graph {(ctx.CallGraphOk ? "OK" : "FAIL")}";
        var tail = Strings.Format("PlsCleanTail");
        var hint = new OptimizationHint
        {
            RuleId = "OKPLS000", Severity = HintSeverity.Info, Category = Strings.T("Cat_Review"),
            IsSynthetic = true, Title = Strings.T("PlsClean_Title"),
            WhySlow = Strings.Format("PlsClean_Why", evaluated),
            Description = Strings.Format("PlsClean_Desc", evaluated, stages, tail),
        };
        return new PlSqlRecommendation
        {
            RuleId = "OKPLS000", MemberName = ctx.ObjectName, Impact = 0, Evidence = "-",
            TitleKey = "PlsClean_Title", WhySlowKey = "PlsClean_Why", DescriptionKey = "PlsClean_Desc",
            Hint = hint,
        };
    }

    private static PlSqlRecommendation SourceMissingHint(string objectName)
        => new()
        {
            RuleId = "ERRPLS000", MemberName = objectName, Evidence = "-",
            TitleKey = "PlsSourceMissing_Title", WhySlowKey = "PlsSourceMissing_Why", DescriptionKey = "PlsSourceMissing_Desc",
            Hint = new OptimizationHint
            {
                RuleId = "ERRPLS000", Severity = HintSeverity.Warning, Category = "점검",
                IsSynthetic = true, Title = "소스를 읽지 못했어요",
                WhySlow = "소스가 없으면 아무것도 판정할 수 없어요.",
                Description = "ALL_SOURCE 에서 이 오브젝트의 소스를 읽지 못했습니다. 권한이 없거나 래핑(wrap)된 오브젝트일 수 있어요. ⛔ 이것은 \"문제가 없다\"는 뜻이 아니라 \"보지 못했다\"는 뜻이에요.",
            },
        };
}
