/*
 * Finds `:name` bind placeholders in SQL text and can replace them with values. One pair of
 * `Extract`/`Substitute` overloads works by regex stripping and plain replacement. The
 * dialect-aware pair first rejects a null dialect. It then rejects SQL with an unclosed quote,
 * identifier or block comment. After that it walks one shared `Tokenizer`, which swallows strings,
 * quoted identifiers, comments, `::` and `:=` whole so a colon inside them is never read as a
 * placeholder. Substitution renders every input through `BindValueLiteral`, which turns Auto
 * values into Null, Number, Date or Text and leaves quoting and date formatting to the dialect.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using MelraFen.Abstractions;

namespace MelraFen.Core.SqlAnalysis;

/// <summary>값 입력이 들어갈 바인드 변수 이름을 빼낸다. 방언별 표기를 한 곳에 모은다.</summary>
public static class BindVariableScanner
{
    /// <summary>
    /// SQL 본문에 쓴 파라미터 이름 목록.
    /// </summary>
    public static List<string> Extract(string sql)
    {
        // 문자열 리터럴과 주석 안의 :이름은 바인드 변수가 아니다.
        string noStrings = Regex.Replace(sql, @"'[^']*'", "''");
        // Line comments are stripped only after literals are blanked, so a `--` inside `'a--b'` is
        // already gone and cannot cut off the rest of the line.
        string noComments = Regex.Replace(noStrings, @"--[^\n]*", " ");
        string noBlockComments = Regex.Replace(noComments, @"/\*.*?\*/", " ", RegexOptions.Singleline);

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<string>();
        // The `(?<!:)` lookbehind keeps a `::` cast from producing a name: in `x::int` the first
        // colon is followed by a colon, and the second is preceded by one.
        foreach (Match m in Regex.Matches(noBlockComments, @"(?<!:):([A-Za-z_]\w*)"))
        {
            string name = m.Groups[1].Value;
            if (ReservedTriggerNames.Contains(name, StringComparer.OrdinalIgnoreCase)) continue;
            // `HashSet.Add` returns false for a repeat, so `:Id ... :ID` yields one entry that
            // keeps the first spelling, and the list stays in first-appearance order.
            if (seen.Add(name)) result.Add(name);
        }
        return result;
    }

    /// <summary>
    /// SQL 본문의 :이름을 변수 값으로 바꾼다.
    /// </summary>
    public static string Substitute(string sql, IEnumerable<(string Name, string Value)> vars)
    {
        foreach (var (name, val) in vars)
        {
            // The trailing `\b` stops the name `id` from matching the front of `:idx`.
            string pattern = $@":{Regex.Escape(name)}\b";
            // 값이 비면 NULL 로 박는다 — 빈 문자열로 바꾸면 `col = ` 로 파싱 오류가 난다.
            string replacement = string.IsNullOrEmpty(val) ? "NULL" : val;
            // `IgnoreCase` lets the name `id` replace `:ID` in the text.
            sql = Regex.Replace(sql, pattern, replacement, RegexOptions.IgnoreCase);
        }
        return sql;
    }

    // --- B2c: 방언 인식 추출기·렌더러 ----------------------------------

    /// <summary>
    /// 트리거 참조(:NEW.x)의 예약 바인드 이름. 값을 받지 않으므로 입력란에 띄우지 않는다.
    /// </summary>
    private static readonly string[] ReservedTriggerNames = { "NEW", "OLD", "PARENT" };

    // 문자열/따옴표·백틱 식별자/주석은 한 토큰으로 소비한다. 그 안의 :name 은 바인드가 아니다.
    // :: (캐스트)와 := (대입)도 먼저 소비해서 :name 으로 읽히지 않게 한다.
    private static readonly Regex Tokenizer = new(
        @"'(?:[^']|'')*'" +
        @"|--[^\r\n]*" +
        @"|/\*[\s\S]*?\*/" +
        @"|""(?:[^""]|"""")*""" +
        @"|`(?:[^`]|``)*`" +
        @"|::" +
        @"|:=" +
        @"|:(?<name>[A-Za-z_]\w*)",
        RegexOptions.Compiled);

    /// <summary>
    /// 이 SQL 의 입력 변수 이름(:name)을 뽑는다.
    /// 트리거 참조 :NEW/:OLD/:PARENT 는 자리표시가 아니라 행 참조라 뺀다.
    /// 이름만 돌려주고 치환하지 않는다.
    /// </summary>
    public static BindScanResult Extract(string sql, ISqlDialect? dialect)
    {
        // 미지 방언은 일반 규칙으로 추측하지 않는다.
        switch (dialect)
        {
            // A null dialect returns NotSupported with no names.
            case null:
                return new BindScanResult(BindScanStatus.NotSupported, Array.Empty<string>(), "접속한 DB 의 방언을 몰라요",
                    new BindInvalidReason(BindInvalidReasonCode.DialectUnknown, null));
        }

        // This check runs first because the tokenizer cannot match an unclosed string and would
        // carry on scanning its inside as code, where a `:name` would be picked up wrongly.
        if (TryFindUnterminatedTokenInCodePosition(sql, out var unterminated))
        {
            return new BindScanResult(BindScanStatus.NotSupported, Array.Empty<string>(),
                UnterminatedTokenReason(unterminated),
                new BindInvalidReason(unterminated, null));
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<string>();
        // At each position the regex tries its alternatives in order, so in `'abc :x'` the whole
        // literal is consumed by the string alternative and `:x` is never seen.
        foreach (Match m in Tokenizer.Matches(sql))
        {
            var nameGroup = m.Groups["name"];
            // Only the last alternative defines the `name` group, so strings, comments, `::` and
            // `:=` are skipped here.
            if (!nameGroup.Success) continue;
            string name = nameGroup.Value;
            if (ReservedTriggerNames.Contains(name, StringComparer.OrdinalIgnoreCase)) continue;
            if (seen.Add(name)) result.Add(name);
        }
        return new BindScanResult(BindScanStatus.Ok, result, null, null);
    }

    /// <summary>
    /// 값을 방언에 맞는 SQL 리터럴로 바꿔 본문에 박는다.
    /// Invalid 가 하나라도 있으면 치환하지 않고 이유를 모아 돌려준다 — 반쪽 치환으로 실행되는 일이 없어요 ("한번에 실행" 게이트).
    /// </summary>
    public static BindSubstitution Substitute(string sql, ISqlDialect? dialect,
        IEnumerable<BindValueInput> vars)
    {
        // A null dialect gives NotSupported with no issues, while an unclosed token gives Invalid
        // with one issue whose name is `(SQL)`.
        if (dialect is null)
            return new BindSubstitution(BindRenderStatus.NotSupported, null, Array.Empty<BindIssue>(),
                Array.Empty<BindWarning>(), "접속한 DB 의 방언을 몰라요", new BindInvalidReason(BindInvalidReasonCode.DialectUnknown, null));
        if (TryFindUnterminatedTokenInCodePosition(sql, out var unterminated))
        {
            return new BindSubstitution(BindRenderStatus.Invalid, null,
                new[] { new BindIssue("(SQL)", BindRenderStatus.Invalid, UnterminatedTokenReason(unterminated), new BindInvalidReason(unterminated, null)) },
                Array.Empty<BindWarning>(), UnterminatedTokenReason(unterminated), new BindInvalidReason(unterminated, null));
        }

        // 같은 이름의 중복 입력은 뒤의 값이 이긴다.
        var given = new Dictionary<string, BindValueInput>(StringComparer.OrdinalIgnoreCase);
        // The dictionary ignores case, so inputs `id=1` then `ID=2` leave one entry holding the
        // second input.
        foreach (var v in vars) given[v.Name] = v;

        var renders = new Dictionary<string, BindValueRender>(StringComparer.OrdinalIgnoreCase);
        var issues = new List<BindIssue>();
        var warnings = new List<BindWarning>();
        // Every given value is rendered, including names that never appear in the SQL, so a bad
        // value for an unused name still blocks the whole call.
        foreach (var v in given.Values)
        {
            var r = BindValueLiteral.Render(dialect, v.Kind, v.Value);
            renders[v.Name] = r;
            if (r.Status != BindRenderStatus.Ok)
                issues.Add(new BindIssue(v.Name, r.Status, r.Reason ?? "알 수 없는 사유", r.ReasonCode));
            else
                warnings.AddRange(r.Warnings);
        }
        // Any failed render returns Invalid with no SQL and drops all warnings; nothing is partly
        // substituted.
        if (issues.Count > 0)
        {
            return new BindSubstitution(BindRenderStatus.Invalid, null, issues, Array.Empty<BindWarning>(), null, null);
        }

        // Replacement uses the same tokenizer as extraction, so literals, identifiers and comments
        // are copied back unchanged.
        string substituted = Tokenizer.Replace(sql, m =>
        {
            var nameGroup = m.Groups["name"];
            if (!nameGroup.Success)
            {
                // 이름이 없는 토큰(문자열·주석·::·:=)은 그대로 둔다.
                return m.Value;
            }
            string name = nameGroup.Value;
            // 예약어(:NEW/:OLD/:PARENT)는 트리거 행 참조라 그대로 둔다.
            if (ReservedTriggerNames.Contains(name, StringComparer.OrdinalIgnoreCase)) return m.Value;
            // A placeholder with no input is left as written. Once the issue check above has
            // passed, every stored render is Ok and carries its literal.
            return renders.TryGetValue(name, out var r) ? r.Literal! : m.Value;
        });

        // 치환 후 모양을 같은 스캐너로 다시 훑는다 — 값이 채워지지 않은 이름이 남으면 Invalid 로 돌려준다.
        var names = new List<string>();
        var seenAfter = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The rescan also reads placeholders that a rendered literal brings in: a Raw value `:x`
        // puts `:x` into the text, and it is then reported as missing.
        foreach (Match m in Tokenizer.Matches(substituted))
            if (m.Groups["name"] is { Success: true } g
                && !ReservedTriggerNames.Contains(g.Value, StringComparer.OrdinalIgnoreCase) && seenAfter.Add(g.Value))
                names.Add(g.Value);
        if (names.Count > 0)
        {
            // Each leftover name becomes its own `ValueMissing` issue, in first-appearance order
            // and without repeats.
            var missing = names.Select(n => new BindIssue(n, BindRenderStatus.Invalid, "값이 채워지지 않았어요", new BindInvalidReason(BindInvalidReasonCode.ValueMissing, null))).ToList();
            return new BindSubstitution(BindRenderStatus.Invalid, null, missing, Array.Empty<BindWarning>(), null, null);
        }

        // Only this success path returns SQL, carrying the warnings gathered from Ok renders.
        return new BindSubstitution(BindRenderStatus.Ok, substituted, Array.Empty<BindIssue>(), warnings, null, null);
    }

    /// <summary>
    /// Only the four unclosed-token codes have messages. Callers pass only a code that
    /// `ScanCodeGap` set before returning true, so the throwing arm is not reached from this class.
    /// </summary>
    private static string UnterminatedTokenReason(BindInvalidReasonCode code) => code switch
    {
        BindInvalidReasonCode.UnterminatedQuote => UnterminatedQuoteReason,
        BindInvalidReasonCode.UnterminatedQuotedIdentifier => UnterminatedQuotedIdentifierReason,
        BindInvalidReasonCode.UnterminatedBlockComment => UnterminatedBlockCommentReason,
        BindInvalidReasonCode.UnterminatedBacktickIdentifier => UnterminatedBacktickIdentifierReason,
        _ => throw new ArgumentOutOfRangeException(nameof(code), code, "미닫힌 토큰 사유가 아니에요"),
    };

    private const string UnterminatedQuoteReason = "SQL 안에 닫히지 않은 홑따옴표(')가 있어요. 먼저 고쳐 주세요.";
    private const string UnterminatedQuotedIdentifierReason = "SQL 안에 닫히지 않은 큰따옴표(\")가 있어요. 먼저 고쳐 주세요.";
    private const string UnterminatedBlockCommentReason = "SQL 안에 /* 로 열고 */ 로 닫지 않은 주석이 있어요. 먼저 고쳐 주세요.";
    private const string UnterminatedBacktickIdentifierReason = "SQL 안에 닫히지 않은 백틱(`)이 있어요. 먼저 고쳐 주세요.";

    private static bool TryFindUnterminatedTokenInCodePosition(string sql, out BindInvalidReasonCode token)
    {
        int pos = 0;
        foreach (Match match in Tokenizer.Matches(sql))
        {
            // 토크나이저가 소비한 구간 사이의 문자만 본다.
            if (ScanCodeGap(sql, pos, match.Index, out token)) return true;
            // Moving `pos` past each match means consumed tokens are never scanned as gaps.
            pos = match.Index + match.Length;
        }
        // Text after the last match, or the whole string when nothing matched, is checked as the
        // final gap.
        return ScanCodeGap(sql, pos, sql.Length, out token);
    }

    /// <summary>
    /// Scans the half-open range `[start, end)` and reports the first opener found; a plain `/` not
    /// followed by `*` is ignored.
    /// </summary>
    private static bool ScanCodeGap(string sql, int start, int end, out BindInvalidReasonCode token)
    {
        for (int i = start; i < end; i++)
        {
            switch (sql[i])
            {
                case '\'':
                    token = BindInvalidReasonCode.UnterminatedQuote;
                    return true;
                case '"':
                    token = BindInvalidReasonCode.UnterminatedQuotedIdentifier;
                    return true;
                case '`':
                    token = BindInvalidReasonCode.UnterminatedBacktickIdentifier;
                    return true;
                case '/' when i + 1 < sql.Length && sql[i + 1] == '*':
                    token = BindInvalidReasonCode.UnterminatedBlockComment;
                    return true;
            }
        }
        // `DialectUnknown` only fills the out value on a false return, and callers ignore it then.
        token = BindInvalidReasonCode.DialectUnknown;
        return false;
    }
}

/// <summary>값 하나의 리터럴 렌더러. 방언(인용·탈출)은 주입받는다.</summary>
public static class BindValueLiteral
{
    /// <summary>
    /// The Auto pattern rejects leading zeros such as `007` so codes like these stay text, while an
    /// explicit Number choice accepts them; `0` and `0.5` still count. Neither pattern accepts
    /// exponents or digit separators.
    /// </summary>
    private static readonly Regex AutoNumberShape = new(@"\A[+-]?(0|[1-9][0-9]*)(\.[0-9]+)?\z", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex ExplicitNumberShape = new(@"\A[+-]?[0-9]+(\.[0-9]+)?\z", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// This checks the shape only. `TryParseIsoDate` checks the calendar, so a day 30 in February
    /// passes the shape but fails the parse.
    /// </summary>
    private static readonly Regex IsoDateShape = new(@"\A[0-9]{4}-[0-9]{2}-[0-9]{2}([ T][0-9]{2}:[0-9]{2}:[0-9]{2})?\z", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Auto 일 때 실제로 정해지는 종류.</summary>
    public static BindValueKind Classify(string value)
    {
        // Order matters: empty or null comes first so it never reaches the number test, and number
        // comes before date.
        if (string.IsNullOrEmpty(value))
            return BindValueKind.Null;
        if (AutoNumberShape.IsMatch(value))
            return BindValueKind.Number;
        if (IsoDateShape.IsMatch(value) && TryParseIsoDate(value, out _, out _))
            return BindValueKind.Date;
        return BindValueKind.Text;
    }

    /// <summary>값 하나를 리터럴로 바꾼다. dialect 가 null 이면 NotSupported — 일반 규칙으로 추측하지 않는다.</summary>
    public static BindValueRender Render(ISqlDialect? dialect, BindValueKind kind, string? value)
    {
        switch (dialect)
        {
            case null:
                return new BindValueRender(BindRenderStatus.NotSupported, null, kind, "접속한 DB 의 방언을 몰라요", Array.Empty<BindWarning>(),
                    new BindInvalidReason(BindInvalidReasonCode.DialectUnknown, null));
        }

        var effective = kind == BindValueKind.Auto ? Classify(value!) : kind;
        var warnings = new List<BindWarning>();

        switch (effective)
        {
            case BindValueKind.Null:
                warnings.Add(new BindWarning(BindWarningCode.EmptyBecomesNull,
                    "빈 값은 SQL NULL 이 됩니다. '= NULL' 은 아무 행도 못 맞힙니다 — IS NULL 을 쓰세요."));
                return new BindValueRender(BindRenderStatus.Ok, "NULL", BindValueKind.Null, null, warnings, null);

            case BindValueKind.Number:
                // An Auto value reaching here has already passed the strict pattern, so only an
                // explicit Number choice is checked against the looser one.
                var nr = kind == BindValueKind.Number ? ExplicitNumberShape : AutoNumberShape;
                string nrv = value ?? "";
                if (!nr.IsMatch(nrv))
                    return new BindValueRender(BindRenderStatus.Invalid, null, BindValueKind.Number, $"숫자가 아니에요: {value}", Array.Empty<BindWarning>(),
                        new BindInvalidReason(BindInvalidReasonCode.NumberInvalid, value));
                // 숫자가 38자리를 넘으면 정밀도 경고를 단다.
                int significantDigits = nrv.Count(c => c is >= '0' and <= '9');
                if (significantDigits > 38)
                    warnings.Add(new BindWarning(BindWarningCode.NumberPrecision, "유효숫자 38자리를 넘었습니다. 벤더에 따라 정밀도가 잘릴 수 있습니다."));
                // The number goes in as typed, without quoting.
                return new BindValueRender(BindRenderStatus.Ok, nrv, BindValueKind.Number, null, warnings, null);

            case BindValueKind.Date:
                string dv = value ?? "";
                if (!IsoDateShape.IsMatch(dv) || !TryParseIsoDate(dv, out var dt, out bool hasTime))
                    return new BindValueRender(BindRenderStatus.Invalid, null, BindValueKind.Date,
                        "날짜로 읽을 수 없어요. YYYY-MM-DD 또는 YYYY-MM-DD HH24:MI:SS", Array.Empty<BindWarning>(),
                        new BindInvalidReason(BindInvalidReasonCode.DateInvalid, null));
                // The dialect formats the date; `hasTime` tells it whether a time part was given.
                return new BindValueRender(BindRenderStatus.Ok, dialect.DateLiteral(dt, hasTime), BindValueKind.Date, null, warnings, null);

            case BindValueKind.Raw:
                // 명시 선택 + 항상 경고.
                string rv = value ?? "";
                warnings.Add(new BindWarning(BindWarningCode.RawIsUnchecked, "값이 그대로 SQL 이 됩니다. 주입을 막지 않습니다."));
                // Raw text is inserted exactly as given, and the warning is always attached.
                return new BindValueRender(BindRenderStatus.Ok, rv, BindValueKind.Raw, null, warnings, null);

            // Text and any other kind not handled above are quoted through the dialect. The
            // warnings below are advice only, and the render stays Ok.
            default:
                string tv = value ?? "";
                if (string.Equals(tv, "NULL", StringComparison.OrdinalIgnoreCase))
                    warnings.Add(new BindWarning(BindWarningCode.TextLooksLikeNull,
                        "문자 'NULL' 로 나갑니다. SQL NULL 을 원하면 칸을 비우거나 형을 NULL 로 바꾸세요."));
                // `'abc'` is flagged, while a lone `'` is too short to count as wrapped.
                if (tv.Length >= 2 && tv.StartsWith('\'') && tv.EndsWith('\''))
                    warnings.Add(new BindWarning(BindWarningCode.LooksPreQuoted, "따옴표는 이제 자동입니다. 지금 값은 따옴표까지 포함한 글자를 찾습니다."));
                if (tv.Length > 0 && (char.IsWhiteSpace(tv[0]) || char.IsWhiteSpace(tv[^1])))
                    warnings.Add(new BindWarning(BindWarningCode.SurroundingWhitespace, "앞뒤 공백이 값에 포함됩니다."));
                // Only Auto can turn a date-shaped value into text, and only through a failed
                // calendar check, so this warning fires only for Auto.
                if (kind == BindValueKind.Auto && IsoDateShape.IsMatch(tv) && !TryParseIsoDate(tv, out _, out _))
                    warnings.Add(new BindWarning(BindWarningCode.LooksLikeDateButInvalid,
                        "날짜 모양이지만 실재하지 않는 날짜라 문자로 처리했습니다."));
                return new BindValueRender(BindRenderStatus.Ok, dialect.StringLiteral(tv), BindValueKind.Text, null, warnings, null);
        }
    }

    /// <summary>YYYY-MM-DD 또는 YYYY-MM-DD HH:MM:SS (T 구분자 허용) 날짜 판정.</summary>
    private static bool TryParseIsoDate(string value, out DateTime result, out bool includeTime)
    {
        // Changing `T` to a space lets both separators parse with one format; given the shape
        // check, a length over 10 means the time part is present.
        string iso = value.Replace('T', ' ');
        if (iso.Length > 10)
        {
            includeTime = true;
            return DateTime.TryParseExact(iso, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out result);
        }
        includeTime = false;
        return DateTime.TryParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out result);
    }
}

/// <summary>바인드 변수 스캔 결과. 치환·렌더는 하지 않는다.</summary>
public sealed record BindScanResult(BindScanStatus Status, IReadOnlyList<string> Names, string? Reason, BindInvalidReason? ReasonCode = null);

/// <summary>
/// `Sql` is non-null only when `Status` is Ok. `Reason` and `ReasonCode` are set only for a null
/// dialect or an unclosed token, while value problems are listed in `Issues`.
/// </summary>
public sealed record BindSubstitution(BindRenderStatus Status, string? Sql, IReadOnlyList<BindIssue> Issues,
    IReadOnlyList<BindWarning> Warnings, string? Reason = null, BindInvalidReason? ReasonCode = null);
