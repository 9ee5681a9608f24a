/*
 * Enumerations that name the SQL builder's table-change risk levels, risk cases, column and
 * statement kinds, join kinds and handoff outcomes.
 */
namespace MelraFen.Core.SqlBuilder;

/// <summary>변경 위험도.</summary>
public enum AlterRisk { Safe, Caution, Destructive, WillFail, Unknown }

/// <summary>컬럼 변경 종류.</summary>
public enum ColumnChangeKind { NoChange, Add, Drop, Rename, Modify }

/// <summary>조인 종류.</summary>
public enum JoinKind { Inner, LeftOuter, RightOuter, FullOuter }

/// <summary>위험 판정 사례.</summary>
public enum RiskCase
{
    DropColumn,
    TypeChangeWidening,
    TypeChangeNarrowOrIncompatible,
    LengthShrink,
    LengthWiden,
    NotNullAdd,
    MandatoryAddNoDefault,
    DropConstraint,
    PkDropWithChildFk,
    RenameTableName
}

/// <summary>SQL 넘겨주기 결과.</summary>
public enum SqlHandoffOutcome { Delivered, NoContent, NoReceiver }

/// <summary>변경 문장 종류(실행 순서대로).</summary>
public enum StatementKind
{
    /// <summary>
    /// Declared order follows the execution order named in the summary: constraint and index drops
    /// come first, column changes next, then new constraints, indexes and comments, and the table
    /// rename last.
    /// </summary>
    DropConstraint,
    DropIndex,
    RenameColumn,
    AddColumn,
    ModifyColumn,
    DropColumn,
    AddConstraint,
    CreateIndex,
    CommentOnTable,
    CommentOnColumn,
    RenameTable
}
