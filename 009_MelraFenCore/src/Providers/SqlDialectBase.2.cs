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
public abstract class SqlDialectBase : ISqlDialect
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

    // ---------- 공통 구현 ----------

    /// <summary>
    /// 식별자를 인용해요. 이름 안에 닫는 인용 글자가 있으면 두 번 적어서
    /// 그 글자 자체로 읽히게 해요.
    /// </summary>
    /// <exception cref="ArgumentException">빈 이름이나 NUL 이 들어 있으면. 인용해도 SQL 이 되지 않아요.</exception>
    public string QuoteIdentifier(string raw)
    {
        if (string.IsNullOrEmpty(raw))
            throw new ArgumentException("식별자가 비어 있어요. 인용해도 빈 이름은 SQL 이 되지 않아요.", nameof(raw));

        if (raw.Contains('\0'))
            throw new ArgumentException("식별자에 NUL 문자가 들어 있어요. 인용으로 막을 수 없어요.", nameof(raw));

        // The extra 4 leaves room for the two quote characters and a couple of doubled suffixes
        // before the builder has to grow.
        var sb = new StringBuilder(raw.Length + 4);
        sb.Append(QuotePrefix);
        foreach (var ch in raw)
        {
            // 인용 안의 닫는 재료는 두 번 적으면 그 글자 자체가 돼요 — 그것뿐이에요.
            if (ch == QuoteSuffix) sb.Append(QuoteSuffix);
            // Doubling happens before the character itself is added. With suffix '"', the name a"b
            // becomes "a""b".
            sb.Append(ch);
        }
        sb.Append(QuoteSuffix);
        return sb.ToString();
    }

    /// <summary>
    /// 이름을 칸마다 인용한 전체 이름으로 만들어 줘요.
    ///
    /// <para>카탈로그·스키마가 없는 칸은 붙이지 않아요.</para>
    /// </summary>
    /// <exception cref="ArgumentException">
    /// <list type="bullet">
    ///   <item>카탈로그가 채워졌는데 이 DB 의 이름이 2단이면. <b>앞 칸을 조용히 버리지 않아요</b> —
    ///         버리면 다른 DB 의 객체를 요청했는데 이 DB 의 것이 열려요.</item>
    ///   <item>이름이 비어 있으면.</item>
    /// </list>
    /// </exception>
    public string Qualify(ObjectName name)
    {
        if (string.IsNullOrWhiteSpace(name.Name))
            throw new ArgumentException("오브젝트 이름이 비어 있어요.", nameof(name));

        // This check runs before anything is built, so an unrepresentable catalog fails the whole
        // call instead of producing a shorter name.
        if (name.HasCatalog && MaxNameParts < 3)
            throw new ArgumentException(
                $"{Id} 는 카탈로그(3단 이름)를 표현할 수 없는데 '{name}' 에 카탈로그가 들어 있어요. " +
                "조용히 버리면 다른 DB 의 객체를 요청했는데 이 DB 것이 열려요.",
                nameof(name));

        var sb = new StringBuilder(64);
        // Each part is quoted separately and joined with unquoted dots. Catalog "c", schema "s"
        // and name "t" become "c"."s"."t".
        if (name.HasCatalog) sb.Append(QuoteIdentifier(name.Catalog!)).Append('.');
        if (name.HasSchema) sb.Append(QuoteIdentifier(name.Schema!)).Append('.');
        sb.Append(QuoteIdentifier(name.Name));
        return sb.ToString();
    }

    /// <summary>
    /// 식별자를 <see cref="DefaultCase"/> 규칙으로 정규화해요. 사전 조회가 이걸 써요.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="raw"/> 가 <c>null</c> 이면.</exception>
    /// <exception cref="ArgumentOutOfRangeException">모르는 접기 규칙이면. 조용히 넘기지 않아요.</exception>
    public string NormalizeIdentifier(string raw)
    {
        ArgumentNullException.ThrowIfNull(raw);

        // Only Upper and Lower change the text, and both use invariant culture so the result does
        // not depend on the machine locale.
        switch (DefaultCase)
        {
            case IdentifierCase.Upper:
                return raw.ToUpperInvariant();
            case IdentifierCase.Lower:
                return raw.ToLowerInvariant();
            case IdentifierCase.Preserve:
                return raw;
            default:
                throw new ArgumentOutOfRangeException(nameof(DefaultCase), DefaultCase, "모르는 폴딩 규칙이에요.");
        }
    }

    /// <summary>
    /// 점으로 나뉜 이름을 <see cref="ObjectName"/> 으로 읽어요.
    ///
    /// <para>인용된 칸 안의 점은 이름의 일부예요. 한 칸이면 이름, 두 칸이면 스키마와 이름,
    /// 세 칸이면 카탈로그·스키마·이름이에요.</para>
    ///
    /// <para><paramref name="schemaHint"/> 는 스키마가 명시되지 않은 한 칸짜리 이름에만 쓰여요.</para>
    /// </summary>
    /// <exception cref="ArgumentException">
    /// 이름이 비었거나, 빈 칸이 있거나, 이 방언이 표현할 수 있는 칸 수보다 깊거나,
    /// 인용부호가 닫히지 않았으면.
    /// </exception>
    public ObjectName ParseQualifiedName(string raw, string schemaHint)
    {
        if (string.IsNullOrWhiteSpace(raw))
            throw new ArgumentException("이름이 비어 있어요.", nameof(raw));

        // Splitting honours quotes, so "a.b".c yields two parts, a.b and c, not three.
        var parts = SplitOnUnquotedDots(raw);
        // The depth check comes before the empty-part check, so a name that is too deep is
        // reported as too deep even if some of its parts are also empty.
        if (parts.Count > MaxNameParts)
            throw new ArgumentException(
                $"{Id} 는 {MaxNameParts}단 이름까지만 표현할 수 있는데 '{raw}' 는 {parts.Count}단이에요. " +
                "앞 칸을 조용히 버리면 남의 DB 객체를 이 DB 에서 찾게 돼요.",
                nameof(raw));
        // An empty part such as the middle of a..b is rejected, never passed through as an empty
        // schema.
        for (var i = 0; i < parts.Count; i++)
        {
            if (string.IsNullOrWhiteSpace(parts[i]))
                throw new ArgumentException($"'{raw}' 의 {i + 1}번째 칸이 비어 있어요.", nameof(raw));
        }

        // 빈 스키마 힌트는 "명시되지 않음" 이지 "공백 스키마" 가 아니에요.
        var hint = string.IsNullOrWhiteSpace(schemaHint) ? null : schemaHint;

        switch (parts.Count)
        {
            case 1:
                // Only a one-part name takes the hint. An explicit schema in a two- or three-part
                // name always wins.
                return new ObjectName(null, hint, parts[0]);
            case 2:
                return new ObjectName(null, parts[0], parts[1]);
            case 3:
                return new ObjectName(parts[0], parts[1], parts[2]);
            default:
                throw new ArgumentException($"'{raw}' 를 이름으로 읽을 수 없어요.", nameof(raw));
        }
    }

    /// <summary>
    /// 이름을 인용되지 않은 점에서 칸으로 나눠요. 인용된 칸 안의 점은 이름의 일부로 남고,
    /// 두 번 적은 닫는 인용 글자는 그 글자 하나로 읽어요.
    /// </summary>
    /// <exception cref="ArgumentException">인용부호가 닫히지 않았어요.</exception>
    private List<string> SplitOnUnquotedDots(string raw)
    {
        var parts = new List<string>(3);
        var current = new StringBuilder(raw.Length);
        var inQuotes = false;

        for (var i = 0; i < raw.Length; i++)
        {
            var ch = raw[i];

            // The opening quote character itself is not copied, so parts come back unquoted.
            if (!inQuotes && ch == QuotePrefix)
            {
                // 인용 밖에서만 새 인용이 시작돼요.
                inQuotes = true;
            }
            else if (inQuotes && ch == QuoteSuffix)
            {
                // A doubled suffix inside quotes stands for one literal character. The index skips
                // the second copy so it cannot close the quote.
                if (i + 1 < raw.Length && raw[i + 1] == QuoteSuffix)
                {
                    current.Append(QuoteSuffix);   // 두 번 적음 = 문자 자체
                    i++;
                }
                else
                {
                    inQuotes = false;
                }
            }
            else if (!inQuotes && ch == '.')
            {
                // Whitespace around each part is trimmed, so "s . t" yields s and t. Quoted text
                // is trimmed the same way once it sits in the buffer.
                parts.Add(current.ToString().Trim());
                current.Clear();
            }
            else
            {
                current.Append(ch);
            }
        }

        // Quote state is checked only after the loop, so an opening quote that never closes
        // anywhere in the input is an error.
        if (inQuotes)
            throw new ArgumentException($"'{raw}' 의 인용부호가 닫히지 않았어요.", nameof(raw));

        // The text after the last dot is always added, so a name with no dots gives one part and a
        // trailing dot gives an empty last part.
        parts.Add(current.ToString().Trim());
        return parts;
    }
}
