namespace MelraFen.Core.Optimization.PlSql
{
    /// <summary>
    /// 문장 종류(사양 §5.5). ElsIf·Else·EndIf·EndLoop·WhenHandler는 독립 문장이 아니라 제어 구조의 조각이다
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
        Pragma
    }
}
