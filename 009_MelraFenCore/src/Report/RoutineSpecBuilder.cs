using MelraFen.Abstractions;
using MelraFen.Core.Connection;
using MelraFen.Core.Diagnostics;

namespace MelraFen.Core.Report;

/// <summary>
/// 프로시저·함수·인덱스·트리거 — 코드 오브젝트와 그 곁의 정의를 모은 명세서 항목을 만든다.
///
/// 값은 주입받은 조회(<see cref="IRoutineSpecReader"/>)로 받아 오고, 오류 분류(<see cref="IDbErrorClassifier"/>)도
/// 주입받는다. 결과의 종류는 <see cref="SpecEntry"/> 의 파생(<see cref="RoutineSpec"/>·<see cref="IndexObjectSpec"/>·
/// <see cref="TriggerObjectSpec"/>)이 가르고, 이 클래스는 형식에 대해 말하지 않는다.
///
/// <para><b>다 받을 수 없으면</b> 받은 몫과 못 받은 몫이 함께 나가고, 못 받은 몫의 사유가 비고에 실린다
/// (<see cref="ObjectSpecBuilder"/> 와 같은 규칙).</para>
/// </summary>
public sealed class RoutineSpecBuilder
{
    /// <summary>
    /// These labels become the source column of notes, so changing one changes what the report
    /// shows as the data source.
    /// </summary>
    public const string StatusSource = "ALL_OBJECTS.STATUS";
    public const string ArgumentsSource = "ALL_ARGUMENTS";
    public const string SourceSource = "ALL_SOURCE";
    public const string IndexSource = "ALL_INDEXES + ALL_IND_COLUMNS";
    public const string TriggerSource = "ALL_TRIGGERS";

    private readonly IRoutineSpecReader _reader;
    private readonly IDbErrorClassifier _classifier;

    public RoutineSpecBuilder(IRoutineSpecReader reader, IDbErrorClassifier classifier)
    {
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
        _classifier = classifier ?? throw new ArgumentNullException(nameof(classifier));
    }

    /// <summary>이 빌더가 다루는 종류인지.</summary>
    public static bool Handles(DbObjectType type) =>
        type is DbObjectType.Procedure or DbObjectType.Function or DbObjectType.Index or DbObjectType.Trigger;

    /// <summary>
    /// 오브젝트 하나의 명세를 모은다. 이 클래스가 다루지 않는 종류면 <see cref="ArgumentOutOfRangeException"/> 을 던진다.
    /// 받은 몫과 못 받은 몫이 함께 나가고, 못 받은 몫의 사유가 <paramref name="notes"/> 에 실린다.
    /// </summary>
    public async Task<SpecEntry> BuildAsync(SpecTarget target, ICollection<SpecNote> notes, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(notes);
        ct.ThrowIfCancellationRequested();

        // An unsupported type throws before anything is read or added to notes.
        var entry = target.Type switch
        {
            DbObjectType.Procedure or DbObjectType.Function => (SpecEntry)await BuildRoutineAsync(target.Name, target.Type, ct).ConfigureAwait(false),
            DbObjectType.Index => await BuildIndexAsync(target.Name, ct).ConfigureAwait(false),
            DbObjectType.Trigger => await BuildTriggerAsync(target.Name, ct).ConfigureAwait(false),
            _ => throw new ArgumentOutOfRangeException(nameof(target), target.Type, "RoutineSpecBuilder 가 만들지 않는 종류예요."),
        };

        CollectNotes(entry, notes);
        return entry;
    }

    /// <summary>프로시저·함수 명세 — 컴파일 상태·인자·소스.</summary>
    private async Task<RoutineSpec> BuildRoutineAsync(ObjectName routine, DbObjectType type, CancellationToken ct)
    {
        var status = SpecSection<string>.From(
            Map(await ReadOutcomeAsync(() => _reader.GetStatusAsync(routine, type, ct)).ConfigureAwait(false), s => s),
            StatusSource);
        // An argument list read to the end with no rows is Empty: the routine takes no arguments.
        var arguments = SpecSection<RoutineArgumentInfo>.From(
            await ReadOutcomeAsync(() => _reader.GetArgumentsAsync(routine, ct)).ConfigureAwait(false),
            ArgumentsSource);
        // One value per source line, in line order, as the reader returns them.
        var source = SpecSection<string>.From(
            await ReadOutcomeAsync(() => _reader.GetSourceAsync(routine, type, ct)).ConfigureAwait(false),
            SourceSource);
        return new RoutineSpec(routine, type, status, arguments, source);
    }

    /// <summary>인덱스 명세 — 종류·유일성·상태·열.</summary>
    private async Task<IndexObjectSpec> BuildIndexAsync(ObjectName index, CancellationToken ct)
    {
        var outcome = await ReadOutcomeAsync(() => _reader.GetIndexAsync(index, ct)).ConfigureAwait(false);
        return new IndexObjectSpec(index, SpecSection<IndexInfo>.From(Map(outcome, i => i), IndexSource));
    }

    /// <summary>트리거 명세 — 대상 테이블·시점·사건·상태·본문.</summary>
    private async Task<TriggerObjectSpec> BuildTriggerAsync(ObjectName trigger, CancellationToken ct)
    {
        var outcome = await ReadOutcomeAsync(() => _reader.GetTriggerAsync(trigger, ct)).ConfigureAwait(false);
        return new TriggerObjectSpec(trigger, SpecSection<TriggerInfo>.From(Map(outcome, t => t), TriggerSource));
    }

    /// <summary>받은 값 하나를 한 건짜리 목록으로 — 받지 못했으면 사유를 그대로 옮긴다.</summary>
    private static QueryOutcome<IReadOnlyList<TOut>> Map<TIn, TOut>(QueryOutcome<TIn> outcome, Func<TIn, TOut> map)
    {
        if (!outcome.TryGetValue(out var value) || value is null)
        {
            outcome.TryGetFailure(out var failure);
            return QueryOutcome<IReadOnlyList<TOut>>.Failed(
                failure ?? new DbFailure(DbFailureKind.Unknown, null, "사유를 알 수 없어요."), outcome.MissingFeature);
        }
        return QueryOutcome<IReadOnlyList<TOut>>.Ok(new[] { map(value) });
    }

    /// <summary>빠진 몫의 사유를 비고에 옮긴다.</summary>
    private static void CollectNotes(SpecEntry entry, ICollection<SpecNote> notes)
    {
        switch (entry)
        {
            case RoutineSpec r:
                NoteIfAbsent("컴파일 상태", r.Status, entry, notes);
                NoteIfAbsent("인자", r.Arguments, entry, notes);
                NoteIfAbsent("소스", r.Source, entry, notes);
                break;
            case IndexObjectSpec i:
                NoteIfAbsent("인덱스 정의", i.Detail, entry, notes);
                break;
            case TriggerObjectSpec t:
                NoteIfAbsent("트리거 정의", t.Detail, entry, notes);
                break;
        }
    }

    /// <summary>
    /// 받지 못한 몫의 사유와 자료 출처를 비고에 옮긴다. 다 읽은 절(Ok·Empty)과 해당 없는 절은 적지 않는다.
    /// 사유나 자료 출처가 비면 그 칸의 상태 낱말로 채운다.
    /// </summary>
    private static void NoteIfAbsent<T>(string what, SpecSection<T> section, SpecEntry entry, ICollection<SpecNote> notes)
    {
        if (section.State is SpecSectionState.Ok or SpecSectionState.Empty or SpecSectionState.NotApplicable) return;
        notes.Add(new SpecNote(
            $"{entry.Name} 의 {what}",
            section.Reason ?? TableSpecBuilder.StateWord(section.State),
            section.SourceLabel ?? TableSpecBuilder.StateWord(section.State)));
    }

    /// <summary>
    /// 받지 못한 몫을 스스로 담아 돌려주는 조회를 실행하고, 조회에서 일어나는 예외도 받지 못했다는 자리로 옮긴다.
    /// 취소는 그대로 올린다.
    /// </summary>
    private async Task<QueryOutcome<T>> ReadOutcomeAsync<T>(Func<Task<QueryOutcome<T>>> read)
    {
        try
        {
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
