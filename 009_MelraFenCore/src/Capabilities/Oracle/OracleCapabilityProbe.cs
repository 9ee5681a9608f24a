/*
 * Works out which application features the connected Oracle session can use. ProbeAsync picks
 * requirements by mode and collects their catalog objects. Stage one reads ALL_OBJECTS,
 * SESSION_PRIVS and SESSION_ROLES once each to get a first verdict per object. Stage two then
 * queries dictionary views directly: only those left as NeedsProbe, or every one in Verify mode.
 * The verdict, failure and defect collections are filled by the helpers and turned into
 * per-feature states in BuildSnapshot. A linked budget token bounds the whole run, caller
 * cancellation propagates, and a lost session yields an incomplete Unknown snapshot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelraFen.Core.Connection;
using MelraFen.Core.Diagnostics;
using MelraFen.Core.Models;
using MelraFen.Core.Security;

namespace MelraFen.Core.Capabilities.Oracle;

/// <summary>
/// ICapabilityProbe Oracle 구현이에요.
/// </summary>
public sealed class OracleCapabilityProbe : ICapabilityProbe {
    /// <summary>
    /// 딕셔너리 소유자에요.
    /// </summary>
    private const string DictionaryOwner = "SYS";

    /// <summary>
    /// ORA 오류를 분류해요.
    /// </summary>
    private readonly OracleErrorClassifier _errors = new();

    /// <summary>
    /// 기능 요구사항 카탈로그와 선언된 모드로 현재 연결의 능력 스냅샷을 만들어요.
    /// </summary>
    /// <param name="session">프로브에 사용할 연결이에요.</param>
    /// <param name="requirements">기능 요구사항 카탈로그예요.</param>
    /// <param name="options">모드, 대상 기능, 예산이에요.</param>
    /// <param name="ct">취소 토큰이에요.</param>
    /// <returns>기능별 판정 스냅샷이에요.</returns>
    public async Task<CapabilitySnapshot> ProbeAsync(
        IOracleSession session,
        IFeatureRequirementSource requirements,
        CapabilityProbeOptions options,
        CancellationToken ct = default
    ) {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(requirements);
        ArgumentNullException.ThrowIfNull(options);
        // An already-cancelled call throws here before any query reaches the session.
        ct.ThrowIfCancellationRequested();

        // failures keeps the latest stage-two failure per object, while defects gathers stage-one
        // query defects and stage-two Defect verdicts in the order they occur.
        Dictionary<CatalogObject, ObjectVerdict> verdicts = new();
        Dictionary<CatalogObject, DbFailure> failures = new();
        List<DbFailure> defects = new();

        IReadOnlyList<CapabilityRequirement> targets = SelectRequirements(requirements, options);
        // Objects are deduplicated across features, so an object shared by several requirements is
        // queried only once.
        IReadOnlyList<CatalogObject> objects = CollectObjects(targets);

        using CancellationTokenSource budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Linking lets the catch below tell a budget timeout (ct not cancelled) from a caller
        // cancellation, which is rethrown.
        budget.CancelAfter(options.EffectiveBudget);

        bool sessionLost = false;

        try {
            // 1단계 빌트인.
            Stage1Facts facts = await ReadStage1Async(session, objects, defects, budget.Token)
                .ConfigureAwait(false);

            foreach (CatalogObject o in objects) {
                // Every collected object gets a stage-one verdict here, so stage two only
                // overwrites entries that already exist.
                verdicts[o] = Stage1(facts, o);
            }

            // 2단계 직접 조회형.
            bool probeAll = options.Mode == ProbeMode.Verify;

            foreach (CatalogObject o in objects) {
                // Only dictionary views have a direct probe; privileges, roles and package
                // visibility keep their stage-one verdicts.
                if (o.Kind != CatalogObjectKind.DictionaryObject) {
                    continue;
                }

                // In Verify mode even objects already Present are queried again, and the new
                // verdict replaces the old one.
                if (!probeAll && verdicts[o] != ObjectVerdict.NeedsProbe) {
                    continue;
                }

                // Checking before each query stops at the first drop instead of letting every
                // remaining probe fail.
                if (!session.IsConnected) {
                    sessionLost = true;
                    break;
                }

                (ObjectVerdict verdict, DbFailure? failure) =
                    await RunDirectProbeAsync(session, o, budget.Token).ConfigureAwait(false);

                verdicts[o] = verdict;

                // A Present result carries no failure, so only objects that failed or were missing
                // are recorded.
                if (failure is not null) {
                    Record(o, verdict, failure, failures, defects);
                }
            }
        } catch (OperationCanceledException) when (!ct.IsCancellationRequested) {
            // 예산 소진이에요. 호출자가 취소한 게 아니므로 지금까지의 판정으로 돌려요.
        } catch (InvalidOperationException) {
            // Both query helpers rethrow InvalidOperationException as a dropped session, and it
            // ends up here.
            sessionLost = true;
        }

        // Results are discarded if the connection dropped at any point, even after the last query,
        // because the verdicts cannot be trusted against a lost session.
        if (sessionLost || !session.IsConnected) {
            return CapabilitySnapshot.Unknown(session.Id, isComplete: false);
        }

        // After a budget timeout, unprobed objects still hold stage-one verdicts such as
        // NeedsProbe, and ResolveFeature reports the features that depend on them as Unknown.
        return BuildSnapshot(session.Id, requirements, options.Mode, verdicts, failures, defects);
    }

    /// <summary>
    /// 딕셔너리 객체 하나를 확인하는 직접 조회형 프로브의 SQL이에요.
    /// </summary>
    /// <param name="target">확인할 딕셔너리 객체예요.</param>
    /// <returns>객체를 확인하는 SQL이에요.</returns>
    /// <exception cref="ArgumentException">딕셔너리 뷰가 아닌 객체를 넘기면 나와요.</exception>
    internal static string BuildProbeSql(CatalogObject target) {
        ArgumentNullException.ThrowIfNull(target);

        if (target.Kind != CatalogObjectKind.DictionaryObject) {
            throw new ArgumentException(
                $"2단계 직접 조회형 프로브는 딕셔너리 뷰만 대상이에요: {target.Kind} {target.Name}", nameof(target));
        }

        // Identifiers cannot be bind variables, so each part and then the qualified name are
        // validated before being put into SQL text; for example, ProbeName X gives SELECT 1 FROM
        // SYS.X WHERE ROWNUM <= 1.
        SqlIdentifierGuard.Validate(target.ProbeName);
        SqlIdentifierGuard.Validate(DictionaryOwner);

        string qualified = $"{DictionaryOwner}.{target.ProbeName}";
        SqlIdentifierGuard.ValidateQualified(qualified);

        // SELECT *가 아니라 상수 한 행만 읽어요.
        return $"SELECT 1 FROM {qualified} WHERE ROWNUM <= 1";
    }

    /// <summary>딕셔너리 객체 하나를 조회해서 판정해요.</summary>
    private async Task<(ObjectVerdict Verdict, DbFailure? Failure)> RunDirectProbeAsync(
        IOracleSession session,
        CatalogObject o,
        CancellationToken ct
    ) {
        string name = o.ProbeName;

        // An invalid catalog name is reported as a Defect verdict up front rather than being
        // passed to BuildProbeSql.
        if (!SqlIdentifierGuard.IsValid(name)) {
            return (
                ObjectVerdict.Defect,
                new DbFailure(
                    DbFailureKind.Defect,
                    ErrorCode: null,
                    Message: $"카탈로그의 조회 이름이 식별자 규칙에 어긋나요: {name}",
                    ObjectName: name,
                    SourceErrorCode: null));
        }

        QueryResult result;

        try {
            result = await session.ExecuteAsync(BuildProbeSql(o), ct).ConfigureAwait(false);
        } catch (OperationCanceledException) {
            // Rethrowing keeps the budget and caller cancellation handling in ProbeAsync.
            throw;
        } catch (InvalidOperationException) {
            // 세션이 끊어진 거예요. ProbeAsync에서 처리해요.
            throw;
        } catch (Exception ex) {
            // 그 밖의 예외는 판정 불능으로 둬요.
            return (
                ObjectVerdict.Indeterminate,
                new DbFailure(
                    DbFailureKind.Indeterminate,
                    ErrorCode: null,
                    Message: ex.Message,
                    ObjectName: name,
                    SourceErrorCode: null));
        }

        // The verdict comes from ClassifyObject, while the failure kind comes separately from
        // Classify on the same error code; the two can differ.
        ObjectVerdict classified = _errors.ClassifyObject(result);

        if (classified == ObjectVerdict.Present) {
            return (classified, null);
        }

        DbFailureKind kind = _errors.Classify(result.ErrorCode);

        return (
            classified,
            new DbFailure(
                kind,
                result.ErrorCode,
                result.ErrorMessage ?? string.Empty,
                name,
                SourceErrorCode: null));
    }

    /// <summary>
    /// 1단계 빌트인이에요. ALL_OBJECTS, SESSION_PRIVS, SESSION_ROLES를 읽어요.
    /// 딕셔너리 뷰 직접 조회는 2단계 몫이에요.
    /// </summary>
    private async Task<Stage1Facts> ReadStage1Async(
        IOracleSession session,
        IReadOnlyList<CatalogObject> objects,
        List<DbFailure> defects,
        CancellationToken ct
    ) {
        // The sets start empty and the flags false, so a skipped or failed query is told apart
        // from one that returned no rows, and Stage1 gives Indeterminate rather than Absent.
        HashSet<string> visible = Empty();
        HashSet<string> privs = Empty();
        HashSet<string> roles = Empty();

        bool objectsValid = false;
        bool privsValid = false;
        bool rolesValid = false;

        // Names are upper-cased to match the stored form and deduplicated so each is bound once;
        // lookups later use a case-insensitive set either way.
        List<string> sysNames = objects
            .Where(o => o.Kind is CatalogObjectKind.DictionaryObject or CatalogObjectKind.PackageVisibility)
            .Select(o => o.ProbeName.ToUpperInvariant())
            .Distinct(StringComparer.Ordinal)
            .ToList();

        if (sysNames.Count > 0) {
            // The capacity covers one bind per name plus the owner bind.
            Dictionary<string, object?> binds = new(sysNames.Count + 1) {
                ["owner"] = DictionaryOwner,
            };

            string[] placeholders = new string[sysNames.Count];

            // Two names yield binds n0 and n1 and the text IN (:n0, :n1); only the generated
            // placeholder names enter the SQL, and the values stay bound.
            for (int i = 0; i < sysNames.Count; i++) {
                string key = "n" + i.ToString(CultureInfo.InvariantCulture);
                binds[key] = sysNames[i];
                placeholders[i] = ":" + key;
            }

            string sql = "SELECT OBJECT_NAME FROM ALL_OBJECTS " +
                         $"WHERE OWNER = :owner AND OBJECT_NAME IN ({string.Join(", ", placeholders)})";

            QueryResult? result = await TryQueryAsync(
                    session, sql, binds, "ALL_OBJECTS", defects, ct)
                .ConfigureAwait(false);

            // A null result (swallowed exception) or a failed result leaves objectsValid false.
            if (result is { IsSuccess: true }) {
                visible = ReadFirstColumn(result);
                objectsValid = true;
            }
        }

        // The privilege and role queries run only when an object of that kind exists, so their
        // flags stay false only where Stage1 never reads them.
        if (objects.Any(o => o.Kind == CatalogObjectKind.SystemPrivilege)) {
            QueryResult? result = await TryQueryAsync(
                    session, "SELECT PRIVILEGE FROM SESSION_PRIVS", null, "SESSION_PRIVS", defects, ct)
                .ConfigureAwait(false);

            if (result is { IsSuccess: true }) {
                privs = ReadFirstColumn(result);
                privsValid = true;
            }
        }

        if (objects.Any(o => o.Kind == CatalogObjectKind.Role)) {
            QueryResult? result = await TryQueryAsync(
                    session, "SELECT ROLE FROM SESSION_ROLES", null, "SESSION_ROLES", defects, ct)
                .ConfigureAwait(false);

            if (result is { IsSuccess: true }) {
                roles = ReadFirstColumn(result);
                rolesValid = true;
            }
        }

        return new Stage1Facts(objectsValid, visible, privsValid, privs, rolesValid, roles);
    }

    /// <summary>1단계 판정이에요. 빌트인으로 확정되면 더 묻지 않는다.</summary>
    private static ObjectVerdict Stage1(Stage1Facts f, CatalogObject o) =>
        o.Kind switch {
            CatalogObjectKind.DictionaryObject =>
                !f.ObjectsValid ? ObjectVerdict.Indeterminate
                : f.VisibleSysObjects.Contains(o.ProbeName) ? ObjectVerdict.Present
                : ObjectVerdict.NeedsProbe,
            CatalogObjectKind.PackageVisibility =>
                !f.ObjectsValid ? ObjectVerdict.Indeterminate
                : f.VisibleSysObjects.Contains(o.ProbeName) ? ObjectVerdict.Present
                : ObjectVerdict.Indeterminate,
            CatalogObjectKind.SystemPrivilege =>
                !f.PrivsValid ? ObjectVerdict.Indeterminate
                : f.SessionPrivs.Contains(o.Name) ? ObjectVerdict.Present
                : ObjectVerdict.Absent,
            CatalogObjectKind.Role =>
                !f.RolesValid ? ObjectVerdict.Indeterminate
                : f.SessionRoles.Contains(o.Name) ? ObjectVerdict.Present
                : ObjectVerdict.Absent,
            _ => ObjectVerdict.Indeterminate,
        };

    /// <summary>
    /// 기능 하나의 요구사항을 풀어 상태와 막은 이유를 정해요. 판정 매트릭스예요.
    /// </summary>
    private static (CapabilityState State, DbFailureKind? Failure) ResolveFeature(
        AppFeature feature,
        IFeatureRequirementSource catalog,
        IReadOnlyDictionary<AppFeature, CapabilityRequirement> index,
        IReadOnlyDictionary<CatalogObject, ObjectVerdict> verdicts,
        ProbeMode mode
    ) {
        // Unsupported is checked before AlwaysAvailable, and both answer before any probe result
        // is consulted, so these features get a state even when nothing was queried.
        if (catalog.Unsupported.Contains(feature)) {
            return (CapabilityState.Blocked, DbFailureKind.NotSupported);
        }

        if (catalog.AlwaysAvailable.Contains(feature)) {
            return (CapabilityState.Available, null);
        }

        if (!index.TryGetValue(feature, out CapabilityRequirement? rule)) {
            // 카탈로그에 선언하지 않은 기능. 묻어가는 게 아니라 판정 불능이다.
            return (CapabilityState.Unknown, DbFailureKind.Indeterminate);
        }

        if (rule.Scope != CapabilityScope.Instance) {
            // 데이터베이스 범위가 아닌 요구사항은 판정 불능이다.
            return (CapabilityState.Unknown, DbFailureKind.Indeterminate);
        }

        // In Connect mode, requirements without AutoProbe were never selected and their objects
        // have no verdicts, so the feature is Unknown rather than Blocked.
        if (!rule.AutoProbe && mode == ProbeMode.Connect) {
            return (CapabilityState.Unknown, DbFailureKind.Indeterminate);
        }

        // A blocking object with no verdict (not collected, or the run was cut short) counts as
        // Indeterminate.
        List<ObjectVerdict> blocking = rule.Blocking
            .Select(o => verdicts.TryGetValue(o, out ObjectVerdict x) ? x : ObjectVerdict.Indeterminate)
            .ToList();

        // Any unsettled object makes the whole feature Unknown, even under AnyOf; for example,
        // [Present, NeedsProbe] gives Unknown, not Available.
        if (blocking.Any(x => x is ObjectVerdict.Indeterminate or ObjectVerdict.Defect or ObjectVerdict.Denied or ObjectVerdict.NeedsProbe)) {
            return (CapabilityState.Unknown, DbFailureKind.Indeterminate);
        }

        // With AnyOf, [Absent, Present] is Available and an empty Blocking list is Blocked;
        // otherwise every object must be Present, so [Present, Absent] is Blocked and an empty
        // list is Available.
        if (rule.AnyOf) {
            if (!blocking.Any(x => x == ObjectVerdict.Present)) {
                return (CapabilityState.Blocked, DbFailureKind.MissingObject);
            }

            return (CapabilityState.Available, null);
        }

        if (!blocking.All(x => x == ObjectVerdict.Present)) {
            return (CapabilityState.Blocked, DbFailureKind.MissingObject);
        }

        return (CapabilityState.Available, null);
    }

    /// <summary>최종 스냅샷이에요. Blocked만 막은 기능으로 넣는다.</summary>
    private static CapabilitySnapshot BuildSnapshot(
        Guid sessionId,
        IFeatureRequirementSource catalog,
        ProbeMode mode,
        IReadOnlyDictionary<CatalogObject, ObjectVerdict> verdicts,
        IReadOnlyDictionary<CatalogObject, DbFailure> failures,
        IReadOnlyList<DbFailure> defects
    ) {
        // If a feature is listed twice, the later requirement replaces the earlier one.
        Dictionary<AppFeature, CapabilityRequirement> index = new();

        foreach (CapabilityRequirement r in catalog.Requirements) {
            index[r.Feature] = r;
        }

        List<FeatureBlock> blocks = new();

        // 막은 이유는 Blocked에만 붙인다. AppFeature 값 순서로.
        foreach (AppFeature feature in Enum.GetValues<AppFeature>()) {
            // Every other enum value is resolved, including features missing from the catalog,
            // which come out Unknown and are not listed.
            if (feature == AppFeature.None) {
                continue;
            }

            (CapabilityState state, DbFailureKind? resolved) =
                ResolveFeature(feature, catalog, index, verdicts, mode);

            // Only Blocked features become entries; Available and Unknown features do not appear
            // in the blocks list.
            if (state != CapabilityState.Blocked) {
                continue;
            }

            List<string> reasons = new();
            List<DbFailure> causes = new();

            // Reasons name only Absent blocking objects. Stage-one Absent privileges and roles
            // have no failure entry, so causes can be shorter than reasons.
            if (index.TryGetValue(feature, out CapabilityRequirement? rule)) {
                foreach (CatalogObject o in rule.Blocking) {
                    if (verdicts.TryGetValue(o, out ObjectVerdict v) && v == ObjectVerdict.Absent) {
                        reasons.Add(o.Name);

                        if (failures.TryGetValue(o, out DbFailure? cause)) {
                            causes.Add(cause);
                        }
                    }
                }
            }

            blocks.Add(new FeatureBlock(
                feature,
                resolved ?? DbFailureKind.MissingObject,
                causes,
                reasons));
        }

        // The defects passed here combine the stage-one query defects and the stage-two Defect
        // verdicts.
        return CapabilitySnapshot.Create(sessionId, blocks, defects);
    }

    /// <summary>선언된 모드와 대상 기능으로 판정 대상을 고른다.</summary>
    private static IReadOnlyList<CapabilityRequirement> SelectRequirements(
        IFeatureRequirementSource catalog,
        CapabilityProbeOptions options
    ) {
        switch (options.Mode) {
            case ProbeMode.OnDemand:

                // Without a target feature nothing is selected or queried, so every feature with
                // blocking objects resolves to Unknown.
                if (!options.Only.HasValue) {
                    return Array.Empty<CapabilityRequirement>();
                }

                AppFeature only = options.Only.Value;
                return catalog.Requirements.Where(r => r.Feature == only).ToList();

            case ProbeMode.Verify:
                // Verify takes every requirement; Connect and any other mode keep only the
                // AutoProbe ones.
                return catalog.Requirements;

            default:
                return catalog.Requirements.Where(r => r.AutoProbe).ToList();
        }
    }

    /// <summary>대상 기능들의 차단·보조 객체를 중복 없이 모은다.</summary>
    private static IReadOnlyList<CatalogObject> CollectObjects(IReadOnlyList<CapabilityRequirement> targets) {
        // The seen set removes duplicates while result keeps first-seen order, with each
        // requirement's Blocking objects ahead of its Secondary ones.
        HashSet<CatalogObject> seen = new();
        List<CatalogObject> result = new();

        foreach (CapabilityRequirement r in targets) {
            foreach (CatalogObject o in r.Blocking) {
                if (seen.Add(o)) {
                    result.Add(o);
                }
            }

            foreach (CatalogObject o in r.Secondary) {
                if (seen.Add(o)) {
                    result.Add(o);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// 1단계 조회가 던지지 않게 막는다. 세션 끊김과 취소만 다시 던지고,
    /// 그 밖의 예외는 null로 돌린다.
    /// </summary>
    private async Task<QueryResult?> TryQueryAsync(
        IOracleSession session,
        string sql,
        IReadOnlyDictionary<string, object?>? binds,
        string objectName,
        List<DbFailure> defects,
        CancellationToken ct
    ) {
        QueryResult result;

        try {
            result = binds is null
                ? await session.ExecuteAsync(sql, ct).ConfigureAwait(false)
                : await session.ExecuteAsync(sql, binds, ct).ConfigureAwait(false);
        } catch (OperationCanceledException) {
            throw;
        } catch (InvalidOperationException) {
            // 세션이 끊어진 거예요. ProbeAsync에서 처리해요.
            throw;
        } catch (Exception) {
            // Other exceptions become null and are not recorded as defects, so the caller just
            // leaves that fact marked unread.
            return null;
        }

        // Only failures classified as Defect are recorded here; other errors are returned as
        // failed results and simply leave the caller's flag false.
        if (!result.IsSuccess && _errors.Classify(result.ErrorCode) == DbFailureKind.Defect) {
            defects.Add(new DbFailure(
                DbFailureKind.Defect,
                result.ErrorCode,
                result.ErrorMessage ?? string.Empty,
                objectName,
                SourceErrorCode: null));
        }

        return result;
    }

    private static void Record(
        CatalogObject o,
        ObjectVerdict verdict,
        DbFailure failure,
        Dictionary<CatalogObject, DbFailure> failures,
        List<DbFailure> defects
    ) {
        // A later failure for the same object replaces the earlier one; only Defect verdicts are
        // also copied into the shared defects list.
        failures[o] = failure;

        if (verdict == ObjectVerdict.Defect) {
            defects.Add(failure);
        }
    }

    /// <summary>조회 결과의 첫 컬럼을 읽어요. 빈 값은 건너뛰어요.</summary>
    private static HashSet<string> ReadFirstColumn(QueryResult result) {
        HashSet<string> set = Empty();

        // A successful result with no data still counts as valid, so it yields an empty set and
        // therefore Absent or NeedsProbe verdicts, not Indeterminate.
        if (result.Data is null || result.Data.Columns.Count == 0) {
            return set;
        }

        foreach (System.Data.DataRow row in result.Data.Rows) {
            // DBNull converts to an empty string, so null cells are skipped along with blank ones.
            string? value = row[0]?.ToString();

            if (!string.IsNullOrWhiteSpace(value)) {
                set.Add(value.Trim());
            }
        }

        return set;
    }

    /// <summary>
    /// The case-insensitive comparer lets Stage1 match ProbeName and Name against returned values
    /// regardless of letter case.
    /// </summary>
    private static HashSet<string> Empty() =>
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>1단계 조회 결과예요. 읽지 못한 것과 비었음을 가른다.</summary>
    private sealed record Stage1Facts(
        bool ObjectsValid,
        HashSet<string> VisibleSysObjects,
        bool PrivsValid,
        HashSet<string> SessionPrivs,
        bool RolesValid,
        HashSet<string> SessionRoles
    );
}
