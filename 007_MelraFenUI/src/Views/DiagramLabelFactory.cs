/*
 * Builds one DiagramLabels object in which each property the initializer sets gets its text from
 * L.T, with a translation key and a Korean fallback. Per the class remarks, only a key's catalog
 * entry, not the property, changes the text shown. Some values keep composite-format holes such as
 * {0}, {1} and {2}, which nothing here fills. For example, WarnUnclosedComment has three holes and
 * LaneFolded has two. So whoever formats a label must pass at least as many arguments as its
 * highest index plus one. If that is string.Format, passing fewer throws a FormatException.
 */
using MelraFen.Diagrams;
using L = MelraFen.UI.Themes.L;

namespace MelraFen.UI.Views;

/// <summary>
/// 그림에 박히는 글자들을 *끝* 에서 채운다.
///
/// <para>Core 의 레이아웃은 문구를 모른다. 그래서 라벨은 DiagramKit 에 두고 (다이어그램과 함께 자란다),
/// <b>그 라벨을 고르는 곳은 UI 다</b> — L.T() 후보 뒤집기가 닿는 유일한 구간.</para>
///
/// <para>값이 곧 번역 이름이다. 바꾸면 기본 카탈로그와 영문 파일을 함께 고친다.</para>
/// </summary>
internal static class DiagramLabelFactory
{
    /// <summary>
    /// Each call creates a new object and runs every L.T lookup again, so the returned object holds
    /// the text as it resolved at that call. An instance kept from an earlier call does not refresh
    /// itself. Several properties share the same fallback under different keys, so their
    /// translations can differ. ColItem and ColEmptyItem both fall back to "항목", and LabelNone and
    /// ViewerFindNone both fall back to "없음". Keys are not unique by prefix: most use Diag_ or
    /// MiniSpec_, while LegendCycle, LegendDynamic, LabelCompileErrors, ViewerRenderFailed and
    /// ViewerBlockedRequest use Win_Diagram_ keys. Search for the exact key when renaming one.
    /// </summary>
    public static DiagramLabels Create() => new()
    {
        // ---- 그림 종류 ------------------------------------------
        KindTableIo = L.T("Diag_Kind_TableIo", "테이블 입출력"),
        KindCallGraph = L.T("Diag_Kind_CallGraph", "호출 관계"),
        KindActivity = L.T("Diag_Kind_Activity", "액티비티 (제어 흐름)"),
        KindSwimlane = L.T("Diag_Kind_Swimlane", "스윔레인"),
        KindSequence = L.T("Diag_Kind_Sequence", "시퀀스"),
        KindDfdContext = L.T("Diag_Kind_DfdContext", "DFD 컨텍스트 (레벨 0)"),
        KindDfdLevel1 = L.T("Diag_Kind_DfdLevel1", "DFD 레벨 1"),
        KindComponent = L.T("Diag_Kind_Component", "컴포넌트 의존"),
        KindErd = L.T("Diag_Kind_Erd", "ERD"),
        KindState = L.T("Diag_Kind_State", "상태 전이"),

        // ---- 액티비티 종류 --------------------------------------
        Start = L.T("Diag_Act_Start", "시작"),
        End = L.T("Diag_Act_End", "종료"),
        Decision = L.T("Diag_Act_Decision", "판정"),
        LoopHead = L.T("Diag_Act_Loop", "루프"),
        ExceptionHandler = L.T("Diag_Act_Handler", "예외 핸들러"),
        Commit = L.T("Diag_Act_Commit", "COMMIT"),
        Rollback = L.T("Diag_Act_Rollback", "ROLLBACK"),
        CommitInLoopWarn = L.T("Diag_Act_CommitInLoop", "루프 안 COMMIT"),
        DepthLabel = L.T("Diag_Act_Depth", "깊이"),
        Estimated = L.T("Diag_Act_Estimated", "반복 횟수는 추정값입니다 — 정확한 정적 추정은 이론적으로 불가능합니다."),

        // ---- 스윔레인 -------------------------------------------
        LaneUnit = L.T("Diag_Lane_Unit", "프로그램 단위"),
        LaneDepth = L.T("Diag_Lane_Depth", "호출 깊이"),
        LaneData = L.T("Diag_Lane_Data", "데이터 대상"),
        LaneException = L.T("Diag_Lane_Exception", "정상/예외"),
        LaneNormalPath = L.T("Diag_Lane_Normal", "정상 경로"),
        LaneExceptionPath = L.T("Diag_Lane_ExceptionPath", "예외 경로"),
        LaneFolded = L.T("Diag_Lane_Folded", "레인 {0}개를 {1}개로 접었습니다"),

        // ---- DFD 전개 -------------------------------------------
        DfdCaller = L.T("Diag_Dfd_Caller", "호출자"),
        DfdCallerReturn = L.T("Diag_Dfd_CallerReturn", "호출자(반환)"),
        DfdExternal = L.T("Diag_Dfd_External", "외부 오브젝트"),
        DfdRead = L.T("Diag_Dfd_Read", "읽기"),
        DfdWrite = L.T("Diag_Dfd_Write", "쓰기"),
        DfdUnbalanced = L.T("Diag_Dfd_Unbalanced", "균형 불일치 {0}건"),
        DfdBalanced = L.T("Diag_Dfd_Balanced", "레벨 0 / 레벨 1 흐름이 일치합니다"),
        UnknownDynamicSql = L.T("Diag_Unknown_DynamicSql", "동적 SQL(변수) — 대상 모름 {0}건"),

        // ---- 맨 밑 범례 -----------------------------------------
        CfgIncomplete = L.T("Diag_Cfg_Incomplete", "제어흐름그래프가 불완전합니다: {0}"),
        EmptyGraph = L.T("Diag_Empty_Graph", "그릴 것이 없습니다 — 분석 결과가 비어 있습니다"),
        NotAvailable = L.T("Diag_Not_Available", "이 오브젝트에서는 만들 수 없습니다"),
        FigureScaled = L.T("Diag_Figure_Scaled", "이 그림은 축소되었습니다 — 화면에서 확대해 보세요"),

        LegendCycle = L.T("Win_Diagram_LegendCycle", "빨간 점선 = 순환 호출 (지우지 않고 드러냅니다)"),
        LegendException = L.T("Diag_Legend_Exception", "주황 점선 = 예외 경로"),
        LegendTransaction = L.T("Diag_Legend_Transaction", "굵은 파랑 = 트랜잭션 경계"),
        LegendBackEdge = L.T("Diag_Legend_Backedge", "굵은 되돌림 = 자연 루프"),
        LegendDynamic = L.T("Win_Diagram_LegendDynamic", "⚡ = 동적 SQL"),
        LegendSubgraphApprox = L.T("Diag_Legend_SubgraphApprox", "레인은 묶음 박스로 그립니다 — Mermaid 에는 UML 액티비티 파티션이 없습니다"),

        // ---- ERD 주석 -------------------------------------------
        ErdFromCodeMark = L.T("Diag_Erd_FromCodeMark", "코드에서 참조"),
        ErdPkGuessMark = L.T("Diag_Erd_PkGuessMark", "이름으로 유추한 PK"),
        ErdColumnsUnread = L.T("Diag_Erd_ColumnsUnread", "컬럼을 읽지 못했습니다 — 딕셔너리 권한이 없거나 접속되어 있지 않습니다"),
        ErdLegendDictionary = L.T("Diag_Erd_LegendDictionary", "컬럼·키는 딕셔너리(ALL_TAB_COLUMNS / ALL_CONSTRAINTS)에서 읽었습니다"),
        ErdLegendFromCode = L.T("Diag_Erd_LegendFromCode", "딕셔너리를 못 읽어 코드에서 참조된 컬럼만 적었습니다"),
        ErdLegendUnread = L.T("Diag_Erd_LegendUnread", "컬럼을 읽지 못했습니다 — 아는 것만 적었고 없는 정보는 지어내지 않았습니다"),
        ErdColumnsUnreadWhy = L.T("Diag_Erd_ColumnsUnreadWhy", "컬럼 조회 실패: {0}"),

        // ---- 미니 명세서 ---------------------------------------
        SecOverview = L.T("MiniSpec_Sec_Overview", "개요"),
        SecInterface = L.T("MiniSpec_Sec_Interface", "인터페이스"),
        SecDataFlow = L.T("MiniSpec_Sec_DataFlow", "데이터 흐름 (DFD)"),
        SecControlFlow = L.T("MiniSpec_Sec_ControlFlow", "제어 흐름"),
        SecStructure = L.T("MiniSpec_Sec_Structure", "구조"),
        SecData = L.T("MiniSpec_Sec_Data", "데이터"),
        SecTuning = L.T("MiniSpec_Sec_Tuning", "튜닝 추천 요약"),
        SecLimits = L.T("MiniSpec_Sec_Limits", "한계와 모름"),
        SecAppendix = L.T("MiniSpec_Sec_Appendix", "부록 — 다이어그램 소스"),

        ColName = L.T("MiniSpec_Col_Name", "이름"),
        ColDirection = L.T("MiniSpec_Col_Direction", "방향"),
        ColType = L.T("MiniSpec_Col_Type", "타입"),
        ColDefault = L.T("MiniSpec_Col_Default", "기본값"),
        ColLine = L.T("MiniSpec_Col_Line", "줄"),
        ColTable = L.T("MiniSpec_Col_Table", "테이블"),
        ColOperation = L.T("MiniSpec_Col_Operation", "동작"),
        ColMember = L.T("MiniSpec_Col_Member", "멤버"),
        ColRuleId = L.T("MiniSpec_Col_RuleId", "규칙"),
        ColSeverity = L.T("MiniSpec_Col_Severity", "심각도"),
        ColTitle = L.T("MiniSpec_Col_Title", "제목"),
        ColImpact = L.T("MiniSpec_Col_Impact", "영향"),
        ColColumn = L.T("MiniSpec_Col_Column", "컬럼"),
        ColKey = L.T("MiniSpec_Col_Key", "키"),
        ColNullable = L.T("MiniSpec_Col_Nullable", "Null"),
        ColItem = L.T("MiniSpec_Col_Item", "항목"),
        ColValue = L.T("MiniSpec_Col_Value", "값"),
        ColLoopDepth = L.T("MiniSpec_Col_LoopDepth", "중첩 깊이"),
        ColHandler = L.T("MiniSpec_Col_Handler", "핸들러"),

        LabelOwner = L.T("MiniSpec_Lbl_Owner", "소유자"),
        LabelType = L.T("MiniSpec_Lbl_Type", "종류"),
        LabelLines = L.T("MiniSpec_Lbl_Lines", "줄 수"),
        LabelTables = L.T("MiniSpec_Lbl_Tables", "테이블"),
        LabelSelects = L.T("MiniSpec_Lbl_Selects", "SELECT"),
        LabelDml = L.T("MiniSpec_Lbl_Dml", "DML"),
        LabelDynamic = L.T("MiniSpec_Lbl_Dynamic", "동적 SQL"),
        LabelCalls = L.T("MiniSpec_Lbl_Calls", "호출"),
        LabelGeneratedAt = L.T("MiniSpec_Lbl_GeneratedAt", "생성 일시"),
        LabelTool = L.T("MiniSpec_Lbl_Tool", "분석 도구"),
        LabelReturns = L.T("MiniSpec_Lbl_Returns", "반환형"),
        LabelNone = L.T("MiniSpec_Lbl_None", "없음"),
        LabelCrudMatrix = L.T("MiniSpec_Lbl_CrudMatrix", "CRUD 매트릭스"),
        LabelTableDetail = L.T("MiniSpec_Lbl_TableDetail", "테이블 상세"),
        LabelCompileErrors = L.T("Win_Diagram_CompileErrorBanner",
            "이 오브젝트는 컴파일 오류가 있습니다({0}건). 분석 결과가 실제 실행 코드와 다를 수 있습니다."),
        LabelNoFigures = L.T("MiniSpec_NoFigureWarn",
            "그림을 하나도 고르지 않았습니다 — 표만 나갑니다."),
        LabelSourceOf = L.T("MiniSpec_Lbl_SourceOf", "분석 산출물"),
        FigureCaption = L.T("MiniSpec_FigureCaption", "그림 {0}. {1} — 출처: {2}"),

        SeverityHigh = L.T("MiniSpec_Sev_High", "높음"),
        SeverityMid = L.T("MiniSpec_Sev_Mid", "보통"),
        SeverityLow = L.T("MiniSpec_Sev_Low", "낮음"),

        // ---- WebView2 에 박히는 글 -----------------------------
        ViewerZoomIn = L.T("Diag_Viewer_ZoomIn", "확대"),
        ViewerZoomOut = L.T("Diag_Viewer_ZoomOut", "축소"),
        ViewerReset = L.T("Diag_Viewer_Reset", "초기화"),
        ViewerFit = L.T("Diag_Viewer_Fit", "전체 보기"),
        ViewerHint = L.T("Diag_Viewer_Hint", "드래그 = 이동 · 휠 = 확대/축소 · 더블클릭 = 초기화"),
        ViewerRenderFailed = L.T("Win_Diagram_JsRenderFailed", "렌더 실패"),
        ViewerBlockedRequest = L.T("Win_Diagram_BlockedRequest", "외부 요청을 차단했습니다"),

        LightboxHint = L.T("MiniSpec_Lightbox_Hint", "눌러서 크게 보기"),
        LightboxClose = L.T("MiniSpec_Lightbox_Close", "닫기"),

        // ---- 컬럼 IN/OUT ----------------------------------------
        KindColumnIo = L.T("Diag_Kind_ColumnIo", "컬럼 입출력"),
        SecColumnIo = L.T("MiniSpec_Sec_ColumnIo", "컬럼 IN/OUT"),
        ColColumnIn = L.T("MiniSpec_Col_ColumnIn", "읽는 컬럼"),
        ColColumnOut = L.T("MiniSpec_Col_ColumnOut", "쓰는 컬럼"),
        ColColumnRole = L.T("MiniSpec_Col_ColumnRole", "역할"),
        ColColumnUnknown = L.T("MiniSpec_Col_ColumnUnknown", "모름"),
        ColColumnNote = L.T("MiniSpec_Col_ColumnNote", "비고"),
        ColIoRawFragment = L.T("Diag_ColIo_RawFragment", "원문"),

        // 역할
        RoleProjection = L.T("Diag_ColIo_RoleProjection", "SELECT 목록"),
        RoleFilter = L.T("Diag_ColIo_RoleFilter", "조건(WHERE)"),
        RoleJoin = L.T("Diag_ColIo_RoleJoin", "조인"),
        RoleOrder = L.T("Diag_ColIo_RoleOrder", "정렬"),
        RoleGroup = L.T("Diag_ColIo_RoleGroup", "묶기"),
        RoleInsertTarget = L.T("Diag_ColIo_RoleInsertTarget", "INSERT 대상"),
        RoleUpdateSet = L.T("Diag_ColIo_RoleUpdateSet", "UPDATE SET"),
        RoleMergeTarget = L.T("Diag_ColIo_RoleMergeTarget", "MERGE 대상"),
        RoleReturning = L.T("Diag_ColIo_RoleReturning", "RETURNING"),
        RoleValueSource = L.T("Diag_ColIo_RoleValueSource", "값 원본"),

        // 모름 사유
        ColIoUnknownSelectStar = L.T("Diag_ColIo_UnkStar", "전체 컬럼(모름) — 딕셔너리를 못 읽었어요"),
        ColIoUnknownDynamicSql = L.T("Diag_ColIo_UnkDynamic", "동적 SQL — 실행할 때 정해져요"),
        ColIoUnknownInsertNoColumnList = L.T("Diag_ColIo_UnkNoColList", "대상 컬럼 목록이 없어요"),
        ColIoUnknownRecordInsert = L.T("Diag_ColIo_UnkRecord", "레코드를 통째로 넣어요"),
        ColIoUnknownCteNotSupported = L.T("Diag_ColIo_UnkCte", "WITH 질의는 아직 안 읽어요"),
        ColIoUnknownSubqueryOpaque = L.T("Diag_ColIo_UnkSubquery", "인라인 뷰 안쪽과 못 이었어요"),
        ColIoUnknownQualifierUnresolved = L.T("Diag_ColIo_UnkQualifier", "이 이름이 어느 테이블인지 몰라요"),
        ColIoUnknownAmbiguousColumn = L.T("Diag_ColIo_UnkAmbiguous", "어느 테이블 컬럼인지 몰라요"),
        ColIoUnknownCursorNotResolved = L.T("Diag_ColIo_UnkCursor", "커서 선언을 못 찾았어요"),
        ColIoUnknownParseFailed = L.T("Diag_ColIo_UnkParse", "이 문장은 못 읽었어요"),
        ColIoUnknownTooLarge = L.T("Diag_ColIo_UnkTooLarge", "너무 커서 여기서 멈췄어요"),
        ColIoUnknownDictionaryUnavailable = L.T("Diag_ColIo_UnkDict", "컬럼 목록을 못 읽었어요"),

        ColIoTableUnknownBucket = L.T("Diag_ColIo_TableUnknown", "테이블 미상"),
        ColIoCoverage = L.T("Diag_ColIo_Coverage", "SQL {0}개 중 {1}개 읽음 · 모름 {2}건"),
        ColIoTruncated = L.T("Diag_ColIo_Truncated", "... 외 {0}개"),
        ColIoDeleteNoColumns = L.T("Diag_ColIo_DeleteNoColumns", "DELETE 는 컬럼 단위 쓰기가 없어요 (행 전체를 지워요)"),
        ColIoFromDictionary = L.T("Diag_ColIo_FromDictionary", "딕셔너리로 펼친 컬럼이에요"),
        ColIoSuspect = L.T("Diag_ColIo_Suspect", "딕셔너리에 없는 컬럼이에요"),
        ColIoDifferentFromTableIo = L.T("Diag_ColIo_DiffFromTableIo", "약식 뷰와 다른 테이블"),

        // ---------------- 단면 창 -----------------
        FilterRole = L.T("Diag_ColIo_FilterRole", "역할"),
        FilterTopN = L.T("Diag_ColIo_TopN", "상위"),
        FilterUnknownOnly = L.T("Diag_ColIo_UnknownOnly", "모름만"),
        ViewerFindPlaceholder = L.T("Diag_Find_Placeholder", "이름으로 찾기"),
        ViewerFindCount = L.T("Diag_Find_Count", "{0} / {1}"),
        ViewerFindNone = L.T("Diag_Find_None", "없음"),

        WarnMissingTitle = L.T("Diag_Warn_MissingTitle",
            "이 그림에 안 나온 내용이 있습니다"),
        WarnUnclosedComment = L.T("Diag_Warn_UnclosedComment",
            "{0}번째 줄에서 주석이 닫히지 않았습니다. 여는 기호가 {1}개, 닫는 기호가 {2}개입니다. 그 줄 뒤 내용이 그림에서 어긋날 수 있습니다."),
        WarnUnclosedQuote = L.T("Diag_Warn_UnclosedQuote",
            "{0}번째 줄에서 작은따옴표가 닫히지 않았습니다. 그 줄 뒤 내용이 그림에서 어긋날 수 있습니다."),
        WarnMemberCountGap = L.T("Diag_Warn_MemberCountGap",
            "소스에는 프로시저·함수가 {0}개 있는데 그림에는 {1}개만 나왔습니다. 소스의 주석이나 따옴표를 확인해 주세요."),
        WarnMaskingFallback = L.T("Diag_Warn_MaskingFallback",
            "주석과 코드를 갈라내지 못했습니다. 이 그림은 많이 비어 있을 수 있습니다."),
        WarnNodeMissing = L.T("Diag_Warn_NodeMissing", "⚠ 읽지 못한 부분이 있습니다"),
        WarnSaveIncomplete = L.T("Diag_Warn_SaveIncomplete",
            "이 그림에는 안 나온 내용이 있습니다. 그대로 저장할까요?"),
        WarnSaveAnyway = L.T("Diag_Warn_SaveAnyway", "그대로 저장"),
        WarnWhy = L.T("Diag_Warn_Why", "왜 그런가요?"),

        // ---------------- 문장 전량 더보기 -------------
        FoldMore = L.T("Diag_Fold_More", "⊕ {0}개 더"),
        FoldTooltip = L.T("Diag_Fold_Tooltip", "감춘 문장 {0}개 — 「줄여서 보기」를 끄면 다 나옵니다"),
        OptCompact = L.T("Diag_Opt_Compact", "줄여서 보기"),

        // ---------------- 너무 큰 입력 — 묻고 시작 -----
        BigConfirm = L.T("Diag_Big_Confirm", "이 그림은 상자가 {0}개, 소스가 {1}자입니다. 그리는 데 시간이 걸릴 수 있습니다."),

        // ---------------- 한계와 모름 ------------------
        ErdMorePk = L.T("Diag_Erd_MorePk", "그외 기본키컬럼_{0}개"),

        // ---------------- 문장 전량 부록 -------------
        SecAllStatements = L.T("MiniSpec_Sec_AllStatements", "문장 전량 (줄이지 않음)"),
        ColStatementText = L.T("MiniSpec_Col_StatementText", "원문 (자르지 않음)"),

        // ---------------- 비었다 ------------------------
        NoneNotApplicable = L.T("MiniSpec_None_NotApplicable", "해당 없음"),
        NoneNoData = L.T("MiniSpec_None_NoData", "자료 없음"),
        NoneUnreadable = L.T("MiniSpec_None_Unreadable", "못 읽음"),
        LimitsEmptyTableTitle = L.T("MiniSpec_EmptyTable_Title", "내용이 없던 항목"),
        ColEmptyItem = L.T("MiniSpec_EmptyTable_ColItem", "항목"),
        ColEmptyWhy = L.T("MiniSpec_EmptyTable_ColWhy", "왜 비었나"),
        ColEmptyBasis = L.T("MiniSpec_EmptyTable_ColBasis", "근거"),
        BasisNoParameters = L.T("MiniSpec_Basis_NoParameters", "이 오브젝트에는 매개변수도 멤버도 없습니다"),
        BasisBalanceMatched = L.T("MiniSpec_Basis_BalanceMatched", "DFD 균형 검사에서 불일치가 없었습니다"),
        BasisNoActivity = L.T("MiniSpec_Basis_NoActivity", "이 오브젝트의 제어 흐름 그래프를 세우지 못했습니다"),
        BasisNoControlPoints = L.T("MiniSpec_Basis_NoControlPoints", "루프·예외 처리·트랜잭션 지점이 하나도 없습니다"),
        BasisNoStatements = L.T("MiniSpec_Basis_NoStatements", "이 오브젝트의 문장 목록을 모으지 못했습니다"),
        BasisNoTableAccess = L.T("MiniSpec_Basis_NoTableAccess", "소스에서 테이블 접근을 찾지 못했습니다"),
        BasisNoColumnIo = L.T("MiniSpec_Basis_NoColumnIo", "컬럼 단위 IN/OUT 을 분석하지 못했습니다"),
        BasisNoTuning = L.T("MiniSpec_Basis_NoTuning", "튜닝 규칙이 지적할 것을 찾지 못했습니다"),
        BasisColumnIoClean = L.T("MiniSpec_Basis_ColumnIoClean", "SQL 문장을 모두 해석했고 모르는 것이 남지 않았습니다"),

        // ---------------- 그림이 맞는지 모름 -----------
        FigTableTitle = L.T("MiniSpec_FigTable_Title", "그림 크기 안내"),
        FigTableColFig = L.T("MiniSpec_FigTable_ColFig", "그림"),
        FigTableColNatural = L.T("MiniSpec_FigTable_ColNatural", "원본 크기"),
        FigTableColOnPaper = L.T("MiniSpec_FigTable_ColOnPaper", "종이에서"),
        FigTableColCut = L.T("MiniSpec_FigTable_ColCut", "안 나온 부분"),
        FigTableColWhy = L.T("MiniSpec_FigTable_ColWhy", "왜"),
        FigShrunkInDoc = L.T("MiniSpec_Shrink_InDoc",
            "이 그림은 종이에 맞추려고 원본의 {0}% 로 줄였습니다. 화면에서는 원본 크기로 보입니다."),
        FigCutInDoc = L.T("MiniSpec_Cut_InDoc",
            "이 그림은 종이보다 커서 오른쪽 {0}% 가 인쇄되지 않았습니다. 전체 그림은 화면이나 HTML 파일에서 보세요."),
        AppendixSummary = L.T("MiniSpec_Appendix_Summary",
            "부록 — 다이어그램 원본 소스 {0}개 (눌러서 펼치기)"),
        AppendixSharedStyles = L.T("MiniSpec_Appendix_SharedStyles",
            "그림마다 같은 색 정의 (아래 소스들이 함께 씁니다)"),
        AppendixOmitted = L.T("MiniSpec_Appendix_Omitted",
            "부록: 다이어그램 원본 소스 {0}개를 이 인쇄본에서 뺐습니다. HTML 판에 있습니다."),
    };
}
