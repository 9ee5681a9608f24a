/*
 * Builds a fixed catalogue of sixteen PL/SQL rule specs and lazily yields findings for them. Each
 * spec pairs an ID, title, reason and description text, a severity, a category, an evidence
 * string, an analysis stage, a detector method and a sample rewrite. Every detector takes a
 * PlSqlAnalysisContext and yields PlSqlFinding records. Most detectors walk each member's
 * statements and consult loop nesting, control-flow blocks, reaching definitions or the context's
 * call graph. PLS004 and PLS015 run regexes over the whole source text instead. Shared helpers
 * fill in loop depth and per-loop iteration estimates, split parameter lists, and map character
 * offsets to lines and lines to member names.
 */
using System.Text.RegularExpressions;

namespace MelraFen.Core.Optimization.PlSql;

/// <summary>
/// PL/SQL 언어 규칙 카탈로그. ID PLS001~PLS016 — 각 규칙은 근거 문헌(공식 문서, Allen·Kildall·Aho 외·Lengauer-Tarjan·Tarjan 등)과
/// 강도(Critical/Warning/Info)를 가지고 있어요.
///
/// 탐지 단계는 이렇게 나뉘어요.
///  ① 제어 흐름 분석(루프·블록 도달성) — PLS001~003, 006, 009.
///  ② 데이터 흐름 분석(도달정의·루프 불변) — PLS005, 007, 012, 014.
///  ③ 호출 그래프 — PLS011(루프 안 모듈 호출), PLS016(순환).
///  ④ 어휘 분석 — PLS004, 008, 010, 013, 015.
/// </summary>
public static class PlSqlRules
{
    /// <summary>
    /// Evidence texts attached to specs. PLS005 and PLS011 join two of them with " · ", and
    /// EvGeneral goes on the rules whose own notes admit no direct documented basis.
    /// </summary>
    private const string EvBulk = "Oracle Database PL/SQL Language Reference — \"Bulk SQL and Bulk Binding\"";
    private const string EvCpu = "Oracle Database PL/SQL Language Reference — \"Minimizing CPU Overhead\" (NOCOPY)";
    private const string EvInline = "Oracle Database PL/SQL Language Reference — \"PL/SQL Optimizer\" (subprogram inlining)";
    private const string EvBind = "Oracle Database SQL Tuning Guide — \"Improving Real-World Performance Through Cursor Sharing\"";
    private const string EvLicm = "Aho·Lam·Sethi·Ullman, Compilers 2nd ed. §9.5 (루프 불변 코드 이동)";
    private const string EvLoop = "Lengauer & Tarjan (1979) 지배자 + Aho 외 §9.6.6 (자연 루프)";
    private const string EvCallGraph = "Grove & Chambers (2001) 호출 그래프 구축 · Tarjan (1972) 강한 연결 요소";
    private const string EvSqlCheck = "Dintyala 외 (2020) SQLCheck — 안티패턴 탐지·영향도 순위·대안 제시";
    private const string EvAllen = "Allen (1970) 제어흐름 분석 (기본블록·분기 구조)";
    private const string EvKildall = "Kildall (1973) 전역 최적화 통일 틀 — 도달정의 데이터흐름";
    private const string EvGeneral = "일반 원리 — 공식 문서에서 직접 근거 문장을 찾지 못했어요";

    /// <summary>
    /// Initialised once, when the type is initialised. Callers see the specs in Build's order,
    /// PLS001 through PLS016.
    /// </summary>
    public static IReadOnlyList<PlSqlRuleSpec> All { get; } = Build();

    /// <summary>
    /// Detectors are passed as method groups, so building the list analyses nothing. A detector
    /// runs only when a caller invokes it with a context.
    /// </summary>
    private static List<PlSqlRuleSpec> Build()
    {
        var list = new List<PlSqlRuleSpec>();
        list.Add(new PlSqlRuleSpec("PLS001", "PlsRule_001_Title", "루프 안에서 한 건씩 DML — FORALL 로 묶으세요", "PlsRule_001_Why", "루프를 돌 때마다 PL/SQL 엔진과 SQL 엔진 사이를 오가서(컨텍스트 스위치) 건수만큼 왕복해요.", "PlsRule_001_Desc", "루프 안의 단건 INSERT/UPDATE/DELETE 는 FORALL + 컬렉션으로 바꾸면 왕복이 한 번으로 줄어요. 공식 문서는 이를 Bulk SQL 이라고 부르고, 컬렉션과 FORALL·BULK COLLECT 가 그 수단이라고 적고 있어요.", HintSeverity.Critical, "일괄처리", "PlsqlBulk", 3, EvBulk, PlSqlAnalysisStage.ControlFlow, DetectLoopDml, "-- FORALL 로 묶기\nFORALL i IN 1 .. l_rows.COUNT\n  INSERT INTO 대상테이블 VALUES l_rows(i);"));
        list.Add(new PlSqlRuleSpec("PLS002", "PlsRule_002_Title", "커서 FOR 루프 — BULK COLLECT ... LIMIT 로 바꾸세요", "PlsRule_002_Why", "한 행씩 가져오면 행 수만큼 왕복해요. 묶어서 가져오면 왕복이 확 줄어요.", "PlsRule_002_Desc", "커서 FOR 루프는 읽기 쉽지만 행 단위 처리예요. BULK COLLECT INTO ... LIMIT n 으로 묶어 읽으면 왕복이 n 분의 1 로 줄어요.", HintSeverity.Warning, "일괄처리", "PlsqlBulk", 2, EvBulk, PlSqlAnalysisStage.ControlFlow, DetectCursorForLoop, "-- BULK COLLECT + LIMIT\nOPEN c;\nLOOP\n  FETCH c BULK COLLECT INTO l_rows LIMIT 1000;\n  EXIT WHEN l_rows.COUNT = 0;\n  -- l_rows 처리\nEND LOOP;\nCLOSE c;"));
        list.Add(new PlSqlRuleSpec("PLS003", "PlsRule_003_Title", "루프 안에서 COMMIT", "PlsRule_003_Why", "돌 때마다 커밋하면 되돌릴 수도, 중간에 멈췄을 때 이어서 할 수도 없어요.", "PlsRule_003_Desc", "일반 원리로 적어요 — 루프 안 COMMIT 은 ① 작업이 중간에 끊기면 어디까지 됐는지 알 수 없고 ② 오래 도는 조회가 ORA-01555 를 만나기 쉬워져요. ⚠ 이 항목은 공식 문서에서 직접 근거 문장을 찾지 못했어요.", HintSeverity.Critical, "트랜잭션", "PlsqlControl", 3, EvGeneral, PlSqlAnalysisStage.ControlFlow, DetectCommitInLoop, "-- 커밋은 루프 밖에서 한 번\nFOR r IN c LOOP\n  -- 처리\nEND LOOP;\nCOMMIT;"));
        list.Add(new PlSqlRuleSpec("PLS004", "PlsRule_004_Title", "예외를 삼켜요 (WHEN OTHERS THEN NULL)", "PlsRule_004_Why", "오류가 나도 아무 일 없던 것처럼 지나가서, 잘못된 결과를 성공으로 착각해요.", "PlsRule_004_Desc", "WHEN OTHERS THEN NULL 은 모든 오류를 지웁니다. 최소한 로그를 남기고 RAISE 로 다시 던지세요. 일부러 삼킨 자리라면 바로 위에 -- intentional 주석을 남기면 이 추천이 뜨지 않아요.", HintSeverity.Critical, "예외", "PlsqlException", 1, EvAllen, PlSqlAnalysisStage.Lexical, DetectSwallowedException, "EXCEPTION\n  WHEN OTHERS THEN\n    -- 로그를 남기고 다시 던져요\n    log_error(SQLCODE, SQLERRM);\n    RAISE;"));
        list.Add(new PlSqlRuleSpec("PLS005", "PlsRule_005_Title", "동적 SQL 에 바인드 변수를 안 써요", "PlsRule_005_Why", "값을 문자열로 이어 붙이면 값이 바뀔 때마다 새로 파싱해서 공유 풀을 압박해요.", "PlsRule_005_Desc", "EXECUTE IMMEDIATE 로 넘기는 문자열이 리터럴 연결(||)로 만들어졌어요. USING 절 + :바인드 로 바꾸면 계획을 재사용해 하드파싱과 래치 경합을 피할 수 있어요.", HintSeverity.Critical, "바인드", "PlsqlDynamic", 3, EvBind + " · " + EvKildall, PlSqlAnalysisStage.DataFlow, DetectDynamicSqlWithoutBind, "-- 바인드 변수 사용\nEXECUTE IMMEDIATE 'SELECT ... WHERE id = :1' INTO l_v USING p_id;"));
        list.Add(new PlSqlRuleSpec("PLS006", "PlsRule_006_Title", "SELECT INTO 에 예외 처리가 없어요", "PlsRule_006_Why", "행이 없거나 두 개 이상이면 그대로 오류가 나서 프로그램이 멈춰요.", "PlsRule_006_Desc", "SELECT INTO 는 정확히 한 행이 아니면 NO_DATA_FOUND 또는 TOO_MANY_ROWS 를 던져요. 해당 예외를 잡아 뜻이 있는 값으로 처리하세요.", HintSeverity.Warning, "예외", "PlsqlException", 1, EvAllen, PlSqlAnalysisStage.ControlFlow, DetectSelectIntoWithoutHandler, "BEGIN\n  SELECT col INTO l_v FROM t WHERE id = p_id;\nEXCEPTION\n  WHEN NO_DATA_FOUND THEN l_v := NULL;\n  WHEN TOO_MANY_ROWS THEN RAISE;\nEND;"));
        list.Add(new PlSqlRuleSpec("PLS007", "PlsRule_007_Title", "루프 안에서 결과가 안 변하는 조회를 반복해요", "PlsRule_007_Why", "돌 때마다 같은 답을 다시 물어보고 있어요. 한 번만 물어보면 돼요.", "PlsRule_007_Desc", "이 조회는 루프 변수에 의존하지 않아요(루프 불변). 루프 밖으로 빼면 왕복 수가 반복 횟수만큼 줄어요. 같은 SQL 이 한 루프 안에서 두 번 이상 나오는 경우도 같이 봅니다.", HintSeverity.Warning, "재작성", "PlsqlSql", 2, EvLicm, PlSqlAnalysisStage.DataFlow, DetectLoopInvariantQuery, "-- 루프 밖으로 빼기\nSELECT col INTO l_fixed FROM t WHERE code = 'X';\nFOR r IN c LOOP\n  -- l_fixed 사용\nEND LOOP;"));
        // PLS008 passes null where the other rules pass a group key, and an empty sample. Its
        // rewrite text reaches callers through each finding's SuggestedOverride instead.
        list.Add(new PlSqlRuleSpec("PLS008", "PlsRule_008_Title", "PL/SQL 안의 SQL 문 점검", "PlsRule_008_Why", "PL/SQL 안에 들어 있는 SQL 문 자체에 느려지는 패턴이 있어요.", "PlsRule_008_Desc", "PL/SQL 안의 각 SQL 문을 기존 SQL 규칙 20개에 그대로 넘겨 점검했어요(WHERE 절 컬럼에 함수 적용, SELECT *, NOT IN 서브쿼리 등). 자세한 내용은 항목마다 붙어 있어요.", HintSeverity.Warning, "SQL", null, 1, EvSqlCheck, PlSqlAnalysisStage.Lexical, DetectDelegatedSqlRules, ""));
        list.Add(new PlSqlRuleSpec("PLS009", "PlsRule_009_Title", "커서를 열고 닫지 않아요", "PlsRule_009_Why", "안 닫힌 커서가 쌓이면 세션 자원을 계속 먹다가 한계에 부딪혀요.", "PlsRule_009_Desc", "OPEN 한 커서를 모든 경로에서 CLOSE 하는지 제어흐름으로 확인했는데, CLOSE 에 닿는 경로를 찾지 못했어요. 예외 절에서도 닫아 주세요.", HintSeverity.Warning, "커서", "PlsqlCursor", 1, EvAllen, PlSqlAnalysisStage.ControlFlow, DetectUnclosedCursor, "BEGIN\n  OPEN c;\n  ...\n  CLOSE c;\nEXCEPTION\n  WHEN OTHERS THEN\n    IF c%ISOPEN THEN CLOSE c; END IF;\n    RAISE;\nEND;"));
        list.Add(new PlSqlRuleSpec("PLS010", "PlsRule_010_Title", "큰 값을 넘기는 OUT 파라미터에 NOCOPY 가 없어요", "PlsRule_010_Why", "컬렉션이나 레코드를 통째로 복사했다가 돌려주느라 메모리와 시간을 써요.", "PlsRule_010_Desc", "OUT / IN OUT 파라미터는 기본이 값 복사예요. 컬렉션·레코드처럼 큰 값은 NOCOPY 힌트를 주면 복사를 건너뛸 수 있어요(공식 문서의 CPU 오버헤드 줄이기 절).", HintSeverity.Info, "모듈", "PlsqlModules", 1, EvCpu, PlSqlAnalysisStage.Lexical, DetectMissingNoCopy, "PROCEDURE p(p_rows OUT NOCOPY t_rows) IS ..."));
        list.Add(new PlSqlRuleSpec("PLS011", "PlsRule_011_Title", "루프 안에서 프로시저를 불러요", "PlsRule_011_Why", "호출 한 번마다 준비 비용이 붙는데, 루프 횟수만큼 곱해져요.", "PlsRule_011_Desc", "루프 안 호출은 호출 오버헤드가 반복 횟수만큼 늘어나요. 여러 건을 한 번에 처리하는 형태(컬렉션 파라미터)로 바꾸거나, 인라인 가능한 작은 서브프로그램인지 검토하세요.", HintSeverity.Warning, "모듈", "PlsqlModules", 2, EvInline + " · " + EvCallGraph, PlSqlAnalysisStage.CallGraph, DetectCallInLoop, "-- 한 번에 처리하는 형태로\nprocess_all(l_rows);   -- 루프 안에서 한 건씩 부르지 않기"));
        list.Add(new PlSqlRuleSpec("PLS012", "PlsRule_012_Title", "있는지 보려고 COUNT(*) 를 세요", "PlsRule_012_Why", "하나만 있으면 되는데 전부 세고 있어요.", "PlsRule_012_Desc", "COUNT(*) 결과를 0 과만 비교하고 있어요. 존재 여부만 필요하면 ROWNUM = 1 로 한 건만 확인하거나 EXISTS 를 쓰면 훨씬 빨라요.", HintSeverity.Warning, "재작성", "PlsqlSql", 1, EvKildall, PlSqlAnalysisStage.DataFlow, DetectCountForExistence, "-- 존재 확인만\nBEGIN\n  SELECT 1 INTO l_dummy FROM t WHERE id = p_id AND ROWNUM = 1;\n  l_exists := TRUE;\nEXCEPTION WHEN NO_DATA_FOUND THEN l_exists := FALSE;\nEND;"));
        list.Add(new PlSqlRuleSpec("PLS013", "PlsRule_013_Title", "패키지 전역에 큰 컬렉션을 두고 있어요", "PlsRule_013_Why", "세션마다 따로 들고 있어서, 접속이 많아지면 메모리를 크게 먹어요.", "PlsRule_013_Desc", "일반 원리로 적어요 — 패키지 레벨 컬렉션은 세션별 메모리에 남아 접속 수만큼 늘어나요. 필요한 범위 안(프로시저 지역)으로 옮기거나 다 쓴 뒤 비우는 것을 검토하세요. ⚠ 이 항목은 공식 문서에서 직접 근거 문장을 찾지 못했어요.", HintSeverity.Info, "변수", "PlsqlVars", 1, EvGeneral, PlSqlAnalysisStage.Lexical, DetectPackageLevelCollection, "-- 프로시저 지역으로 옮기거나 다 쓰면 비우기\nl_rows.DELETE;"));
        list.Add(new PlSqlRuleSpec("PLS014", "PlsRule_014_Title", "%TYPE / %ROWTYPE 를 안 써요", "PlsRule_014_Why", "테이블 컬럼 길이가 바뀌면 이 코드가 조용히 깨져요.", "PlsRule_014_Desc", "테이블 컬럼 값을 받는 변수인데 타입을 직접 적었어요. %TYPE / %ROWTYPE 를 쓰면 컬럼이 바뀌어도 자동으로 따라가요.", HintSeverity.Info, "변수", "PlsqlVars", 1, EvKildall, PlSqlAnalysisStage.DataFlow, DetectMissingTypeAnchor, "l_name  emp.ename%TYPE;\nl_row   emp%ROWTYPE;"));
        list.Add(new PlSqlRuleSpec("PLS015", "PlsRule_015_Title", "운영 코드에 DBMS_OUTPUT.PUT_LINE 이 남아 있어요", "PlsRule_015_Why", "디버그용 출력이 남아 있으면 불필요한 일을 계속 해요.", "PlsRule_015_Desc", "DBMS_OUTPUT 은 디버깅용이에요. 운영에서는 지우거나 로그 테이블/패키지로 바꾸세요.", HintSeverity.Info, "정리", "PlsqlIntro", 1, EvAllen, PlSqlAnalysisStage.Lexical, DetectDbmsOutput, "-- 로그는 로그 모듈로\nlog_pkg.debug('...');"));
        list.Add(new PlSqlRuleSpec("PLS016", "PlsRule_016_Title", "순환 호출 사슬이 있어요", "PlsRule_016_Why", "서로 계속 불러서 깊이가 깊어지고, 어디서 끝나는지 알기 어려워요.", "PlsRule_016_Desc", "호출 그래프에서 강한 연결 요소(서로 돌아오는 호출 묶음)를 찾았어요. 재귀가 의도한 것인지, 끝나는 조건이 확실한지 확인하세요.", HintSeverity.Warning, "모듈", "PlsqlModules", 1, EvCallGraph, PlSqlAnalysisStage.CallGraph, DetectCallCycles, ""));
        return list;
    }

    // ── PLS001: 루프 안 DML ──────────────────────────────────────────────
    private static IEnumerable<PlSqlFinding> DetectLoopDml(PlSqlAnalysisContext ctx)
    {
        // Takes every INSERT, UPDATE, DELETE or MERGE nested in at least one loop and estimates
        // iterations for each enclosing loop. It reports only when
        // PlSqlCostModel.EstimatedRoundTrips, given those estimates and an argument of 1, returns
        // at least 10.
        foreach (var member in ctx.Members)
            foreach (var st in member.Unit.Statements)
            {
                if (st.Kind is not (PlSqlStatementKind.Insert or PlSqlStatementKind.Update or PlSqlStatementKind.Delete or PlSqlStatementKind.Merge)) continue;
                var loops = member.EnclosingLoops(st.Index);
                // A statement outside every loop is never reported by this rule.
                if (loops.Count == 0) continue;
                var its = Estimate(loops, member);
                if (PlSqlCostModel.EstimatedRoundTrips(its, 1) < 10) continue;
                // LoopDepth counts the enclosing loops, and Detail carries the statement's Head
                // text.
                yield return new PlSqlFinding { RuleId = "PLS001", MemberName = member.Name, Line = st.Line, StatementIndex = st.Index, Detail = st.Head, LoopDepth = loops.Count, Iterations = its };
            }
    }

    // ── PLS002: 커서 FOR 루프 ────────────────────────────────────────────
    private static IEnumerable<PlSqlFinding> DetectCursorForLoop(PlSqlAnalysisContext ctx)
    {
        // Walks each member's natural loops rather than its statements, keeping only loops whose
        // header statement is a cursor FOR loop.
        foreach (var member in ctx.Members)
            foreach (var loop in member.Cfg.Loops)
            {
                var header = loop.HeaderStatement;
                if (header is null || header.Kind != PlSqlStatementKind.ForCursorLoop) continue;
                // 본문에 BULK COLLECT가 이미 있으면(이미 줄인 경우) 제외해요.
                if (member.StatementsIn(loop).Any(st => st.Text.Contains("BULK COLLECT", StringComparison.OrdinalIgnoreCase))) continue;
                // If no enclosing loops are reported for the header, depth is clamped to 1 and
                // iterations are estimated from this loop alone. Every PLS002 finding therefore
                // carries at least one estimate.
                var loops = member.EnclosingLoops(header.Index);
                yield return new PlSqlFinding { RuleId = "PLS002", MemberName = member.Name, Line = header.Line, StatementIndex = header.Index, LoopDepth = Math.Max(1, loops.Count), Iterations = Estimate(loops.Count > 0 ? loops : new[] { loop }, member) };
            }
    }

    // ── PLS003: 루프 안 COMMIT ───────────────────────────────────────────
    private static IEnumerable<PlSqlFinding> DetectCommitInLoop(PlSqlAnalysisContext ctx)
    {
        // Reports every COMMIT inside a loop with no iteration threshold. PLS001 and PLS011, by
        // contrast, drop loops whose round-trip estimate is below 10.
        foreach (var member in ctx.Members)
            foreach (var st in member.Unit.Statements)
            {
                if (st.Kind != PlSqlStatementKind.Commit) continue;
                var loops = member.EnclosingLoops(st.Index);
                if (loops.Count == 0) continue;
                yield return new PlSqlFinding { RuleId = "PLS003", MemberName = member.Name, Line = st.Line, StatementIndex = st.Index, LoopDepth = loops.Count, Iterations = Estimate(loops, member) };
            }
    }

    // ── PLS004: 예외 삼킴 ────────────────────────────────────────────────
    private static IEnumerable<PlSqlFinding> DetectSwallowedException(PlSqlAnalysisContext ctx)
    {
        // OTHERS must be the first WHEN directly after EXCEPTION, followed only by whitespace and
        // NULL;. A handler that does anything before NULL does not match. IgnoreCase already
        // covers every spelling of NULL.
        foreach (Match m in Regex.Matches(ctx.Source, @"EXCEPTION\s+WHEN\s+OTHERS\s+THEN\s*\n?\s*(NULL|null)\s*;", RegexOptions.IgnoreCase | RegexOptions.Singleline))
        {
            // The line is 1-based and is counted from the newlines before the match start, so it
            // is the line of the EXCEPTION keyword.
            int line = LineOf(ctx.Source, m.Index);
            // 의도했다는 표시(-- intentional 등)가 바로 앞에 있으면 제외해요.
            if (HasIntentionalMarkerAbove(ctx.Source, m.Index)) continue;
            // This pass reads the whole source rather than one member, so the member is resolved
            // from the line and no StatementIndex is set.
            yield return new PlSqlFinding { RuleId = "PLS004", MemberName = MemberAt(ctx, line), Line = line };
        }
    }

    // ── PLS005: 바인드 없는 동적 SQL (데이터 흐름 추적) ──────────────────
    private static IEnumerable<PlSqlFinding> DetectDynamicSqlWithoutBind(PlSqlAnalysisContext ctx)
    {
        foreach (var member in ctx.Members)
            foreach (var st in member.Unit.Statements)
            {
                // Any USING anywhere in the statement text skips it.
                if (st.Kind != PlSqlStatementKind.ExecuteImmediate) continue;
                if (Regex.IsMatch(st.Text, @"\bUSING\b", RegexOptions.IgnoreCase)) continue; // 바인드 전달됨
                // Strips the leading EXECUTE IMMEDIATE and any spaces or semicolons at both ends.
                // For example, "EXECUTE IMMEDIATE 'DELETE FROM t WHERE id=' || v;" becomes
                // "'DELETE FROM t WHERE id=' || v", which contains || and is reported directly.
                var arg = Regex.Replace(st.Text, @"^\s*EXECUTE\s+IMMEDIATE\s*", "", RegexOptions.IgnoreCase).Trim(' ', ';');
                // 문장 안에서 직접 ||로 이어 붙이는 경우
                if (arg.Contains("||", StringComparison.Ordinal)) { yield return Make(member, st, "PLS005", arg); continue; }
                // 식별자 인자라면 도달정의(데이터 흐름)에서 리터럴 연결 정의가 있는지 확인
                var idMatch = RxIdent.Match(arg);
                // RxIdent takes the first identifier anywhere in the argument, not only at its
                // start. Without one, the statement is dropped.
                if (!idMatch.Success) continue;
                var dataFlow = member.DataFlow;
                // Reports when any definition of that name reaching this statement assigns an
                // expression containing ||. An example is l_sql := 'SELECT c FROM t WHERE id=' ||
                // p; followed later by EXECUTE IMMEDIATE l_sql.
                if (dataFlow.ReachingDefsOf(st.Index, idMatch.Value).Any(d => d.Expression.Contains("||", StringComparison.Ordinal)))
                    yield return Make(member, st, "PLS005", idMatch.Value);
            }
    }

    // ── PLS006: SELECT INTO 예외 미처리 ──────────────────────────────────
    private static IEnumerable<PlSqlFinding> DetectSelectIntoWithoutHandler(PlSqlAnalysisContext ctx)
    {
        foreach (var member in ctx.Members)
        {
            // 예외 절이 있으면(특정 예외든 OTHERS든) 어느 정도 처리하는 셈이라 제외해요.
            bool hasHandler = member.Unit.Statements.Any(s => s.Kind == PlSqlStatementKind.WhenHandler &&
                (s.Text.Contains("NO_DATA_FOUND", StringComparison.OrdinalIgnoreCase) || s.Text.Contains("TOO_MANY_ROWS", StringComparison.OrdinalIgnoreCase) || s.Text.Contains("OTHERS", StringComparison.OrdinalIgnoreCase)));
            // The check is per member: one matching handler anywhere in the member exempts all of
            // its SELECT INTO statements. Without one, every SELECT INTO in the member is
            // reported.
            if (hasHandler) continue;
            foreach (var st in member.Unit.Statements)
                if (st.Kind == PlSqlStatementKind.SelectInto) yield return Make(member, st, "PLS006", string.Empty);
        }
    }

    // ── PLS007: 루프 불변 SQL / 같은 SQL 반복 ────────────────────────────
    private static IEnumerable<PlSqlFinding> DetectLoopInvariantQuery(PlSqlAnalysisContext ctx)
    {
        foreach (var member in ctx.Members)
            foreach (var loop in member.Cfg.Loops)
            {
                // Each loop gets its own seen set, so repeated queries are detected only within
                // the same loop's statements.
                var seen = new Dictionary<string, PlSqlStatement>(StringComparer.OrdinalIgnoreCase);
                foreach (var st in member.StatementsIn(loop))
                {
                    if (st.Kind is not (PlSqlStatementKind.SelectInto or PlSqlStatementKind.SelectImplicit)) continue;
                    // Used only for LoopDepth and Iterations on the finding, not for the
                    // invariance test.
                    var loops = member.EnclosingLoops(st.Index);
                    // 변하지 않으면 루프 밖으로
                    if (member.DataFlow.IsLoopInvariant(st, loop))
                    { yield return new PlSqlFinding { RuleId = "PLS007", MemberName = member.Name, Line = st.Line, StatementIndex = st.Index, Detail = "루프 불변", LoopDepth = loops.Count, Iterations = Estimate(loops, member) }; continue; }
                    // The key is the text with each whitespace run collapsed to one space,
                    // compared case-insensitively. The first copy is remembered and only later
                    // copies are reported. A query judged invariant has already continued and
                    // never enters the set.
                    var key = Regex.Replace(st.Text, @"\s+", " ").Trim();
                    if (seen.ContainsKey(key))
                        yield return new PlSqlFinding { RuleId = "PLS007", MemberName = member.Name, Line = st.Line, StatementIndex = st.Index, Detail = "같은 조회 반복", LoopDepth = loops.Count, Iterations = Estimate(loops, member) };
                    else seen[key] = st;
                }
            }
    }

    // ── PLS008: PL/SQL 안 SQL의 SQL 규칙에 위임 ──────────────────────────
    private static IEnumerable<PlSqlFinding> DetectDelegatedSqlRules(PlSqlAnalysisContext ctx)
    {
        // Sends the raw text of each SQL-bearing statement, cursor declarations included, to the
        // context's SQL rule engine. Each non-synthetic hint it returns becomes a separate
        // finding.
        foreach (var member in ctx.Members)
            foreach (var st in member.Unit.Statements)
            {
                if (st.Kind is not (PlSqlStatementKind.SelectInto or PlSqlStatementKind.SelectImplicit or PlSqlStatementKind.Insert or PlSqlStatementKind.Update or PlSqlStatementKind.Delete or PlSqlStatementKind.Merge or PlSqlStatementKind.CursorDecl)) continue;
                OptimizerResult result;
                // Any exception from the delegated engine just drops that statement, so one
                // statement it cannot handle does not end the whole scan.
                try { result = ctx.SqlRules.Run(st.Raw); }
                catch { continue; }
                if (result.IsClean) continue;
                foreach (var hint in result.Hints)
                {
                    if (hint.IsSynthetic) continue; // 합성 힌트는 건너뛰어요
                    yield return new PlSqlFinding
                    {
                        RuleId = "PLS008", MemberName = member.Name, Line = st.Line, StatementIndex = st.Index,
                        Detail = hint.RuleId, DelegatedHint = hint, SuggestedOverride = hint.SuggestedSql,
                    };
                }
            }
    }

    // ── PLS009: 커서 미완성 (제어 흐름) ──────────────────────────────────
    private static IEnumerable<PlSqlFinding> DetectUnclosedCursor(PlSqlAnalysisContext ctx)
    {
        foreach (var member in ctx.Members)
        {
            // Collects the member's CLOSE statements once, with an empty cursor name when
            // RxCursorName fails. An OPEN name always has at least one character, so such a CLOSE
            // never matches an OPEN.
            var closes = member.Unit.Statements.Where(s => s.Kind == PlSqlStatementKind.CloseCursor)
                .Select(s => (Stmt: s, Cursor: RxCursorName.Match(s.Text) is { Success: true } m ? m.Groups[1].Value : "")).ToList();
            foreach (var st in member.Unit.Statements)
            {
                if (st.Kind != PlSqlStatementKind.OpenCursor) continue;
                var m = RxCursorName.Match(st.Text);
                if (!m.Success) continue;
                string cursor = m.Groups[1].Value;
                // A negative block index makes the test below false, so an OPEN whose block is
                // unknown is reported as unclosed.
                int openBlock = member.Cfg.BlockOf(st.Index);
                // 같은 커서를 닫는 CLOSE에 제어 흐름으로 닿을 수 있으면 닫힌 것으로 봐요.
                bool closed = closes.Any(c =>
                    string.Equals(c.Cursor, cursor, StringComparison.OrdinalIgnoreCase)
                    && openBlock >= 0
                    && member.Cfg.BlockOf(c.Stmt.Index) is var closeBlock && closeBlock >= 0
                    && member.Cfg.CanReach(openBlock, closeBlock));
                if (!closed)
                    yield return Make(member, st, "PLS009", cursor);
            }
        }
    }

    // ── PLS010: OUT 대형 파라미터에 NOCOPY 없음 ──────────────────────────
    private static IEnumerable<PlSqlFinding> DetectMissingNoCopy(PlSqlAnalysisContext ctx)
    {
        foreach (var member in ctx.Members)
            foreach (var st in member.Unit.Statements)
            {
                // Only procedure and function header statements are read, and their parenthesised
                // text is split into parameters.
                if (st.Kind is not (PlSqlStatementKind.ProcOpen or PlSqlStatementKind.FunctionOpen)) continue;
                // RxParamList is greedy and spans from the first '(' to the last ')', so nested
                // parentheses such as VARCHAR2(10) stay inside the captured list.
                var hdr = RxParamList.Match(st.Text); if (!hdr.Success) continue;
                foreach (var p in SplitParams(hdr.Groups[1].Value))
                {
                    // OUT / IN OUT인데 NOCOPY도 없는 것만. 스칼라 타입(NUMBER 등)은 제외해요.
                    if (!Regex.IsMatch(p, @"\bOUT\b", RegexOptions.IgnoreCase) || Regex.IsMatch(p, @"\bNOCOPY\b", RegexOptions.IgnoreCase)) continue;
                    // Removes the parameter name and mode to leave the type. IN\s+OUT is tried
                    // before OUT, so "p_x IN OUT NUMBER" becomes "NUMBER", and "p_rows OUT t_rows"
                    // becomes "t_rows".
                    var typePart = Regex.Replace(p, @"^\s*\S+\s+(IN\s+OUT|OUT|IN)\s+", "", RegexOptions.IgnoreCase).Trim();
                    var tm = RxIdent.Match(typePart);
                    if (!tm.Success) continue;
                    var typeName = tm.Value.ToUpperInvariant();
                    // Skipped only when the upper-cased first identifier of the type is in
                    // PlSqlPatterns.ScalarTypes. Any other type, including user-defined ones, is
                    // reported.
                    if (PlSqlPatterns.ScalarTypes.Contains(typeName)) continue;
                    // Detail is the parameter name, the first identifier of the parameter text,
                    // falling back to the type text.
                    yield return new PlSqlFinding { RuleId = "PLS010", MemberName = member.Name, Line = st.Line, StatementIndex = st.Index, Detail = RxIdent.Match(p) is { Success: true } pm ? pm.Value : typePart };
                }
            }
    }

    // ── PLS011: 루프 안 모듈 호출 (호출 그래프 + 비용) ───────────────────
    private static IEnumerable<PlSqlFinding> DetectCallInLoop(PlSqlAnalysisContext ctx)
    {
        foreach (var member in ctx.Members)
            foreach (var st in member.Unit.Statements)
            {
                if (st.Kind != PlSqlStatementKind.Call) continue;
                var loops = member.EnclosingLoops(st.Index);
                if (loops.Count == 0) continue;
                // The call graph must record a call site at this statement index with this member
                // as caller, compared case-insensitively. Detail then names the callee from that
                // site.
                var callSite = ctx.CallGraph.CallSites.FirstOrDefault(c => c.StatementIndex == st.Index && c.Caller.Equals(member.Name, StringComparison.OrdinalIgnoreCase));
                if (callSite is null) continue; // 호출 그래프에 없는 호출은 건너뛰어요
                var its = Estimate(loops, member);
                // Same threshold as PLS001: fewer than 10 estimated round trips is not reported.
                if (PlSqlCostModel.EstimatedRoundTrips(its, 1) < 10) continue;
                yield return new PlSqlFinding { RuleId = "PLS011", MemberName = member.Name, Line = st.Line, StatementIndex = st.Index, Detail = callSite.Callee, LoopDepth = loops.Count, Iterations = its };
            }
    }

    // ── PLS012: 존재 여부만 알려고 COUNT(*) ──────────────────────────────
    private static IEnumerable<PlSqlFinding> DetectCountForExistence(PlSqlAnalysisContext ctx)
    {
        foreach (var member in ctx.Members)
            foreach (var st in member.Unit.Statements)
            {
                if (st.Kind != PlSqlStatementKind.SelectInto || !RxCountStar.IsMatch(st.Text)) continue;
                // INTO로 받은 변수가 오직 0/NULL 비교에만 쓰이는지 확인해요
                var intoMatch = Regex.Match(st.Text, @"\bINTO\s+([A-Za-z_$#][A-Za-z0-9_$#]*)", RegexOptions.IgnoreCase);
                if (!intoMatch.Success) continue;
                var varName = intoMatch.Groups[1].Value;
                // Uses are statements with a higher index anywhere in the member that mention the
                // variable as a whole word, case-insensitively.
                var uses = member.Unit.Statements.Where(s => s.Index > st.Index && Regex.IsMatch(s.Text, @"\b" + Regex.Escape(varName) + @"\b", RegexOptions.IgnoreCase)).ToList();
                // Reports only when there is at least one use and every use compares the variable
                // with 0 via >, =, <> or != or tests < 1. IF l_cnt > 0 THEN qualifies, but any
                // later l_cnt := l_cnt + 1 blocks the finding. A variable never used afterwards is
                // not reported.
                if (uses.Count > 0 && uses.All(s => Regex.IsMatch(s.Text, @"\b" + Regex.Escape(varName) + @"\s*(>\s*0|=\s*0|<>\s*0|!=\s*0|<\s*1)", RegexOptions.IgnoreCase)))
                    yield return Make(member, st, "PLS012", varName);
            }
    }

    // ── PLS013: 패키지 레벨 큰 컬렉션 ────────────────────────────────────
    private static IEnumerable<PlSqlFinding> DetectPackageLevelCollection(PlSqlAnalysisContext ctx)
    {
        // Reads only package-level declarations and flags any text containing TABLE OF or VARRAY.
        // MemberName is the package object name, and Detail is the first identifier in the
        // declaration.
        foreach (var st in ctx.PackageDeclarations)
        {
            // 컬렉션 선언: TABLE OF ... / VARRAY(...)
            if (RxCollectionDecl.IsMatch(st.Text))
                yield return new PlSqlFinding { RuleId = "PLS013", MemberName = ctx.ObjectName, Line = st.Line, StatementIndex = st.Index, Detail = RxIdent.Match(st.Text).Value };
        }
    }

    // ── PLS014: SELECT INTO 받는 변수를 직접 타입으로 선언 ───────────────
    private static IEnumerable<PlSqlFinding> DetectMissingTypeAnchor(PlSqlAnalysisContext ctx)
    {
        foreach (var member in ctx.Members)
        {
            // First pass: gathers variables that receive a bare column through SELECT INTO. Second
            // pass: flags their scalar-typed declarations.
            var intoTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var st in member.Unit.Statements)
                if (st.Kind == PlSqlStatementKind.SelectInto)
                {
                    // Lazily captures the select list and the INTO list, up to FROM, a semicolon
                    // or end of text. SELECT ename, sal INTO l_name, l_sal FROM emp gives the
                    // columns ename and sal and the targets l_name and l_sal.
                    var im = Regex.Match(st.Text, @"\bSELECT\s+(.*?)\s+INTO\s+([^;]*?)(?:\s+FROM\b|;|$)", RegexOptions.IgnoreCase);
                    if (!im.Success) continue;
                    var cols = im.Groups[1].Value.Split(',');
                    var targets = im.Groups[2].Value.Split(',');
                    // Columns and targets are paired by position after splitting on commas, and
                    // pairing stops at the shorter list.
                    for (int i = 0; i < Math.Min(cols.Length, targets.Length); i++)
                    {
                        // A bare column is a name or qualifier.name, so an expression such as
                        // NVL(a,0) or COUNT(*) adds no target.
                        if (!RxBareColumn.IsMatch(cols[i].Trim())) continue; // 단순 컬럼일 때만
                        var t = RxIdent.Match(targets[i]);
                        if (t.Success) intoTargets.Add(t.Value);
                    }
                }
            if (intoTargets.Count == 0) continue;
            foreach (var st in member.Unit.Statements)
            {
                // Any declaration containing % is skipped, which covers both %TYPE and %ROWTYPE
                // anchors.
                if (st.Kind != PlSqlStatementKind.Declaration || st.Text.Contains('%')) continue;
                var declName = RxIdent.Match(st.Text);
                if (!declName.Success || !intoTargets.Contains(declName.Value)) continue;
                // Strips the declared name to leave the type. "l_name VARCHAR2(20);" leaves
                // "VARCHAR2(20);", and a finding needs ScalarTypes to contain VARCHAR2.
                var typePart = Regex.Replace(st.Text, @"^\s*[A-Za-z_$#][A-Za-z0-9_$#]*\s+", "").Trim();
                var tm = RxIdent.Match(typePart);
                if (!tm.Success || !PlSqlPatterns.ScalarTypes.Contains(tm.Value.ToUpperInvariant()))
                    continue; // 이미 %TYPE/%ROWTYPE이거나 사용자 타입이면 넘어가요
                yield return Make(member, st, "PLS014", declName.Value);
            }
        }
    }

    // ── PLS015: DBMS_OUTPUT 운영 잔존 ────────────────────────────────────
    private static IEnumerable<PlSqlFinding> DetectDbmsOutput(PlSqlAnalysisContext ctx)
    {
        // Scans the whole source text, giving one finding per occurrence with no statement index.
        foreach (Match m in Regex.Matches(ctx.Source, @"\bDBMS_OUTPUT\.PUT_LINE\b", RegexOptions.IgnoreCase))
        {
            int line = LineOf(ctx.Source, m.Index);
            yield return new PlSqlFinding { RuleId = "PLS015", MemberName = MemberAt(ctx, line), Line = line };
        }
    }

    // ── PLS016: 모듈 간 재귀(호출 그래프 순환) — Tarjan ─────────────────
    private static IEnumerable<PlSqlFinding> DetectCallCycles(PlSqlAnalysisContext ctx)
    {
        foreach (var cycle in ctx.CallGraph.Cycles)
        {
            // Each cycle is a list of member names. The finding is attributed to the first name,
            // and Detail joins the names with arrows, for example "a → b".
            var path = string.Join(" → ", cycle);
            var member = ctx.Members.FirstOrDefault(m => m.Name.Equals(cycle[0], StringComparison.OrdinalIgnoreCase));
            // Line is the start line of the member named first, or 0 when no analysed member has
            // that name.
            yield return new PlSqlFinding { RuleId = "PLS016", MemberName = cycle[0], Detail = path, Line = member?.Unit.StartLine ?? 0 };
        }
    }

    // ── 공통 ─────────────────────────────────────────────────────────────
    private static PlSqlFinding Make(PlSqlMemberAnalysis m, PlSqlStatement st, string ruleId, string detail)
    {
        // A statement outside all loops gets LoopDepth 0 and an empty estimate list.
        var loops = m.EnclosingLoops(st.Index);
        return new PlSqlFinding { RuleId = ruleId, MemberName = m.Name, Line = st.Line, StatementIndex = st.Index, Detail = detail, LoopDepth = loops.Count, Iterations = Estimate(loops, m) };
    }

    /// <summary>
    /// One estimate per loop, in the order given. ToList fixes the list so the finding does not
    /// re-run the estimates.
    /// </summary>
    private static IReadOnlyList<PlSqlIterationEstimate> Estimate(IEnumerable<PlSqlNaturalLoop> loops, PlSqlMemberAnalysis m)
        => loops.Select(l => PlSqlCostModel.EstimateIterations(l, m)).ToList();

    /// <summary>매개변수 목록을 최상위 콤마로 나눠요(괄호 안 콤마는 보존).</summary>
    private static IEnumerable<string> SplitParams(string paramList)
    {
        // Depth tracks parentheses, so only commas at depth 0 split. "a IN NUMBER, b OUT t(1,2)"
        // gives "a IN NUMBER" and " b OUT t(1,2)", with surrounding spaces kept. An empty string
        // yields nothing.
        int depth = 0, start = 0;
        for (int i = 0; i < paramList.Length; i++)
        {
            if (paramList[i] == '(') depth++;
            else if (paramList[i] == ')') depth--;
            else if (paramList[i] == ',' && depth == 0) { yield return paramList[start..i]; start = i + 1; }
        }
        // Emits the piece after the last top-level comma. A list ending in a comma produces no
        // empty trailing piece.
        if (start < paramList.Length) yield return paramList[start..];
    }

    private static int LineOf(string src, int index)
    {
        int line = 1;
        for (int i = 0; i < index && i < src.Length; i++) if (src[i] == '\n') line++;
        return line;
    }

    /// <summary>바로 앞(200자 이내)에 "의도", "intentional" 같은 표시가 있으면 의도한 것으로 봐요.</summary>
    private static bool HasIntentionalMarkerAbove(string src, int index)
    {
        // The window is up to 200 characters before the match plus its first character. It is
        // searched for a -- comment beginning with a marker word, so "-- intentional" on the line
        // above is found, and so is one further up within range.
        int start = Math.Max(0, index - 200);
        var prefix = src[start..Math.Min(src.Length, index + 1)];
        return Regex.IsMatch(prefix, @"--\s*(intentional|의도|의도적|deliberate)", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Picks the member with the greatest start line not after the given line, ignoring units whose
    /// Kind is BODY. It falls back to the object name when none qualifies.
    /// </summary>
    private static string MemberAt(PlSqlAnalysisContext ctx, int line)
    {
        // 그 줄 이전에 시작하는 멤버 중 가장 가까운 것의 이름을 찾아요
        var member = ctx.Members
            .Where(m => m.Unit.Kind != "BODY" && m.Unit.StartLine <= line)
            .OrderByDescending(m => m.Unit.StartLine)
            .FirstOrDefault();
        return member?.Name ?? ctx.ObjectName;
    }

    // 컴파일된 정규식.
    private static readonly Regex RxCursorName = new(@"^\s*(?:OPEN|CLOSE)\s+([A-Za-z_$#][A-Za-z0-9_$#.]*)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Allows whitespace inside the parentheses, so COUNT( * ) also matches.
    /// </summary>
    private static readonly Regex RxCountStar = new(@"\bCOUNT\s*\(\s*\*\s*\)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Identifiers start with a letter, _, $ or #, and both letter cases are listed. Match returns
    /// the first such run anywhere in the input.
    /// </summary>
    private static readonly Regex RxIdent = new(@"[A-Za-z_$#][A-Za-z0-9_$#]*", RegexOptions.Compiled);
    /// <summary>
    /// Matches TABLE OF with any whitespace between the words, or VARRAY, anywhere in the
    /// declaration.
    /// </summary>
    private static readonly Regex RxCollectionDecl = new(@"\b(TABLE\s+OF|VARRAY)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex RxParamList = new(@"\(([\s\S]*)\)", RegexOptions.Compiled);
    /// <summary>
    /// Anchored at both ends. It accepts ename or e.ename, including spaces around the dot, but not
    /// an alias after the column.
    /// </summary>
    private static readonly Regex RxBareColumn = new(@"^[A-Za-z_$#][A-Za-z0-9_$#]*(\s*\.\s*[A-Za-z_$#][A-Za-z0-9_$#]*)?$", RegexOptions.Compiled);
}
