using System;
using System.Collections.Generic;
using System.Text;
using MelraFen.Abstractions;

namespace MelraFen.Core.Providers;

/// <summary>
/// <see cref="ISqlDialect"/> 을 한 번만 구현해 두는 공통 토대예요.
///
/// <para>여기에 넣는 건 <b>방언마다 바뀌지 않는 일</b>뿐이에요 — 식별자를 인용부호로 감싸는 일,
/// 이름을 정규화하는 일, 점으로 나뉜 이름을 칸으로 읽는 일이에요.</para>
///
/// <para>방언마다 갈리는 일 — 문자열 리터럴을 따옴표로 감쌀지, 날짜를 어떤 틀로 쓸지, 값이 많을 때
/// <c>IN</c> 절을 어떻게 나눌지 — 은 전부 파생 클래스에 남겨 뒀어요.</para>
/// </summary>
public abstract partial class SqlDialectBase : ISqlDialect
{
    // ---------- 사실 ----------

    public abstract DbProviderId Id { get; }
    public abstract char QuotePrefix { get; }
    public abstract char QuoteSuffix { get; }
    public abstract IdentifierCase DefaultCase { get; }
    protected abstract int MaxNameParts { get; }

    public abstract bool IsValidIdentifier(string raw);

    public abstract string ParameterPrefix { get; }
    public abstract bool SupportsNamedParameters { get; }
    public abstract string RewriteParameters(string sql, IReadOnlyList<string> orderedNames);

    public abstract string ApplyLimit(string selectSql, int take, int skip = 0);
    public abstract string DateLiteral(DateTime value, bool includeTime);
    public abstract string StringLiteral(string value);
    public abstract string NullSafe(string expr, string fallback);
    public abstract string Concat(params string[] operands);

    public abstract string DualTable { get; }
    public abstract string CurrentSchemaExpression { get; }
    public abstract string CurrentUserExpression { get; }
    public abstract string CurrentDateTimeExpression { get; }
    public abstract string CurrentTimestampExpression { get; }
    public abstract int MaxInListItems { get; }
    public abstract IReadOnlyList<string> CompletionKeywords { get; }
    public abstract IReadOnlyList<SqlSnippet> CompletionSnippets { get; }
    public abstract string StatementSeparator { get; }
    public abstract IReadOnlyList<string> SplitStatements(string script);
}
