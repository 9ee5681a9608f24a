using System.Collections.Generic;

namespace MelraFen.Abstractions;

/// <summary>
/// SQL 생성·식별자·매개변수 규칙을 담당한다.
/// 벤더별 차이(식별자 인용, LIMIT/OFFSET, 매개변수 문법, 날짜 리터럴, DUAL/현재 스키마 식)의 소유자다.
/// </summary>
public interface ISqlDialect
{
    DbProviderId Id { get; }

    char QuotePrefix { get; }
    char QuoteSuffix { get; }

    /// <summary>따옴표 없이 적힌 식별자의 케이스 규칙. 인용된 식별자는 원문 그대로다.</summary>
    IdentifierCase DefaultCase { get; }

    /// <summary>
    /// A quoted name keeps its exact spelling and is not folded by DefaultCase.
    /// </summary>
    string QuoteIdentifier(string raw);

    string NormalizeIdentifier(string raw);

    /// <summary>예약어이거나 인용 없이 쓸 수 없는 이름이면 false.</summary>
    bool IsValidIdentifier(string raw);

    ObjectName ParseQualifiedName(string raw, string schemaHint);

    string Qualify(ObjectName name);

    string ParameterPrefix { get; }
    bool SupportsNamedParameters { get; }

    /// <summary>
    /// SQL 안의 <c>:name</c> 위치를, 주어진 순서의 positional 자리표시자로 바꾼다.
    /// </summary>
    string RewriteParameters(string sql, IReadOnlyList<string> orderedNames);

    /// <summary>
    /// skip defaults to 0, so passing only take asks for the first take rows.
    /// </summary>
    string ApplyLimit(string selectSql, int take, int skip = 0);

    string DateLiteral(System.DateTime value, bool includeTime);
    string StringLiteral(string value);
    string NullSafe(string expr, string fallback);

    string DualTable { get; }
    string CurrentSchemaExpression { get; }

    string StatementSeparator { get; }

    /// <summary>
    /// 사용자가 편집기에 넣어 실행할 수 있는 스크립트를 구문 단위로 쪼갠다.
    /// </summary>
    IReadOnlyList<string> SplitStatements(string script);

    /// <summary>
    /// Members from here on throw NotSupportedException unless a dialect overrides them, so each
    /// vendor has to opt in explicitly.
    /// </summary>
    ObjectName ParseForCatalog(string raw, string schemaHint) => throw DialectGap(nameof(ParseForCatalog));

    /// <summary>기본 구현은 어떤 구문도 거부하지 않는다.</summary>
    InlineViewVeto VetoInlineView(string statement) => InlineViewVeto.None;

    string Concat(params string[] operands) => throw DialectGap(nameof(Concat));

    string CurrentUserExpression => throw DialectGap(nameof(CurrentUserExpression));

    string CurrentDateTimeExpression => throw DialectGap(nameof(CurrentDateTimeExpression));

    string CurrentTimestampExpression => throw DialectGap(nameof(CurrentTimestampExpression));

    int MaxInListItems => throw DialectGap(nameof(MaxInListItems));

    IReadOnlyList<string> CompletionKeywords => throw DialectGap(nameof(CompletionKeywords));

    IReadOnlyList<SqlSnippet> CompletionSnippets => throw DialectGap(nameof(CompletionSnippets));

    /// <summary>
    /// Builds the exception for every unimplemented default member; failing loudly stops one
    /// vendor's syntax from being sent silently to another database.
    /// </summary>
    private System.NotSupportedException DialectGap(string member) =>
        new System.NotSupportedException(
            $"{GetType().Name} 은(는) ISqlDialect.{member} 를 아직 구현하지 않았어요. 여기서 다른 벤더의 문법을 대신 돌려주면, 연결은 되는데 문법이 어긋난 SQL 이 조용히 나가요.");
}
