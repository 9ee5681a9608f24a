namespace MelraFen.Core.Optimization.PlSql
{
    /// <summary>
    /// 문장 종류. ElsIf·Else·EndIf·EndLoop·WhenHandler는 독립 문장이 아니라 제어 구조의 조각이다
    /// — 제어 흐름에서는 이들이 합류·하강 판단의 재료가 된다.
    /// </summary>
    public enum PlSqlStatementKind
    {
        /// <summary>
        /// Unknown is member 0, so an unclassified statement defaults to it.
        /// </summary>
        Unknown,
        Assignment,
        If,
        /// <summary>
        /// ElsIf, Else and EndIf are pieces of an If. Control flow matches them to the If that
        /// opened them.
        /// </summary>
        ElsIf,
        Else,
        EndIf,
        Case,
        EndCase,
        LoopStart,
        WhileLoop,
        ForRangeLoop,
        ForCursorLoop,
        /// <summary>
        /// EndLoop closes any of the loop-start kinds. The pairing is done by nesting, not by name.
        /// </summary>
        EndLoop,
        Exit,
        ExitWhen,
        Continue,
        Goto,
        Label,
        DeclareSection,
        BeginBlock,
        ExceptionSection,
        /// <summary>
        /// A WhenHandler belongs to the nearest ExceptionSection.
        /// </summary>
        WhenHandler,
        EndBlock,
        Select,
        SelectInto,
        SelectBulkCollect,
        Insert,
        Update,
        Delete,
        Merge,
        Forall,
        Commit,
        Rollback,
        ExecuteImmediate,
        OpenCursor,
        CloseCursor,
        Fetch,
        Call,
        Return,
        Raise,
        Null,
        ProcedureDecl,
        FunctionDecl,
        Declaration,
        Pragma,

        // ── 분류기(PlSqlStatementReader.Classify)가 아직 내지 않는 종류 ──
        // 호출부가 따로 다루는 경우라 기존 종류와 값을 나누어 둔다(같은 switch 에 기존 종류와 함께 나온다).
        /// <summary>CURSOR c IS SELECT … (분류기는 Declaration 으로 낸다).</summary>
        CursorDecl,
        /// <summary>OPEN c FOR … (분류기는 OpenCursor 로 낸다).</summary>
        CursorOpenFor,
        /// <summary>INTO 없는 암묵 커서 SELECT.</summary>
        SelectImplicit,
        /// <summary>변수 선언 (분류기는 Declaration 으로 낸다).</summary>
        VariableDecl,
        /// <summary>CASE 안의 WHEN … THEN (분류기는 WhenHandler 로 낸다).</summary>
        WhenThen,
        /// <summary>GOTO 대상 레이블.</summary>
        GotoLabel,
        /// <summary>예외를 삼키는 WHEN OTHERS THEN NULL.</summary>
        WhenOthersThenNull,
        Dml,
        Ddl,
        /// <summary>동적 SQL 문자열의 이어지는 조각.</summary>
        DynTail,
        /// <summary>내용을 읽을 수 없는 본문(래핑 등).</summary>
        OpaqueBody,
        Designator,
        Blank,

        // ── 다른 이름으로 쓰는 호출부를 위한 별칭 — 값이 같아서 분류기가 낸 종류에 그대로 맞는다 ──
        // (PlSqlRules, Analysis/Complexity, Diagrams 가 이 이름들로 읽는다.)
        ProcOpen = ProcedureDecl,
        FunctionOpen = FunctionDecl,
        InsertValues = Insert,
        UpdateStatement = Update,
        DeleteStatement = Delete,
        MergeStatement = Merge,
        DynamicExecute = ExecuteImmediate,
        Dynamic = ExecuteImmediate,
        Transaction = Commit,
        Loop = LoopStart,
        While = WhileLoop,
        ForInteger = ForRangeLoop,
        ForCursor = ForCursorLoop,
        Declare = DeclareSection,
        Begin = BeginBlock,
        End = EndBlock,
        Exception = ExceptionSection,
        Handler = WhenHandler,
        ExceptionHandler = WhenHandler
    }
}
