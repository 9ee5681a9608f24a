/*
 * Computes structural complexity metrics for PL/SQL source text already held in memory and turns
 * them into one verdict per object. AnalyzeCore rejects empty or wrapped text, reads statements
 * and splits them into member units, then tries once to build a call graph that every member
 * shares. AnalyzeMember builds a control-flow graph per member for cyclomatic complexity, walks
 * the statement list with a frame stack for cognitive complexity and nesting depth, and takes
 * recursion flags from the call graph before grading. Aggregate makes the worst graded member the
 * object's outcome and reports members it could not measure as undetermined or as a lower bound.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using MelraFen.Core.Optimization.PlSql;
using Abs = MelraFen.Abstractions;

namespace MelraFen.Core.Analysis.Complexity;

/// <summary>
/// 프로시저·함수·패키지·타입·트리거의 PL/SQL 구조적 복잡도.
/// 서버 접속 없음. PlSqlStatementReader·PlSqlSourceSplitter·PlSqlCallGraph·PlSqlCfgBuilder 를
/// 그대로 소비한다.
/// </summary>
/// <remarks>
/// 개별 멤버 실패를 Undetermined 로 표면화. 호출자는 이미 확보한 소스 문자열을 넘긴다(파일/DB 접근 없음).
/// </remarks>
public sealed class PlSqlComplexityAnalyzer
{
    /// <summary>
    /// Reason keys are stored on results next to Korean fallback text; Cx_NA keys go on
    /// NotAnalyzable objects and Cx_Undet keys on undetermined members.
    /// </summary>
    public const string ReasonEmptySourceKey = "Cx_NA_EmptySource";
    public const string ReasonWrappedKey = "Cx_NA_Wrapped";
    public const string ReasonMaskFallbackKey = "Cx_Undet_MaskFallback";
    public const string ReasonCfgIncompleteKey = "Cx_Undet_CfgIncomplete";
    public const string ReasonNoDominatorsKey = "Cx_Undet_NoDominators";
    public const string ReasonNoStatementsKey = "Cx_Undet_NoStatements";
    public const string ReasonCogWalkDesyncKey = "Cx_Undet_CogWalkDesync";
    public const string NoteEmbeddedSqlKey = "Cx_Note_EmbeddedSql";
    public const string NoteCallGraphUnavailableKey = "Cx_Note_CallGraphUnavailable";
    public const string NotePartialMembersKey = "Cx_Note_PartialMembers";
    public const string ReasonWorstMemberKey = "Cx_Reason_WorstMember";

    /// <summary>
    /// Matches a header line naming PACKAGE, PROCEDURE, FUNCTION, TYPE or TRIGGER (CREATE and OR
    /// REPLACE optional) with the word WRAPPED later on that same line; Multiline lets ^ match at
    /// any line start inside the scanned head.
    /// </summary>
    private static readonly Regex RxWrapped = new(
        @"^\s*(CREATE\s+(OR\s+REPLACE\s+)?)?(PACKAGE|PROCEDURE|FUNCTION|TYPE|TRIGGER)\s+(BODY\s+)?[^\n]*\bWRAPPED\b",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Only the conditional form of CONTINUE is a branch, so a bare CONTINUE adds nothing to either
    /// the cognitive or the lexical count.
    /// </summary>
    private static readonly Regex RxContinueWhen = new(@"^\s*CONTINUE\s+WHEN\b", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Tells a subprogram declaration that has a body (IS or AS present) apart from one without, so
    /// only the former opens a frame in the cognitive walk.
    /// </summary>
    private static readonly Regex RxIsOrAs = new(@"\b(IS|AS)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Word boundaries keep identifiers such as ORDER_ID or BRAND from counting as OR or AND.
    /// </summary>
    private static readonly Regex RxBoolOp = new(@"\bAND\b|\bOR\b", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// The AND inside BETWEEN x AND y is a range separator, so BooleanRuns subtracts one AND per
    /// BETWEEN.
    /// </summary>
    private static readonly Regex RxBetween = new(@"\bBETWEEN\b", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// The wrap check looks only at the first 4096 characters of the source.
    /// </summary>
    private const int WrapScanBytes = 4096;

    public ComplexityObjectResult Analyze(string owner, string name, Abs.DbObjectType type,
        string source, CancellationToken ct)
        => AnalyzeCore(owner, name, type, source, ct, false);

    /// <summary>
    /// When simulateCallGraphUnavailable is true the call graph is never built, so recursion flags
    /// stay null and the unavailable note is added.
    /// </summary>
    internal ComplexityObjectResult AnalyzeCore(string owner, string name, Abs.DbObjectType type,
        string source, CancellationToken ct, bool simulateCallGraphUnavailable)
    {
        if (string.IsNullOrWhiteSpace(source))
            return NotAnalyzable(owner, name, type, ReasonEmptySourceKey, "소스를 읽지 못했습니다");
        // Slicing avoids running the regex over very large bodies; a WRAPPED header beyond the
        // first 4096 characters is not detected here.
        var head = source.Length <= WrapScanBytes ? source : source[..WrapScanBytes];
        if (RxWrapped.IsMatch(head))
            return NotAnalyzable(owner, name, type, ReasonWrappedKey, "래핑된 소스는 구문 분석 불가");
        // Source that is not blank but yields no statements is reported with the same empty-source
        // reason.
        var stmts = PlSqlStatementReader.Read(source, out var diag);
        if (stmts.Count == 0)
            return NotAnalyzable(owner, name, type, ReasonEmptySourceKey, "소스를 읽지 못했습니다");

        var members = PlSqlSourceSplitter.Split(stmts, name.ToUpperInvariant());

        // The splitter's member list is still used here so that each member is named in the
        // result, even though none of them is measured.
        if (diag.MaskingFallbackUsed)
        {
            // 마스킹 포기 경로: 텍스트가 전부 Code 로 해석돼 구조 판정을 신뢰할 수 없으므로
            // 모든 멤버를 Undetermined 로 둔다.
            var fallbackMembers = members
                .Select(u => Undetermined(u, ReasonMaskFallbackKey,
                    "마스킹을 포기해 텍스트 판정을 신뢰할 수 없습니다", null))
                .ToList();
            // Both flags are false, so no notes are added; since no member has an outcome,
            // Aggregate returns an Undetermined verdict for the object.
            return Aggregate(owner, name, type, fallbackMembers, false, false);
        }

        PlSqlCallGraph? callGraph = null;
        if (!simulateCallGraphUnavailable)
        {
            // Any exception while building the call graph is swallowed; analysis goes on without
            // recursion data and the object gets a note saying so.
            try { callGraph = PlSqlCallGraph.Build(members); }
            catch { callGraph = null; }
        }
        bool callGraphUnavailable = callGraph is null;

        var results = new List<ComplexityMemberResult>(members.Count);
        bool anyEmbeddedSql = false;
        foreach (var unit in members)
        {
            // Cancellation is checked only between members, so a member whose analysis has started
            // runs to completion.
            ct.ThrowIfCancellationRequested();
            var mr = AnalyzeMember(unit, callGraph, callGraphUnavailable);
            // Only graded members carry metrics, so embedded SQL in undetermined members does not
            // trigger the note.
            if (mr.Metrics is not null && mr.Metrics.EmbeddedSqlCount > 0) anyEmbeddedSql = true;
            results.Add(mr);
        }
        return Aggregate(owner, name, type, results, callGraphUnavailable, anyEmbeddedSql);
    }

    private static ComplexityMemberResult AnalyzeMember(PlSqlMemberUnit unit, PlSqlCallGraph? callGraph, bool callGraphUnavailable)
    {
        var stmts = unit.Statements;
        if (stmts.Count == 0)
            return Undetermined(unit, ReasonNoStatementsKey, "문장이 없습니다", null);
        var cfg = new PlSqlCfgBuilder().Build(unit.Name, stmts);
        if (!cfg.IsComplete)
        {
            // With an incomplete CFG the lexical decision count is still attached, giving callers
            // an approximate figure alongside the undetermined reason.
            var lex = ComputeLexicalCc(stmts);
            var reason = cfg.IncompleteReason;
            var fallbackReason = string.IsNullOrEmpty(reason) ? "제어흐름 구성 실패" : "제어흐름 구성 실패(" + reason + ")";
            return Undetermined(unit, ReasonCfgIncompleteKey, fallbackReason, lex);
        }
        // ComputeCc relies on dominator reachability to ignore dead blocks, so without it no
        // cyclomatic value is produced.
        if (cfg.Dominators is null)
            return Undetermined(unit, ReasonNoDominatorsKey, "도달성 보정 불가(지배자 트리 없음)", null);
        int cc = ComputeCc(cfg);
        var walk = WalkCognitive(stmts);
        int cog = walk.Cognitive;
        int depth = walk.MaxDepth;
        // Any unmatched open or close during the walk discards the whole member, including the
        // already computed cyclomatic value.
        if (walk.Anomalies > 0)
            return Undetermined(unit, ReasonCogWalkDesyncKey, "구조 스택 걷기 비동기(짝 불일치)", null);

        // Null means recursion is unknown because there is no call graph, which differs from
        // false.
        bool? recursive = null;
        bool? recursiveAdjusted = null;
        if (!callGraphUnavailable && callGraph is not null)
        {
            var key = unit.Name.ToUpperInvariant();
            // recursive is true when the member appears in any cycle, including mutual recursion;
            // recursiveAdjusted is true only for a one-member cycle (a direct self-call), and only
            // that adds 1 to cognitive.
            recursive = callGraph.Cycles.Any(c => c.Any(m => string.Equals(m, key, StringComparison.OrdinalIgnoreCase)));
            recursiveAdjusted = callGraph.Cycles.Any(c => c.Count == 1 && string.Equals(c[0], key, StringComparison.OrdinalIgnoreCase));
        }
        if (recursiveAdjusted == true) cog++;

        int loc = ComputeLoc(stmts);
        int embeddedSql = CountEmbeddedSql(stmts);
        var metrics = new PlSqlMetrics(cc, cog, depth, loc, stmts.Count, embeddedSql, recursive, recursiveAdjusted);
        var outcome = ComplexityGrader.GradePlSql(metrics);
        return new ComplexityMemberResult(unit.Name, unit.Kind, unit.StartLine, metrics, outcome, null, null, null);
    }

    /// <summary>
    /// Cyclomatic complexity E − N + 2 over reachable blocks only; 4 reachable blocks with 5 edges
    /// between them give 5 − 4 + 2 = 3. Callers must pass a CFG with dominators, because a null one
    /// skips every block.
    /// </summary>
    internal static int ComputeCc(PlSqlCfg cfg)
    {
        var dom = cfg.Dominators;
        int reachIndices = 0, reachEdgeTargets = 0;
        foreach (var b in cfg.Blocks)
        {
            if (dom is null || !dom.IsReachable(b.Id)) continue;
            reachIndices++;
            foreach (var t in b.Successors)
                if (dom.IsReachable(t)) reachEdgeTargets++;
        }
        // The floor of 1 keeps a straight-line body, or any degenerate count, at the minimum
        // complexity.
        return Math.Max(1, reachEdgeTargets - reachIndices + 2);
    }

    /// <summary>
    /// Block frames only pair BEGIN with END and never add depth; every other kind counts toward
    /// nesting.
    /// </summary>
    private enum Fk { If, Case, Loop, Handler, Subprog, Block }
    private sealed class Frame
    {
        public Fk Kind;
        /// <summary>
        /// BodyStarted marks that a subprogram's first BEGIN has been seen, so later BEGINs are
        /// ordinary blocks; IsSubprogBody marks the block whose END also closes the subprogram
        /// frame.
        /// </summary>
        public bool BodyStarted;
        public bool IsSubprogBody;
    }

    /// <summary>
    /// Cognitive score adds 1 plus current depth for each nesting structure and a flat 1 for ELSIF,
    /// ELSE, GOTO and conditional exits; MaxDepth is the deepest non-Block nesting reached;
    /// Anomalies counts pairing mismatches.
    /// </summary>
    internal static (int Cognitive, int MaxDepth, int Anomalies) WalkCognitive(IReadOnlyList<PlSqlStatement> stmts)
    {
        var frames = new List<Frame>();
        int cog = 0, maxDepth = 0, anomalies = 0;

        int Depth() => frames.Count(o => o.Kind != Fk.Block);
        Fk? NearestStruct()
        {
            for (int i = frames.Count - 1; i >= 0; i--)
                if (frames[i].Kind != Fk.Block) return frames[i].Kind;
            return null;
        }
        // Removes the nearest frame of the target kind and everything above it; a missing target
        // or frames left above it each count as an anomaly, and a missing target removes nothing.
        void PopNearest(Fk target)
        {
            int hit = -1;
            for (int i = frames.Count - 1; i >= 0; i--)
            {
                if (frames[i].Kind == target) { hit = i; break; }
            }
            if (hit < 0) { anomalies++; return; }
            if (hit != frames.Count - 1) anomalies++;
            frames.RemoveRange(hit, frames.Count - hit);
        }

        for (int idx = 0; idx < stmts.Count; idx++)
        {
            var s = stmts[idx];

            // A WHEN under a CASE is a CASE branch and adds nothing; any other WHEN is treated as
            // an exception handler.
            if (s.Head == "WHEN")
            {
                if (NearestStruct() == Fk.Case) continue;
                // Consecutive handlers are siblings, so the previous handler frame is replaced
                // rather than nested and each sibling scores at the same depth.
                if (frames.Count > 0 && frames[^1].Kind == Fk.Handler) frames.RemoveAt(frames.Count - 1);
                cog += 1 + Depth();
                frames.Add(new Frame { Kind = Fk.Handler });
                if (Depth() > maxDepth) maxDepth = Depth();
                continue;
            }

            switch (s.Kind)
            {
                case PlSqlStatementKind.If:
                    // Example: an IF directly inside one LOOP scores 1 + 1 = 2 and the LOOP itself
                    // scored 1 + 0, giving 3 before any boolean operators.
                    cog += 1 + Depth();
                    frames.Add(new Frame { Kind = Fk.If });
                    if (Depth() > maxDepth) maxDepth = Depth();
                    cog += BooleanRuns(s.Text);
                    break;
                // ELSIF and ELSE add a flat 1 with no depth increment and push no frame, because
                // they continue the IF that is already open.
                case PlSqlStatementKind.ElsIf:
                    cog += 1;
                    cog += BooleanRuns(s.Text);
                    break;
                case PlSqlStatementKind.Else:
                    cog += 1;
                    break;
                case PlSqlStatementKind.EndIf:
                    PopNearest(Fk.If);
                    break;
                case PlSqlStatementKind.Case:
                    cog += 1 + Depth();
                    frames.Add(new Frame { Kind = Fk.Case });
                    if (Depth() > maxDepth) maxDepth = Depth();
                    cog += BooleanRuns(s.Text);
                    break;
                case PlSqlStatementKind.EndCase:
                    PopNearest(Fk.Case);
                    break;
                case PlSqlStatementKind.LoopStart:
                case PlSqlStatementKind.ForRangeLoop:
                case PlSqlStatementKind.ForCursorLoop:
                    cog += 1 + Depth();
                    frames.Add(new Frame { Kind = Fk.Loop });
                    if (Depth() > maxDepth) maxDepth = Depth();
                    break;
                case PlSqlStatementKind.WhileLoop:
                    cog += 1 + Depth();
                    frames.Add(new Frame { Kind = Fk.Loop });
                    if (Depth() > maxDepth) maxDepth = Depth();
                    cog += BooleanRuns(s.Text);
                    break;
                case PlSqlStatementKind.EndLoop:
                    PopNearest(Fk.Loop);
                    break;
                case PlSqlStatementKind.WhenHandler:
                    if (frames.Count > 0 && frames[^1].Kind == Fk.Handler) frames.RemoveAt(frames.Count - 1);
                    cog += 1 + Depth();
                    frames.Add(new Frame { Kind = Fk.Handler });
                    if (Depth() > maxDepth) maxDepth = Depth();
                    break;
                case PlSqlStatementKind.BeginBlock:
                    // The first BEGIN after a subprogram declaration becomes that subprogram's
                    // body block, so its END can close both frames together.
                    if (frames.Count > 0 && frames[^1].Kind == Fk.Subprog && !frames[^1].BodyStarted)
                    {
                        frames[^1].BodyStarted = true;
                        frames.Add(new Frame { Kind = Fk.Block, IsSubprogBody = true });
                        break;
                    }
                    frames.Add(new Frame { Kind = Fk.Block });
                    break;
                case PlSqlStatementKind.ProcedureDecl:
                case PlSqlStatementKind.FunctionDecl:
                    // A declaration at index 0 or one without IS or AS opens no frame; otherwise
                    // the Subprog frame raises depth for everything nested in it.
                    bool hasBody = idx > 0 && RxIsOrAs.IsMatch(s.Text);
                    if (!hasBody) break;
                    frames.Add(new Frame { Kind = Fk.Subprog, BodyStarted = false });
                    if (Depth() > maxDepth) maxDepth = Depth();
                    break;
                case PlSqlStatementKind.EndBlock:
                    // Open handler frames end at the block's END, so they are cleared before
                    // searching for the Block or Subprog frame to close.
                    while (frames.Count > 0 && frames[^1].Kind == Fk.Handler)
                        frames.RemoveAt(frames.Count - 1);
                    int hit = -1;
                    for (int j = frames.Count - 1; j >= 0; j--)
                    {
                        if (frames[j].Kind is Fk.Block or Fk.Subprog) { hit = j; break; }
                    }
                    if (hit < 0) { anomalies++; break; }
                    if (hit != frames.Count - 1) anomalies++;
                    var closed = frames[hit];
                    frames.RemoveRange(hit, frames.Count - hit);
                    // Closing a subprogram body also removes its Subprog frame; finding no such
                    // frame directly beneath is an anomaly.
                    if (closed.Kind == Fk.Block && closed.IsSubprogBody)
                    {
                        if (frames.Count > 0 && frames[^1].Kind == Fk.Subprog) frames.RemoveAt(frames.Count - 1);
                        else anomalies++;
                    }
                    break;
                case PlSqlStatementKind.Goto:
                    cog += 1;
                    break;
                case PlSqlStatementKind.ExitWhen:
                    cog += 1;
                    cog += BooleanRuns(s.Text);
                    break;
                case PlSqlStatementKind.Continue:
                    if (RxContinueWhen.IsMatch(s.Text))
                    {
                        cog += 1;
                        cog += BooleanRuns(s.Text);
                    }
                    break;
                // Assignments and RETURN add only for boolean operator runs in their expression,
                // with no structural increment.
                case PlSqlStatementKind.Assignment:
                    cog += BooleanRuns(s.Text);
                    break;
                case PlSqlStatementKind.Return:
                    cog += BooleanRuns(s.Text);
                    break;
            }
        }

        // Frames still open after the last statement count as one anomaly, however many remain.
        if (frames.Count > 0) anomalies++;
        return (cog, maxDepth, anomalies);
    }

    /// <summary>
    /// Counts runs of like boolean operators: "a AND b AND c OR d" gives tokens AND, AND, OR and
    /// scores 2, because one run of ANDs plus one OR.
    /// </summary>
    private static int BooleanRuns(string text)
    {
        var ops = RxBoolOp.Matches(text);
        if (ops.Count == 0) return 0;
        var tokens = new List<string>(ops.Count);
        foreach (Match m in ops) tokens.Add(m.Value.ToUpperInvariant());

        int betweenCount = RxBetween.Matches(text).Count;
        for (int i = 0; i < betweenCount; i++)
        {
            // Each BETWEEN removes the first remaining AND token, wherever it sits in the list; "x
            // BETWEEN 1 AND 5 AND y" leaves one AND and scores 1.
            int ai = tokens.FindIndex(t => t == "AND");
            if (ai >= 0) tokens.RemoveAt(ai);
        }

        if (tokens.Count == 0) return 0;
        int runs = 1;
        for (int i = 1; i < tokens.Count; i++)
            if (tokens[i] != tokens[i - 1]) runs++;
        return runs;
    }

    /// <summary>
    /// Decision-point count plus 1 from statement kinds alone, used when no CFG is available; every
    /// WHEN head counts, CASE branches included, while CASE and ELSE themselves do not. An IF with
    /// one ELSIF inside a loop gives 3 + 1 = 4.
    /// </summary>
    internal static int ComputeLexicalCc(IReadOnlyList<PlSqlStatement> stmts)
    {
        int lex = 0;
        foreach (var s in stmts)
        {
            if (s.Head == "WHEN"
                || s.Kind == PlSqlStatementKind.If
                || s.Kind == PlSqlStatementKind.ElsIf
                || s.Kind == PlSqlStatementKind.LoopStart
                || s.Kind == PlSqlStatementKind.WhileLoop
                || s.Kind == PlSqlStatementKind.ForRangeLoop
                || s.Kind == PlSqlStatementKind.ForCursorLoop
                || s.Kind == PlSqlStatementKind.ExitWhen
                || (s.Kind == PlSqlStatementKind.Continue && RxContinueWhen.IsMatch(s.Text)))
                lex++;
        }
        return lex + 1;
    }

    /// <summary>
    /// Requires at least one statement; AnalyzeMember returns undetermined before reaching here
    /// when the list is empty.
    /// </summary>
    private static int ComputeLoc(IReadOnlyList<PlSqlStatement> stmts)
    {
        int first = stmts[0].Line;
        int last = stmts[^1].Line;
        return last - first + 1;
    }

    private static int CountEmbeddedSql(IReadOnlyList<PlSqlStatement> stmts)
    {
        int n = 0;
        foreach (var s in stmts)
        {
            switch (s.Kind)
            {
                case PlSqlStatementKind.SelectInto:
                case PlSqlStatementKind.InsertValues:
                case PlSqlStatementKind.UpdateStatement:
                case PlSqlStatementKind.DeleteStatement:
                case PlSqlStatementKind.MergeStatement:
                case PlSqlStatementKind.DynamicExecute:
                case PlSqlStatementKind.CursorOpenFor:
                    n++;
                    continue;
            }
        }
        return n;
    }

    private static ComplexityObjectResult Aggregate(string owner, string name, Abs.DbObjectType type,
        IReadOnlyList<ComplexityMemberResult> members, bool callGraphUnavailable, bool anyEmbeddedSql)
    {
        // Notes are collected first, but the empty-members path below returns an empty notes array
        // instead.
        var notes = new List<string>();
        if (callGraphUnavailable) notes.Add("호출그래프 미산출 — 재귀 가산 미반영(낮게 측정될 수 있음)·재귀/순환 미확인");
        if (anyEmbeddedSql) notes.Add("내장 SQL 의 질의 복잡도는 등급에 반영되지 않음");
        if (members.Count == 0)
            return NotAnalyzable(owner, name, type, ReasonEmptySourceKey, "소스를 읽지 못했습니다");

        var graded = members.Where(m => m.Outcome is not null).ToList();
        int undetermined = members.Count - graded.Count;
        bool packageKind = type is Abs.DbObjectType.Package or Abs.DbObjectType.PackageBody;

        if (graded.Count == 0)
        {
            // With no graded member, the object takes the reason of the first member that has one
            // and appends the total member count.
            var first = members.First(m => m.UndeterminedReasonKey is not null);
            var fallback = $"{first.UndeterminedReasonFallback} (멤버 {members.Count}개 전부)";
            return new ComplexityObjectResult(owner, name, type, ComplexityVerdictKind.Undetermined,
                null, null, first.UndeterminedReasonKey, fallback, members, null, null, notes);
        }

        var worst = graded[0];
        foreach (var m in graded)
            if (m.Outcome!.Grade > worst.Outcome!.Grade ||
                (m.Outcome.Grade == worst.Outcome.Grade && m.StartLine < worst.StartLine))
                worst = m;
        var outcome = worst.Outcome!;
        // For packages, the worst member's name is put in front of the reason text so the object
        // verdict shows where it came from.
        if (packageKind)
            outcome = outcome with { ReasonFallback = $"최악 멤버 {worst.MemberName}: {outcome.ReasonFallback}" };
        // With every member graded the verdict is Graded; otherwise it is GradedLowerBound, since
        // excluded members could only raise the worst grade.
        if (undetermined == 0)
        {
            return new ComplexityObjectResult(owner, name, type, ComplexityVerdictKind.Graded,
                outcome.Grade, outcome, null, null, members, worst.Metrics, null, notes);
        }
        notes.Add($"미판정 멤버 {undetermined}개 제외");
        return new ComplexityObjectResult(owner, name, type, ComplexityVerdictKind.GradedLowerBound,
            outcome.Grade, outcome, null, null, members, worst.Metrics, null, notes);
    }

    /// <summary>
    /// Undetermined members carry no metrics or outcome; lexical is set only by the incomplete-CFG
    /// path.
    /// </summary>
    private static ComplexityMemberResult Undetermined(PlSqlMemberUnit unit, string key, string fallback, int? lexical)
        => new(unit.Name, unit.Kind, unit.StartLine, null, null, key, fallback, lexical);

    /// <summary>
    /// Object-level rejection with no members and no notes, used before any member can be analyzed.
    /// </summary>
    private static ComplexityObjectResult NotAnalyzable(string owner, string name, Abs.DbObjectType type, string key, string fallback)
        => new(owner, name, type, ComplexityVerdictKind.NotAnalyzable, null, null, key, fallback,
            Array.Empty<ComplexityMemberResult>(), null, null, Array.Empty<string>());
}
