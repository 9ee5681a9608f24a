using System.Text;
using MelraFen.Abstractions;

namespace MelraFen.Core.Providers;

/// <summary>
/// 식별자·이름 처리의 공통 기반. 방언마다 다른 것 — ISqlDialect 가 약속한 모든 것 — 을
/// 각 자식 클래스에서 채운다. 여기엔 방언끼리 같은 규칙만 둔다.
/// </summary>
public abstract partial class SqlDialectBase : ISqlDialect
{
    /// <summary>하위 클래스만 만든다.</summary>
    protected SqlDialectBase()
    {
    }
    /// <inheritdoc />
    public string QuoteIdentifier(string raw)
    {
        if (string.IsNullOrEmpty(raw))
        {
            throw new ArgumentException("식별자가 비어 있어요. 인용해도 빈 이름은 SQL 이 되지 않아요.", nameof(raw));
        }

        // NUL 은 인용으로도 막을 수 없으니 받지 않는다.
        if (raw.Contains('\0', StringComparison.Ordinal))
        {
            throw new ArgumentException("식별자에 NUL 문자가 들어 있어요. 인용으로 막을 수 없어요.", nameof(raw));
        }

        // Capacity is the raw length plus a small margin for the two outer quote marks; embedded
        // suffix characters that get doubled can still grow the builder past it.
        var sb = new StringBuilder(raw.Length + 4);
        sb.Append(QuotePrefix);
        foreach (var ch in raw)
        {
            // Only the closing mark is doubled, so a name that contains it, such as a"b with
            // double-quote marks, comes out as "a""b" and cannot end the quoted identifier early.
            if (ch == QuoteSuffix)
            {
                sb.Append(QuoteSuffix); // 이중 인용부호 이스케이프
            }

            sb.Append(ch);
        }

        sb.Append(QuoteSuffix);
        return sb.ToString();
    }
    /// <inheritdoc />
    /// <remarks>
    /// 3단 이름을 2단 방언에 보내면 <b>표준이 아니라 예외</b>다. 조용히 계속하면 카탈로그
    /// 이름이 스키마 자리로 밀려 들어가 남의 DB 객체를 조회하게 된다. 그 실수를 보지 못하는
    /// 편이 보는 것보다 나쁘다.
    /// </remarks>
    public string Qualify(ObjectName name)
    {
        if (string.IsNullOrWhiteSpace(name.Name))
        {
            throw new ArgumentException("오브젝트 이름이 비어 있어요.", nameof(name));
        }

        // A name with a catalog is refused outright when the dialect allows fewer than three
        // parts, rather than dropping the catalog and continuing.
        if (name.HasCatalog && MaxNameParts < 3)
        {
            throw new ArgumentException(
                $"{Id} 는 카탈로그(3단 이름)를 표현할 수 없는데 '{name}' 에 카탈로그가 들어 있어요. " +
                "조용히 버리면 다른 DB 의 객체를 요청했는데 이 DB 것이 열려요.",
                nameof(name));
        }

        var sb = new StringBuilder(64);
        // Each part that is present is quoted on its own and joined with a dot, so a dot inside a
        // part stays inside its quotes and never splits the name.
        if (name.HasCatalog)
        {
            if (!name.HasSchema)
            {
                throw new ArgumentException(
                    $"'{name}' 에 카탈로그는 있는데 스키마가 없어요. 2단으로 쓰면 카탈로그가 스키마 자리로 읽혀요.",
                    nameof(name));
            }

            sb.Append(QuoteIdentifier(name.Catalog!)).Append('.');
        }

        if (name.HasSchema)
        {
            sb.Append(QuoteIdentifier(name.Schema!)).Append('.');
        }

        sb.Append(QuoteIdentifier(name.Name));
        return sb.ToString();
    }
    /// <inheritdoc />
    public string NormalizeIdentifier(string raw)
    {
        ArgumentNullException.ThrowIfNull(raw);
        // Any case value outside the three known ones throws instead of silently passing the raw
        // text through.
        return DefaultCase switch
        {
            IdentifierCase.Upper => raw.ToUpperInvariant(),
            IdentifierCase.Lower => raw.ToLowerInvariant(),
            IdentifierCase.Preserve => raw,
            _ => throw new ArgumentOutOfRangeException(nameof(DefaultCase), DefaultCase, "모르는 폴딩 규칙이에요."),
        };
    }
    /// <inheritdoc />
    public ObjectName ParseQualifiedName(string raw, string? schemaHint)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            throw new ArgumentException("이름이 비어 있어요.", nameof(raw));
        }

        var parts = SplitOnUnquotedDots(raw);

        // 표현할 수 없으면 던진다. 앞 칸을 조용히 버리면 남의 DB 객체를 이 DB 에서 찾게 된다.
        if (parts.Count > MaxNameParts)
        {
            throw new ArgumentException(
                $"{Id} 는 {MaxNameParts}단 이름까지만 표현할 수 있는데 '{raw}' 는 {parts.Count}단이에요. " +
                "앞 칸을 조용히 버리면 남의 DB 객체를 이 DB 에서 찾게 돼요.",
                nameof(raw));
        }

        foreach (var part in parts)
        {
            if (string.IsNullOrWhiteSpace(part))
            {
                // IndexOf returns the first matching part, so when two parts are equal the
                // reported position can be earlier than the empty part that was actually found.
                throw new ArgumentException($"'{raw}' 의 {parts.IndexOf(part) + 1}번째 칸이 비어 있어요.", nameof(raw));
            }
        }

        // A blank schema hint is treated as no hint at all, so a lone name never gets an empty
        // schema.
        var hint = string.IsNullOrWhiteSpace(schemaHint) ? null : schemaHint;
        switch (parts.Count)
        {
            case 1:
                // A single part takes its schema from the hint; a name with two or three parts
                // ignores the hint completely.
                return new ObjectName(Catalog: null, Schema: hint, Name: parts[0]);
            case 2:
                return new ObjectName(Catalog: null, Schema: parts[0], Name: parts[1]);
            case 3:
                return new ObjectName(Catalog: parts[0], Schema: parts[1], Name: parts[2]);
            default:
                // Only reachable if MaxNameParts allows more than three parts, because larger
                // counts are rejected above.
                throw new ArgumentException($"'{raw}' 를 이름으로 읽을 수 없어요.", nameof(raw));
        }
    }

    /// <inheritdoc />
    public virtual ObjectName ParseForCatalog(string raw, string? schemaHint)
    {
        // 따옴표를 친 칸은 그대로 두고, 안 친 칸은 이 방언의 대소문자 규칙을 따른다.
        string Fold(QuoteFlaggedPart part)
        {
            // Only unquoted parts are case-folded; a quoted part keeps its exact spelling, so a
            // quoted mixed-case name stays as written while an unquoted one follows DefaultCase.
            return part.WasQuoted ? part.Text : NormalizeIdentifier(part.Text);
        }

        if (string.IsNullOrWhiteSpace(raw))
        {
            throw new ArgumentException("이름이 비어 있어요.", nameof(raw));
        }

        // Unlike ParseQualifiedName, this keeps track of which parts were quoted so that Fold can
        // tell them apart.
        var quoteMap = SplitPreservingQuoteFlag(raw);
        if (quoteMap.Count > MaxNameParts)
        {
            throw new ArgumentException(
                $"{Id} 는 {MaxNameParts}단 이름까지만 표현할 수 있는데 '{raw}' 는 {quoteMap.Count}단이에요. " +
                "앞 칸을 조용히 버리면 남의 DB 객체를 이 DB 에서 찾게 돼요.",
                nameof(raw));
        }

        for (var i = 0; i < quoteMap.Count; i++)
        {
            if (string.IsNullOrWhiteSpace(quoteMap[i].Text))
            {
                throw new ArgumentException($"'{raw}' 의 {i + 1}번째 칸이 비어 있어요.", nameof(raw));
            }
        }

        var hint = string.IsNullOrWhiteSpace(schemaHint) ? null : schemaHint;
        switch (quoteMap.Count)
        {
            case 1:
                // 이름 단독: 스키마는 힌트로 채우고 이름에는 이 방언의 대소문자 규칙을 쓴다.
                // 표시명만 다르고 같은 객체를 가리키는 이름으로 새 갈래가 또 생기면 키가 둘로 갈린다.
                return new ObjectName(Catalog: null, Schema: hint, Name: Fold(quoteMap[0]));
            case 2:
                return new ObjectName(Catalog: null, Schema: Fold(quoteMap[0]), Name: Fold(quoteMap[1]));
            case 3:
                return new ObjectName(Catalog: Fold(quoteMap[0]), Schema: Fold(quoteMap[1]), Name: Fold(quoteMap[2]));
            default:
                throw new ArgumentException($"'{raw}' 를 이름으로 읽을 수 없어요.", nameof(raw));
        }
    }

    private readonly record struct QuoteFlaggedPart(string Text, bool WasQuoted);

    private List<QuoteFlaggedPart> SplitPreservingQuoteFlag(string raw)
    {
        var parts = new List<QuoteFlaggedPart>(3);
        var buf = new StringBuilder(raw.Length);
        var inQuote = false;
        // This flag stays set until the next unquoted dot, so a part that is only partly quoted
        // still counts as quoted as a whole.
        var quoted = false; // buf 의 조각이 인용부호 안에서 나온 것인지
        for (var i = 0; i < raw.Length; i++)
        {
            var ch = raw[i];

            // 식별자 인용은 이 방언의 여는 부호와 닫는 부호가 쌍을 이룬다.
            if (!inQuote && ch == QuotePrefix)
            {
                inQuote = true;
                quoted = true;
                continue;
            }

            // When the prefix and suffix are the same character, this check only happens inside a
            // quote, because the opening check above has already taken the first occurrence.
            if (inQuote && ch == QuoteSuffix)
            {
                // 인용부호 안에서 겹친 닫는 부호는 부호 하나로 읽는다.
                if (i + 1 < raw.Length && raw[i + 1] == QuoteSuffix)
                {
                    buf.Append(QuoteSuffix);
                    i++;
                    continue;
                }

                inQuote = false;
                continue;
            }

            if (!inQuote && ch == '.')
            {
                // Parts are trimmed, so spaces around a dot are dropped; this also removes spaces
                // at the edges of quoted text inside the part.
                parts.Add(new QuoteFlaggedPart(buf.ToString().Trim(), quoted));
                buf.Clear();
                quoted = false;
                continue;
            }

            buf.Append(ch);
        }

        // An unclosed quote throws instead of returning a partial part whose later dots would have
        // been swallowed.
        if (inQuote)
        {
            throw new ArgumentException($"'{raw}' 의 인용부호가 닫히지 않았어요.", nameof(raw));
        }

        // The text after the last dot is always added as a part, so "a." gives two parts, the
        // second one empty, which the callers then reject.
        parts.Add(new QuoteFlaggedPart(buf.ToString().Trim(), quoted));
        return parts;
    }

    // 인용부호 안의 점은 칸나누기가 아니다 — 이것을 모르면 인용된 "A.B" 하나가 2단으로 갈라진다.
    private List<string> SplitOnUnquotedDots(string raw)
    {
        var parts = new List<string>(3);
        var buf = new StringBuilder(raw.Length);
        var inQuote = false;
        for (var i = 0; i < raw.Length; i++)
        {
            var ch = raw[i];

            // 식별자 인용은 이 방언의 여는 부호와 닫는 부호가 쌍을 이룬다.
            if (!inQuote && ch == QuotePrefix)
            {
                inQuote = true;
                continue;
            }

            if (inQuote && ch == QuoteSuffix)
            {
                // 인용부호 안에서 겹친 닫는 부호는 부호 하나로 읽는다.
                if (i + 1 < raw.Length && raw[i + 1] == QuoteSuffix)
                {
                    buf.Append(QuoteSuffix);
                    i++;
                    continue;
                }

                inQuote = false;
                continue;
            }

            if (!inQuote && ch == '.')
            {
                parts.Add(buf.ToString().Trim());
                buf.Clear();
                continue;
            }

            buf.Append(ch);
        }

        if (inQuote)
        {
            throw new ArgumentException($"'{raw}' 의 인용부호가 닫히지 않았어요.", nameof(raw));
        }

        parts.Add(buf.ToString().Trim());
        return parts;
    }
}
