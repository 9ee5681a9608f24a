namespace MelraFen.Core.SqlAnalysis;

/// <summary>바인드 값이 무효인 이유.</summary>
public enum BindInvalidReasonCode
{
    /// <summary>
    /// Reported when no dialect is known, so values cannot be rendered according to its quoting
    /// rules.
    /// </summary>
    DialectUnknown,
    NumberInvalid,
    DateInvalid,
    UnterminatedQuote,
    UnterminatedQuotedIdentifier,
    UnterminatedBlockComment,
    UnterminatedBacktickIdentifier,
    /// <summary>
    /// The bind exists, but no value was supplied for it.
    /// </summary>
    ValueMissing
}

/// <summary>바인드 값 치환 결과.</summary>
public enum BindRenderStatus { Ok, Invalid, NotSupported }

/// <summary>바인드 변수 찾기 결과.</summary>
public enum BindScanStatus { Ok, NotSupported }

/// <summary>바인드 값의 종류.</summary>
public enum BindValueKind { Auto, Text, Number, Date, Null, Raw }

/// <summary>바인드 값 경고.</summary>
public enum BindWarningCode
{
    /// <summary>
    /// An empty input is rendered as NULL instead of an empty string literal.
    /// </summary>
    EmptyBecomesNull,
    TextLooksLikeNull,
    LooksPreQuoted,
    SurroundingWhitespace,
    NumberPrecision,
    LooksLikeDateButInvalid,
    /// <summary>
    /// A Raw value is inserted as given, with no quoting or validation.
    /// </summary>
    RawIsUnchecked
}

/// <summary>키 정보의 출처.</summary>
public enum KeySource { None, Constraint, Inferred, Unknown }

/// <summary>행 제한 값 상태.</summary>
public enum RowLimitNote { Ok, Missing, NonPositive, NotInList }

/// <summary>행 제한을 적용하지 않은 이유.</summary>
public enum RowLimitSkipReason
{
    /// <summary>
    /// Applied is the success value; all the other members say why the row limit was not applied.
    /// </summary>
    Applied,
    NotAReadStatement,
    ProceduralBlock,
    Unlimited,
    NoDialect,
    NotWrappable,
    DialectNotAllowed,
    LimitNotAllowed,
    /// <summary>
    /// The dialect was allowed to wrap, but refused this particular statement.
    /// </summary>
    DialectVetoedWrap
}

/// <summary>자동 완성 항목 종류.</summary>
public enum SqlCompletionKind { Keyword, Table, Column, Function, Snippet }

/// <summary>문장 종류.</summary>
public enum StatementKind { Read, Write, Ddl }
