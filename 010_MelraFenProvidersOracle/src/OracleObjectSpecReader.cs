using System.Data;
using System.Globalization;
using System.Text;
using MelraFen.Abstractions;
using MelraFen.Core.Diagnostics;

namespace MelraFen.Providers.Oracle;

/// <summary>
/// Oracle 딕셔너리에서 객체의 정체 메타(뷰 코멘트·정의, 시퀀스 모양, 동의어 대상, DB 링크)를 읽는다.
/// 전부 같은 모양이라 한곳에 둔다. ALL_* 뷰를 읽으므로 <see cref="AllObjectsReader"/> 와 같은 이유로
/// DBA_* 권한이 없는 계정에서도 닿는 범위 안의 객체만 본다. 못 읽으면 이유를 붙여 돌려주고 기본값으로 떨어뜨리지 않는다.
/// </summary>
public sealed class OracleObjectSpecReader : IObjectSpecReader
{
    /// <summary>뷰 코멘트. 코멘트가 비어 있을 수도 있으니 행이 없다고 실패로 보지 않는다.</summary>
    public const string ViewCommentSql = @"
SELECT COMMENTS
FROM   ALL_TAB_COMMENTS
WHERE  OWNER = :owner
  AND  TABLE_NAME = :objectName
  AND  TABLE_TYPE = 'VIEW'";

    /// <summary>뷰 정의. TEXT 는 LONG 이라 호출부는 전부 읽었다고 단정하지 않는다.</summary>
    public const string ViewDefinitionSql = @"
SELECT TEXT,
       TEXT_LENGTH
FROM   ALL_VIEWS
WHERE  OWNER = :owner
  AND  VIEW_NAME = :objectName";

    /// <summary>
    /// 시퀀스. 한계·증분이 자릿수가 큰 수라 숫자로 받으면 원도 형태도 잃어서 문자로 돌려준다.
    /// </summary>
    public const string SequenceSql = @"
SELECT TO_CHAR(MIN_VALUE)    AS MIN_VALUE,
       TO_CHAR(MAX_VALUE)    AS MAX_VALUE,
       TO_CHAR(INCREMENT_BY) AS INCREMENT_BY,
       CACHE_SIZE,
       CYCLE_FLAG,
       ORDER_FLAG,
       TO_CHAR(LAST_NUMBER)  AS LAST_NUMBER
FROM   ALL_SEQUENCES
WHERE  SEQUENCE_OWNER = :owner
  AND  SEQUENCE_NAME = :objectName";

    /// <summary>
    /// 동의어는 실제 객체가 없어도 행이 있다. 대상이 다른 스키마·링크면 TABLE_OWNER·TABLE_NAME·DB_LINK 가
    /// 따로 온다. 행이 없으면 찾지 못한 사유로 돌려준다.
    /// </summary>
    public const string SynonymSql = @"
SELECT TABLE_OWNER,
       TABLE_NAME,
       DB_LINK
FROM   ALL_SYNONYMS
WHERE  OWNER = :owner
  AND  SYNONYM_NAME = :objectName";

    /// <summary>
    /// 동의어가 가리키는 대상이 보이는지. 대상이 보이지 않는 스키마·링크 너머에 있으면 행이 없는데, 그걸
    /// "대상 없음"과 합치지 않으려고 묻는 창을 따로 둔다. 읽는 계정이 ALL_* 로 보는 범위 안의 객체만 센다.
    /// </summary>
    public const string VisibleSql = @"
SELECT COUNT(*) AS CNT
FROM   ALL_OBJECTS
WHERE  OWNER = :owner
  AND  OBJECT_NAME = :objectName";

    /// <summary>DB 링크는 상대 계정과 호스트만 준다(암호는 읽지 않는다).</summary>
    public const string DbLinkSql = @"
SELECT DB_LINK,
       USERNAME,
       HOST,
       CREATED
FROM   ALL_DB_LINKS
WHERE  OWNER = :owner
  AND  DB_LINK = :objectName";

    private readonly IDbSession _session;

    public OracleObjectSpecReader(IDbSession session)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
    }

    public async Task<QueryOutcome<IReadOnlyList<string>>> GetViewCommentAsync(ObjectName view, CancellationToken ct = default)
    {
        var rejected = Invalid<IReadOnlyList<string>>(view, "뷰 코멘트");
        if (rejected is not null) return rejected.Value;

        var result = await _session.ExecuteAsync(ViewCommentSql, Binds(view), ct).ConfigureAwait(false);
        if (!result.TryGetValue(out var table)) return QueryOutcome<IReadOnlyList<string>>.Failed(FailureOf(result), result.MissingFeature);
        // Only the first row is read, since owner and name key one dictionary entry.
        if (table!.Rows.Count == 0) return QueryOutcome<IReadOnlyList<string>>.Unknown(NotFoundReason("뷰", view));

        string? comment = Text(table.Rows[0], "COMMENTS");
        // A view row with a blank or whitespace-only comment is a success with an empty list. Only
        // a missing row is Unknown.
        return QueryOutcome<IReadOnlyList<string>>.Ok(string.IsNullOrWhiteSpace(comment) ? Array.Empty<string>() : new[] { comment! });
    }

    public async Task<QueryOutcome<ViewDefinitionInfo>> GetViewDefinitionAsync(ObjectName view, CancellationToken ct = default)
    {
        var rejected = Invalid<ViewDefinitionInfo>(view, "뷰 정의");
        if (rejected is not null) return rejected.Value;

        var result = await _session.ExecuteAsync(ViewDefinitionSql, Binds(view), ct).ConfigureAwait(false);
        if (!result.TryGetValue(out var table)) return QueryOutcome<ViewDefinitionInfo>.Failed(FailureOf(result), result.MissingFeature);
        if (table!.Rows.Count == 0) return QueryOutcome<ViewDefinitionInfo>.Unknown(NotFoundReason("뷰", view));

        DataRow row = table.Rows[0];
        string? text = RawText(row, "TEXT");
        // RawText keeps leading whitespace here. A whitespace-only definition is still accepted,
        // and only null or empty counts as not received.
        if (string.IsNullOrEmpty(text)) return QueryOutcome<ViewDefinitionInfo>.Unknown($"뷰 {view} 는 딕셔너리에 있는데 정의 글을 받지 못했습니다.");

        long? dictionaryLength = NullableLong(row, "TEXT_LENGTH");
        return QueryOutcome<ViewDefinitionInfo>.Ok(new ViewDefinitionInfo(text, dictionaryLength, IsComplete(text, dictionaryLength)));
    }

    /// <summary>
    /// 받은 글의 UTF-8 바이트 수가 딕셔너리의 TEXT_LENGTH 와 같으면 끝까지 읽은 것(true)으로 본다.
    /// 길이를 모르거나 수가 맞지 않으면 확인할 근거가 없으니 끊김으로 단정하지 않고 null 로 둔다.
    /// </summary>
    public static bool? IsComplete(string text, long? dictionaryLength)
    {
        // Only true or null comes back, never false. For example, 18 ASCII characters are 18 UTF-8
        // bytes and match a TEXT_LENGTH of 18, giving true. A non-ASCII character counts as
        // several bytes, so any mismatch with the stored length gives null rather than a claim of
        // truncation.
        if (dictionaryLength is long expected && Encoding.UTF8.GetByteCount(text) == expected) return true;
        return null;
    }

    public async Task<QueryOutcome<SequenceInfo>> GetSequenceAsync(ObjectName sequence, CancellationToken ct = default)
    {
        var rejected = Invalid<SequenceInfo>(sequence, "시퀀스");
        if (rejected is not null) return rejected.Value;

        var result = await _session.ExecuteAsync(SequenceSql, Binds(sequence), ct).ConfigureAwait(false);
        if (!result.TryGetValue(out var table)) return QueryOutcome<SequenceInfo>.Failed(FailureOf(result), result.MissingFeature);
        if (table!.Rows.Count == 0) return QueryOutcome<SequenceInfo>.Unknown(NotFoundReason("시퀀스", sequence));

        DataRow row = table.Rows[0];
        return QueryOutcome<SequenceInfo>.Ok(new SequenceInfo(
            MinValue: Text(row, "MIN_VALUE"),
            MaxValue: Text(row, "MAX_VALUE"),
            IncrementBy: Text(row, "INCREMENT_BY"),
            CacheSize: NullableLong(row, "CACHE_SIZE"),
            Cycle: YesNo(Text(row, "CYCLE_FLAG")),
            Ordered: YesNo(Text(row, "ORDER_FLAG")),
            LastNumberOnDisk: Text(row, "LAST_NUMBER")));
    }

    public async Task<QueryOutcome<SynonymTargetInfo>> GetSynonymTargetAsync(ObjectName synonym, CancellationToken ct = default)
    {
        var rejected = Invalid<SynonymTargetInfo>(synonym, "동의어 대상");
        if (rejected is not null) return rejected.Value;

        var result = await _session.ExecuteAsync(SynonymSql, Binds(synonym), ct).ConfigureAwait(false);
        if (!result.TryGetValue(out var table)) return QueryOutcome<SynonymTargetInfo>.Failed(FailureOf(result), result.MissingFeature);
        if (table!.Rows.Count == 0) return QueryOutcome<SynonymTargetInfo>.Unknown(NotFoundReason("동의어", synonym));

        DataRow row = table.Rows[0];
        string? targetName = Text(row, "TABLE_NAME");
        // Only the target name is required. TABLE_OWNER and DB_LINK may be null and are passed on
        // as null.
        if (targetName is null) return QueryOutcome<SynonymTargetInfo>.Unknown($"동의어 {synonym} 는 딕셔너리에 있는데 대상 이름을 받지 못했습니다.");

        return QueryOutcome<SynonymTargetInfo>.Ok(new SynonymTargetInfo(Text(row, "TABLE_OWNER"), targetName, Text(row, "DB_LINK")));
    }

    /// <summary>
    /// 대상이 지금 계정에 보이는지 센다. 센 수가 0보다 크면 보인다고 답한다 —
    /// 동의어는 대상이 없어도 딕셔너리에 남는 경우가 있어 '행 있음'만으로 유효성을 단정하지 않으려는 것이다.
    /// </summary>
    public async Task<QueryOutcome<bool>> IsObjectVisibleAsync(ObjectName target, CancellationToken ct = default)
    {
        var rejected = Invalid<bool>(target, "대상이 보이는지");
        if (rejected is not null) return rejected.Value;

        var result = await _session.ExecuteAsync(VisibleSql, Binds(target), ct).ConfigureAwait(false);
        if (!result.TryGetValue(out var table)) return QueryOutcome<bool>.Failed(FailureOf(result), result.MissingFeature);
        // Reaching here means the count query broke its one-row shape, so the answer is unknown
        // rather than "not visible".
        if (table!.Rows.Count == 0) return QueryOutcome<bool>.Unknown($"{target} 이(가) 보이는지 세는 조회가 줄을 돌려주지 않았습니다.");

        // COUNT(*) yields exactly one row. A null CNT is read as 0 and answers false. A missing
        // row is reported as Unknown above, not as false.
        return QueryOutcome<bool>.Ok((NullableLong(table.Rows[0], "CNT") ?? 0L) > 0L);
    }

    public async Task<QueryOutcome<DbLinkInfo>> GetDbLinkAsync(ObjectName link, CancellationToken ct = default)
    {
        var rejected = Invalid<DbLinkInfo>(link, "DB 링크");
        if (rejected is not null) return rejected.Value;

        var result = await _session.ExecuteAsync(DbLinkSql, Binds(link), ct).ConfigureAwait(false);
        if (!result.TryGetValue(out var table)) return QueryOutcome<DbLinkInfo>.Failed(FailureOf(result), result.MissingFeature);
        if (table!.Rows.Count == 0) return QueryOutcome<DbLinkInfo>.Unknown(DbLinkNotFoundReason(link));

        DataRow row = table.Rows[0];
        return QueryOutcome<DbLinkInfo>.Ok(new DbLinkInfo(
            LinkName: Text(row, "DB_LINK") ?? link.Name,
            UserName: Text(row, "USERNAME"),
            Host: Text(row, "HOST"),
            Created: NullableDate(row, "CREATED")));
    }

    public static string NotFoundReason(string kind, ObjectName name)
        => $"딕셔너리에서 {kind} {name} 을(를) 찾지 못했습니다. 이름에 따옴표가 필요하거나 볼 권한이 모자랄 수 있습니다.";

    /// <summary>
    /// 링크가 딕셔너리에서 찾이지 않았다는 것과 링크가 없다는 것은 다른 사실이다.
    /// 다른 스키마의 개인 DB 링크는 객체 목록에 보여도 ALL_DB_LINKS 에는 나오지 않을 수 있다.
    /// </summary>
    public static string DbLinkNotFoundReason(ObjectName link)
        => $"딕셔너리에서 DB 링크 {link} 을(를) 찾지 못했습니다. 다른 스키마의 개인 DB 링크는 오브젝트 목록에 보여도 " +
           "링크 정보 뷰(ALL_DB_LINKS)에는 나오지 않을 수 있습니다.";

    /// <summary>스키마나 이름을 모르는 이름으로는 조회하지 않는다 — 접속 계정 스키마로 떨어뜨리지 않기 위해서다.</summary>
    private static QueryOutcome<T>? Invalid<T>(ObjectName name, string what)
    {
        // The schema check must come first, because Binds dereferences Schema without a null
        // check. Returning null means the name passed and the query may run.
        if (!name.HasSchema)
        {
            return QueryOutcome<T>.Failed(new DbFailure(DbFailureKind.Defect, null,
                $"'{name}' 의 스키마를 모릅니다. 접속 계정 것으로 떨어뜨리지 않으려고 {what} 을(를) 조회하지 않았습니다."));
        }
        if (string.IsNullOrWhiteSpace(name.Name))
        {
            return QueryOutcome<T>.Failed(new DbFailure(DbFailureKind.Defect, null, $"오브젝트 이름을 모르는 채로 {what} 을(를) 조회하려고 했습니다."));
        }
        return null;
    }

    /// <summary>
    /// Values are trimmed but not upper-cased. The dictionary compares them exactly, so a name in a
    /// different case from the stored one finds no row and ends in NotFoundReason.
    /// </summary>
    private static Dictionary<string, object?> Binds(ObjectName name) => new()
    {
        ["owner"] = name.Schema!.Trim(),
        ["objectName"] = name.Name.Trim(),
    };

    /// <summary>
    /// A failed outcome that carries no failure still yields a non-null DbFailure of kind
    /// UnknownState. Callers therefore always get a reason.
    /// </summary>
    private static DbFailure FailureOf(QueryOutcome<DataTable> outcome)
        => (outcome.TryGetFailure(out DbFailure? failure) ? failure : null)
           ?? new DbFailure(DbFailureKind.Indeterminate, null, "사유를 받지 못했습니다.");

    /// <summary>
    /// Matching ignores case. Any value other than Y, YES, N or NO, including null, gives null
    /// rather than false.
    /// </summary>
    private static bool? YesNo(string? value) => value?.ToUpperInvariant() switch
    {
        "Y" or "YES" => true,
        "N" or "NO" => false,
        _ => null,
    };

    private static string? Text(DataRow row, string column)
    {
        string? value = RawText(row, column);
        // Empty strings become null, so callers only need a null check. The view definition uses
        // RawText directly instead.
        return string.IsNullOrEmpty(value) ? null : value;
    }

    /// <summary>소스 글이 앞머리 공백으로 시작할 수 있어 자르지 않는다.</summary>
    private static string? RawText(DataRow row, string column)
    {
        // A column absent from the result gives null instead of throwing.
        if (!row.Table.Columns.Contains(column)) return null;
        object? value = row[column];
        if (value is null || value == DBNull.Value) return null;
        return Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    private static long? NullableLong(DataRow row, string column)
    {
        if (!row.Table.Columns.Contains(column)) return null;
        object? value = row[column];
        if (value is null || value == DBNull.Value) return null;
        // Values that are not IConvertible give null. A value outside the Int64 range makes
        // ToInt64 throw instead of returning null.
        return value is IConvertible convertible ? convertible.ToInt64(CultureInfo.InvariantCulture) : null;
    }

    private static DateTime? NullableDate(DataRow row, string column)
    {
        if (!row.Table.Columns.Contains(column)) return null;
        object? value = row[column];
        if (value is null || value == DBNull.Value) return null;
        // Values that are not already DateTime are converted with the invariant culture, so the
        // parse does not depend on the machine locale.
        return value is DateTime date ? date : Convert.ToDateTime(value, CultureInfo.InvariantCulture);
    }
}
