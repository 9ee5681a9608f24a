using MelraFen.Abstractions;
using MelraFen.Core.Connection;
using MelraFen.Core.Diagnostics;
using MelraFen.Core.Models;

namespace MelraFen.Core.Report;

/// <summary>
/// 뷰·시퀀스·동의어·DB 링크 — 테이블이 아닌 오브젝트의 명세서를 모은다.
///
/// 표 명세서(<see cref="TableSpecBuilder"/>)는 제약·인덱스·통계가 줄 맞지 않는 표들로 갈라지므로 굳이 합치지 않았다.
/// 이 네 가지는 반대로, 한 항목을 설명하는 항목들이라 한 명세서로 묶는다 — 결과의 종류는
/// <see cref="SpecEntry"/> 의 파생들이 가르고, 이 클래스는 형식에 대해 한 마디도 하지 않는다(쓰는 쪽이 형식으로 가른다).
///
/// 값은 주입받은 조회(<see cref="IObjectSpecReader"/>·<see cref="IObjectRepository"/>)로 받아 오고,
/// 오류 분류(<see cref="IDbErrorClassifier"/>) 도 주입받는다.
///
/// <para><b>다 받을 수 없으면</b> 받은 몫과 못 받은 몫이 함께 나간다.</para>
/// </summary>
public sealed class ObjectSpecBuilder
{
    /// <summary>시퀀스의 "다음 번호"는 디스크에 적힌 번호(LAST_NUMBER) — 문서마다 "디스크에 적힌 번호" 문구가 달랐던 것을 한 곳에서.</summary>
    public const string SequenceLastNumberLabel = "디스크에 적힌 번호(LAST_NUMBER)";

    /// <summary>
    /// 길이를 못 받았거나 바이트 수가 맞지 않으면 정의를 끝까지 읽었다고(완전하다고) 확정할 수 없다.
    /// 글자 수로 대조해 "확정했다"고 말하던 표현을 바이트 수 대조에 맞춰 고쳤다.
    /// </summary>
    public const string ViewDefinitionUnconfirmedReason = "정의를 끝까지 읽었는지 확인하지 못했습니다. 받은 글의 UTF-8 바이트 수가 딕셔너리에 적힌 길이와 맞지 않거나 길이를 받지 못했습니다.";

    /// <summary>
    /// These labels become the source column of notes, so changing one changes what the report
    /// shows as the data source.
    /// </summary>
    public const string ViewCommentSource = "ALL_TAB_COMMENTS (TABLE_TYPE='VIEW')";
    public const string ViewColumnsSource = "ALL_TAB_COLUMNS";
    /// <summary>정의는 CLOB 한 건이 아니라 자료 사전 조각들을 스키마가 이어 붙인 글이다 — 교체 전 이름("ALL_VIEWS.TEXT_VC")은 그 모양을 말해 주지 않았다.</summary>
    public const string ViewDefinitionSource = "ALL_VIEWS.TEXT + TEXT_LENGTH (바이트)";
    public const string SequenceSource = "ALL_SEQUENCES";
    public const string SynonymTargetSource = "ALL_SYNONYMS";
    public const string SynonymVisibleSource = "ALL_OBJECTS";
    public const string DbLinkSource = "ALL_DB_LINKS";

    private readonly IObjectRepository _objects;
    private readonly IObjectSpecReader? _reader;
    private readonly IDbErrorClassifier _classifier;
    private readonly string _providerName;

    /// <remarks>
    /// <paramref name="reader"/> 가 없으면 읽기 조회가 붙은 칸(뷰 코멘트·뷰 정의·시퀀스·동의어·DB 링크)은
    /// <see cref="ReaderNotConnectedReason"/> 사유로 채운다.
    /// </remarks>
    public ObjectSpecBuilder(IObjectRepository objects, IObjectSpecReader? reader, IDbErrorClassifier classifier, string providerName = "이 DB")
    {
        // objects and classifier are required. reader may be null, in which case every
        // reader-backed section is marked NotImplemented.
        _objects = objects ?? throw new ArgumentNullException(nameof(objects));
        _reader = reader;
        _classifier = classifier ?? throw new ArgumentNullException(nameof(classifier));
        // A null, empty or whitespace name would leave a blank subject in the
        // ReaderNotConnectedReason text.
        _providerName = string.IsNullOrWhiteSpace(providerName) ? "이 DB" : providerName; // 이름을 받지 못하면 보통 낱말로
    }

    /// <summary>이 빌더가 다루는 종류인지(명세서 납품 화면의 버튼을 걸러내는 데 쓴다).</summary>
    public static bool Handles(DbObjectType type) =>
        type is DbObjectType.View or DbObjectType.Sequence or DbObjectType.Synonym or DbObjectType.DatabaseLink;

    /// <summary>시퀀스 명세에서 "디스크에 적힌 번호(LAST_NUMBER)"가 실제 다음 번호와 같은지 밝히는 짧은 뜻풀이. 캐시 크기를 받지 못했거나 음수면 일반 문구를 낸다.</summary>
    public static string SequenceLastNumberNote(long? cacheSize) =>
        cacheSize > 0 ? $"캐시 {cacheSize}개만큼 앞서 적혀 실제 다음 번호와 다를 수 있습니다."
            : cacheSize == 0 ? "캐시를 쓰지 않는 시퀀스라 다음에 줄 번호가 적혀 있습니다."
            : "캐시를 쓰는 시퀀스는 캐시 개수만큼 앞서 적혀 실제 다음 번호와 다를 수 있습니다.";

    /// <summary>
    /// 읽기 조회가 연결되지 않은 종류(reader == null)의 칸 사유 — DB 제품에 그 종류가 없다는 뜻이 아님을 함께 적는다.
    /// </summary>
    public static string ReaderNotConnectedReason(string providerName, string kind) =>
        $"{providerName} 에서는 {kind} 명세를 읽는 조회가 연결되지 않아 읽지 않았습니다. " +
        $"이 DB 제품에 {kind}이(가) 빠져 있다는 뜻이 아닙니다.";

    /// <summary>
    /// 오브젝트 하나의 명세를 모은다. 이 클래스가 다루지 않는 종류면 <see cref="ArgumentOutOfRangeException"/> 을 던진다.
    /// 받은 몫과 못 받은 몫이 함께 나가고, 못 받은 몫의 사유가 <paramref name="notes"/> 에 실린다.
    /// </summary>
    public async Task<SpecEntry> BuildAsync(SpecTarget target, ICollection<SpecNote> notes, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(notes);
        // This is checked once before any lookup. Later cancellation surfaces from the reads
        // themselves.
        ct.ThrowIfCancellationRequested();

        // The cast on the first arm gives the switch expression a common type, SpecEntry, for all
        // four arms. An unsupported type throws before anything is added to notes.
        var entry = target.Type switch
        {
            DbObjectType.View => (SpecEntry)await BuildViewAsync(target.Name, notes, ct).ConfigureAwait(false),
            DbObjectType.Sequence => await BuildSequenceAsync(target.Name, ct).ConfigureAwait(false),
            DbObjectType.Synonym => await BuildSynonymAsync(target.Name, notes, ct).ConfigureAwait(false),
            DbObjectType.DatabaseLink => await BuildDbLinkAsync(target.Name, ct).ConfigureAwait(false),
            _ => throw new ArgumentOutOfRangeException(nameof(target), target.Type, "ObjectSpecBuilder 가 만들지 않는 종류예요."),
        };

        // This runs after each builder has added its own notes. It only adds notes for sections
        // that are not Ok or NotApplicable, so the view-definition note added for an Ok section is
        // never duplicated.
        CollectNotes(entry, notes);
        return entry;
    }

    /// <summary>뷰 명세 — 코멘트·컬럼·정의 SQL 로 이루어진다.</summary>
    private async Task<ViewSpec> BuildViewAsync(ObjectName view, ICollection<SpecNote> notes, CancellationToken ct)
    {
        var comment = _reader is null
            ? SpecSection<string>.NotImplemented(ReaderNotConnectedReason(_providerName, "뷰"))
            : SpecSection<string>.From(await ReadOutcomeAsync(() => _reader.GetViewCommentAsync(view, ct)).ConfigureAwait(false), ViewCommentSource);
        // Columns come from the repository, not the reader, so they are still read when no reader
        // is connected.
        var columns = SpecSection<ColumnSpec>.From(await ReadViewColumnsAsync(view, ct).ConfigureAwait(false), ViewColumnsSource);

        var definition = _reader is null
            ? SpecSection<ViewDefinitionSpec>.NotImplemented(ReaderNotConnectedReason(_providerName, "뷰"))
            : SpecSection<ViewDefinitionSpec>.From(
                Map(await ReadOutcomeAsync(() => _reader.GetViewDefinitionAsync(view, ct)).ConfigureAwait(false), d => new ViewDefinitionSpec(d.Text, d.DictionaryLength, d.ConfirmedComplete)),
                ViewDefinitionSource);

        // 정의를 끝까지 읽었는지(길이를 받았고 받은 글의 UTF-8 바이트 수와 맞는지) 대조하지 못했으면 비고에 남긴다
        if (definition.State == SpecSectionState.Ok && definition.Values![0].ConfirmedComplete is null)
            notes.Add(new SpecNote($"{view} 의 정의 SQL", ViewDefinitionUnconfirmedReason, ViewDefinitionSource));

        return new ViewSpec(view, comment, columns, definition);
    }

    /// <summary>
    /// 뷰의 컬럼 — 이름·순서·형태는 자료 사전, 코멘트는 코멘트에서 붙인다("순번/컬럼명/컬럼 형태/설명").
    /// 컬럼이 하나도 안 받아지면 빈 명세서를 "확인됨"으로 내지 않고 사유를 적는다.
    /// </summary>
    private async Task<QueryOutcome<IReadOnlyList<ColumnSpec>>> ReadViewColumnsAsync(ObjectName view, CancellationToken ct)
    {
        // 스키마 없이 조회하면 클라이언트가 접속 계정 아래의 같은 이름을 집어 "종류가 다릅니다"가 나갔다.
        if (!view.HasSchema)
            return QueryOutcome<IReadOnlyList<ColumnSpec>>.Failed(new DbFailure(DbFailureKind.NotSupported, null,
                $"'{view}' 의 스키마를 모릅니다. 접속 계정 것으로 떨어뜨리지 않으려고 뷰 컬럼을 조회하지 않았습니다."));

        // Schema is non-null here because the HasSchema check above has already returned
        // otherwise.
        var columns = await ReadAsync<IReadOnlyList<ColumnInfo>>(async () => await _objects.GetColumnsAsync(view.Name, view.Schema!, ct).ConfigureAwait(false)).ConfigureAwait(false);
        if (!columns.TryGetValue(out var rows)) return Carry<IReadOnlyList<ColumnInfo>, IReadOnlyList<ColumnSpec>>(columns);
        // This returns before the comment lookup, so an empty column list costs no second query.
        if (rows.Count == 0)
            return QueryOutcome<IReadOnlyList<ColumnSpec>>.Unknown(
                "컬럼을 읽지 못했습니다. 이름에 따옴표가 필요하거나, 볼 권한이 모자라거나, 오브젝트가 사라졌을 수 있습니다.");

        var comments = await ReadAsync(async () => await _objects.GetColumnCommentsAsync(view.Name, view.Schema!, ct).ConfigureAwait(false)).ConfigureAwait(false);
        // A failed comment lookup does not fail the section. byName stays null and the columns go
        // out with no comments.
        comments.TryGetValue(out var byName);

        var specs = new List<ColumnSpec>(rows.Count);
        foreach (var column in rows)
        {
            string? comment = null;
            // An empty or missing comment is stored as null, never as an empty string.
            if (byName is not null && byName.TryGetValue(column.ColumnName, out var c) && !string.IsNullOrEmpty(c)) comment = c;

            specs.Add(new ColumnSpec(
                new DbColumnInfo(
                    column.ColumnName, column.DataType, column.ColumnId, column.Nullable,
                    column.DataLength, column.DataPrecision, column.DataScale, column.DefaultValue,
                    null, null),
                comment,
                false, null, false));
        }
        return QueryOutcome<IReadOnlyList<ColumnSpec>>.Ok(specs);
    }

    /// <summary>시퀀스 명세 — 디스크에 적힌 번호(LAST_NUMBER)·증가값·순환/정렬/캐시. 소유자 계정의 딕셔너리에서 읽는다.</summary>
    private async Task<SequenceSpec> BuildSequenceAsync(ObjectName sequence, CancellationToken ct)
    {
        if (_reader is null)
            return new SequenceSpec(sequence, SpecSection<SequenceSettingsSpec>.NotImplemented(ReaderNotConnectedReason(_providerName, "시퀀스")));

        var outcome = await ReadOutcomeAsync(() => _reader.GetSequenceAsync(sequence, ct)).ConfigureAwait(false);
        var settings = SpecSection<SequenceSettingsSpec>.From(
            Map(outcome, s => new SequenceSettingsSpec(s.MinValue, s.MaxValue, s.IncrementBy, s.CacheSize, s.Cycle, s.Ordered, s.LastNumberOnDisk)),
            SequenceSource);
        return new SequenceSpec(sequence, settings);
    }

    /// <summary>동의어 명세 — 대상과, 대상이 이 계정에게 보이는지.</summary>
    private async Task<SynonymSpec> BuildSynonymAsync(ObjectName synonym, ICollection<SpecNote> notes, CancellationToken ct)
    {
        if (_reader is null)
        {
            var notImpl = ReaderNotConnectedReason(_providerName, "동의어");
            return new SynonymSpec(synonym, SpecSection<SynonymTargetSpec>.NotImplemented(notImpl), SpecSection<bool>.NotImplemented(notImpl));
        }

        var outcome = await ReadOutcomeAsync(() => _reader.GetSynonymTargetAsync(synonym, ct)).ConfigureAwait(false);
        var target = SpecSection<SynonymTargetSpec>.From(Map(outcome, t => new SynonymTargetSpec(t.Schema, t.Name, t.DbLink)), SynonymTargetSource);

        // A null target value counts as not received, so the visibility lookup is skipped rather
        // than run on an empty name.
        if (!outcome.TryGetValue(out var value) || value is null)
            return new SynonymSpec(synonym, target, SpecSection<bool>.From(QueryOutcome<IReadOnlyList<bool>>.Unknown("대상을 읽지 못해 대상이 보이는지 확인하지 않았습니다."), SynonymVisibleSource));
        // The remote check comes before the schema check, so a remote target with no schema still
        // gets the remote reason.
        if (value.DbLink is not null)
            return new SynonymSpec(synonym, target, SpecSection<bool>.From(QueryOutcome<IReadOnlyList<bool>>.Unknown(
                $"원격 대상(@{value.DbLink})이라 이 DB 의 딕셔너리로는 대상이 보이는지 확인할 수 없습니다."), SynonymVisibleSource));
        // No lookup is made without a schema, so the target is never resolved under some default
        // account.
        if (string.IsNullOrWhiteSpace(value.Schema))
            return new SynonymSpec(synonym, target, SpecSection<bool>.From(QueryOutcome<IReadOnlyList<bool>>.Unknown("대상 스키마를 받지 못해 대상이 보이는지 확인하지 않았습니다."), SynonymVisibleSource));

        var targetName = new ObjectName(value.Schema, value.Name);
        var visible = await ReadOutcomeAsync(() => _reader.IsObjectVisibleAsync(targetName, ct)).ConfigureAwait(false);
        // This adds a note only for a visibility read that succeeded and returned false. A failed
        // read is not noted here.
        if (visible.TryGetValue(out var isVisible) && !isVisible)
            notes.Add(new SpecNote($"{synonym} 의 대상", $"대상 {targetName} 이(가) 이 계정에게 보이지 않습니다. 대상이 사라졌거나 볼 권한이 모자랄 수 있습니다.", SynonymVisibleSource));

        // The bool is wrapped into a one-element list, the same shape Map gives every other
        // section.
        return new SynonymSpec(synonym, target, SpecSection<bool>.From(Map(visible, v => v), SynonymVisibleSource));
    }

    /// <summary>DB 링크 명세 — 링크 이름·접속 계정·호스트·생성일.</summary>
    private async Task<DbLinkSpec> BuildDbLinkAsync(ObjectName link, CancellationToken ct)
    {
        if (_reader is null)
            return new DbLinkSpec(link, SpecSection<DbLinkDetailSpec>.NotImplemented(ReaderNotConnectedReason(_providerName, "DB 링크")));
        var outcome = await ReadOutcomeAsync(() => _reader.GetDbLinkAsync(link, ct)).ConfigureAwait(false);
        return new DbLinkSpec(link, SpecSection<DbLinkDetailSpec>.From(Map(outcome, d => new DbLinkDetailSpec(d.LinkName, d.UserName, d.Host, d.Created)), DbLinkSource));
    }

    /// <summary>받은 값의 모양만 바꾼다 — 받지 못했으면 사유를 그대로 옮긴다.</summary>
    private static QueryOutcome<IReadOnlyList<TOut>> Map<TIn, TOut>(QueryOutcome<TIn> outcome, Func<TIn, TOut> map)
    {
        // A null value is treated like a failure and carries its failure reason and
        // missing-feature flag over unchanged.
        if (!outcome.TryGetValue(out var value) || value is null) return Carry<TIn, IReadOnlyList<TOut>>(outcome);
        // There is always exactly one element, which is why callers can read Values![0] on an Ok
        // section.
        return QueryOutcome<IReadOnlyList<TOut>>.Ok(new[] { map(value) });
    }

    private static QueryOutcome<TOut> Carry<TIn, TOut>(QueryOutcome<TIn> outcome)
    {
        outcome.TryGetFailure(out var failure);
        // If the outcome holds no failure, a generic Unknown reason is substituted, so a carried
        // section never lacks a reason.
        return QueryOutcome<TOut>.Failed(failure ?? new DbFailure(DbFailureKind.Unknown, null, "사유를 알 수 없어요."), outcome.MissingFeature);
    }

    /// <summary>빠진 몫의 사유를 비고에 옮긴다.</summary>
    private static void CollectNotes(SpecEntry entry, ICollection<SpecNote> notes)
    {
        // Only the four types BuildAsync produces are listed. Any other entry adds no notes.
        switch (entry)
        {
            case ViewSpec v:
                NoteIfAbsent("뷰 코멘트", v.Comment, entry, notes);
                NoteIfAbsent("컬럼", v.Columns, entry, notes);
                NoteIfAbsent("정의 SQL", v.Definition, entry, notes);
                break;
            case SequenceSpec s:
                NoteIfAbsent("시퀀스 설정", s.Settings, entry, notes);
                break;
            case SynonymSpec s:
                NoteIfAbsent("동의어 대상", s.Target, entry, notes);
                NoteIfAbsent("대상이 보이는지", s.TargetVisible, entry, notes);
                break;
            case DbLinkSpec d:
                NoteIfAbsent("DB 링크 정보", d.Detail, entry, notes);
                break;
        }
    }

    /// <summary>
    /// 받지 못한 몫의 사유와 자료 출처를 비고에 옮긴다.
    /// 사유나 자료 출처가 비면 그 칸의 상태 낱말로 채운다.
    /// </summary>
    private static void NoteIfAbsent<T>(string what, SpecSection<T> section, SpecEntry entry, ICollection<SpecNote> notes)
    {
        // Every other state, including NotImplemented for a missing reader, produces a note.
        if (section.State is SpecSectionState.Ok or SpecSectionState.NotApplicable) return;
        notes.Add(new SpecNote(
            $"{entry.Name} 의 {what}",
            section.Reason ?? TableSpecBuilder.StateWord(section.State),
            section.SourceLabel ?? TableSpecBuilder.StateWord(section.State)));
    }

    /// <summary>
    /// 읽기 조회를 실행하며 <see cref="OracleQueryException"/> 은 오류 종류대로 사유가 있는 항목으로 바꾸고,
    /// 그 밖의 예외도 프로그램 오류로 멈추지 않고 사유가 있는 항목으로 바꾼다. 취소는 그대로 올린다.
    /// </summary>
    private async Task<QueryOutcome<T>> ReadAsync<T>(Func<Task<T>> read) where T : class
    {
        try
        {
            return QueryOutcome<T>.Ok(await read().ConfigureAwait(false));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (OracleQueryException ex)
        {
            return FromErrorCode<T>(ex.ErrorCode, ex.Message);
        }
        catch (Exception ex)
        {
            // Any other exception becomes an Unknown section with its message, so one failing
            // lookup does not stop the report.
            return QueryOutcome<T>.Unknown(ex.Message);
        }
    }

    /// <summary>받지 못한 몫을 스스로 담아 돌려주는 조회(<see cref="IObjectSpecReader"/>)를 실행하고, 조회에서 일어나는 예외도 받지 못했다는 자리로 옮긴다.</summary>
    private async Task<QueryOutcome<T>> ReadOutcomeAsync<T>(Func<Task<QueryOutcome<T>>> read)
    {
        try
        {
            // The reader already returns outcomes for expected failures. Only thrown exceptions
            // are converted here.
            return await read().ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (OracleQueryException ex)
        {
            return FromErrorCode<T>(ex.ErrorCode, ex.Message);
        }
        catch (Exception ex)
        {
            return QueryOutcome<T>.Unknown(ex.Message);
        }
    }

    /// <summary>
    /// The classifier decides the kind from the error code alone. NotPermitted and NotSupported
    /// keep their own states, and everything else, including a null code, becomes Unknown while
    /// keeping the code.
    /// </summary>
    private QueryOutcome<T> FromErrorCode<T>(int? errorCode, string message) => _classifier.Classify(errorCode) switch
    {
        DbFailureKind.NotPermitted => QueryOutcome<T>.NotPermitted("딕셔너리", errorCode, message),
        DbFailureKind.NotSupported => QueryOutcome<T>.Failed(new DbFailure(DbFailureKind.NotSupported, errorCode, message)),
        _ => QueryOutcome<T>.Unknown(message, errorCode),
    };
}
