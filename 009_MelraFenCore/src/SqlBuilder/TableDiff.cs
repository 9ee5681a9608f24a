using MelraFen.Core.Security;

namespace MelraFen.Core.SqlBuilder;

/// <summary>차이 판정 결과. 레코드라 <c>with</c> 로 일부만 바꾼 사본을 만들 수 있다.</summary>
public sealed record TableDiffResult(
    /// <summary>현재 상태(사본 뜰 때의 스냅샷).</summary>
    TableSnapshot Before,
    /// <summary>희망 상태.</summary>
    TableEdit After,
    /// <summary>컬럼별 변경 목록 — 화면의 순서로 내고, 지울 열은 그 뒤에 붙인다.</summary>
    IReadOnlyList<ColumnChange> ColumnChanges,
    /// <summary>테이블 코멘트가 바뀌나.</summary>
    bool TableCommentChanged,
    /// <summary>바꿀 테이블 코멘트(원문 — 이스케이프는 빌더 몫).</summary>
    string? NewTableComment,
    /// <summary>기본키 컬럼 구성이 바뀌나(순서까지 본다).</summary>
    bool PkChanged,
    /// <summary>희망 기본키 컬럼들(화면에 잡아 둔 순서).</summary>
    IReadOnlyList<string> NewPkColumns,
    /// <summary>떼어낼 기존 제약 이름. <c>PkChanged == false</c> 이거나 PK 가 없었으면 <c>null</c>.</summary>
    string? PkConstraintNameToDrop,
    /// <summary>붙일 제약 이름. <c>PkChanged == false</c> 이거나 바뀔 PK 열이 없거나 이름을 정하지 못했으면 <c>null</c>.</summary>
    string? PkConstraintNameToAdd,
    /// <summary>새 PK 에 붙일 제약 이름을 기존 제약에서도 화면에서도 얻지 못했나.</summary>
    bool PkNameRequired,
    /// <summary>테이블 이름이 바뀌나.</summary>
    bool TableRenamed,
    /// <summary>희망 테이블 이름(<c>TableRenamed == true</c> 면 이미 <c>SqlIdentifierGuard</c> 검증됨).</summary>
    string? NewTableName,
    /// <summary>실제 변화(이름/타입/널/기본값/코멘트/PK)는 하나도 없는데 순서만 다를 때 <c>true</c>.</summary>
    bool ColumnOrderChangedOnly,
    /// <summary>수정 거부 사유(비어 있지 않으면 빌더는 스크립트를 내지 않는다).</summary>
    IReadOnlyList<string> Rejections)
{
    /// <summary>거부돼 아무 스크립트도 못 내는 결과인가 — 거부 사유가 하나라도 있을 때.</summary>
    public bool IsRejected => Rejections.Count > 0;

    /// <summary>실제로 바꿀 게 하나라도 있나(컬럼 하나라도 NoChange 가 아니거나 코멘트/PK/이름이 바뀜). 거부됐으면 항상 <c>false</c>.</summary>
    public bool HasAnyChange => !IsRejected && (
        ColumnChanges.Any(static c => c.Kind != ColumnChangeKind.NoChange)
        || TableCommentChanged
        || PkChanged
        || TableRenamed);
}

/// <summary>차이 판정. DB 에 닿지 않는다 — <see cref="TableSnapshot"/> 을 그대로 쓴다.</summary>
public static class TableDiff
{
    /// <param name="before">현재 상태(사본 뜰 때의 스냅샷).</param>
    /// <param name="after">화면에서 고친 희망 상태. <see cref="EditColumn.OriginalName"/> 이 서버의 어느 열에서 온 것인지 알려 준다.</param>
    /// <returns>
    /// 차이. <see cref="TableDiffResult.IsRejected"/> 면 빌더가 스크립트를 내지 않는다 —
    /// 읽어 내지 못한 열이 있거나, 이름이 겹치거나, 지우는 열의 이름을 다시 쓰거나, 이름을 맞바꾸거나, 쓸 이름이 식별자 규칙을 어겼을 때.
    /// </returns>
    public static TableDiffResult Compute(TableSnapshot before, TableEdit after)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);

        var rejections = new List<string>();

        // 읽다 말고 둔 열이 있으면 서버가 가진 것과 화면의 표가 다르니 멈춘다.
        if (before.HasUnsupportedColumns)
            rejections.AddRange(before.UnsupportedColumnReasons);

        // 한 화면 안에서 같은 이름이 두 번 — 거부한다.
        foreach (var dup in after.Columns.GroupBy(static c => c.Name, StringComparer.OrdinalIgnoreCase)
                                          .Where(static g => g.Count() > 1).ToList())
            rejections.Add($"컬럼명 「{dup.Key}」가 두 번 있습니다.");

        // Origin 으로 참조된 원본 이름들과, After 에 남지 않은 원본 이름들(이번에 지우기로 한 것).
        var referencedOriginals = after.Columns
                                       .Where(static c => c.OriginalName != null)
                                       .Select(static c => c.OriginalName!)
                                       .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A server column counts as dropped when no edited column names it as its origin, compared
        // without regard to case. For example, server columns A, B, C with edited origins A and C
        // give the dropped set {B}.
        var droppedNames = before.Columns.Select(static c => c.Name)
                                         .Where(n => !referencedOriginals.Contains(n))
                                         .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // 지워지는 이름을 화면의 이름으로 다시 쓰려 함 — 지우기와 그 이름 쓰기를 한 스크립트에 담지 않는다.
        foreach (var collidingName in after.Columns.Select(static c => c.Name).ToList()
                                                    .Where(droppedNames.Contains)
                                                    .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            rejections.Add(
                $"「{collidingName}」는 이번에 지우기로 한 컬럼의 이름입니다. 한 번에 지우면서 그 이름을 쓸 수는 없습니다. " +
                $"먼저 「{collidingName}」 삭제만 적용하고, 그 다음에 이름을 바꿔 주십시오.");
        }

        // 이름을 맞바꾸는 도형 — `<new a="old b">` 와 `<new b="old a">` 가 한 화면에 함께 있으면
        // 실행 순서가 어떻게 되더라도 첫 번째 RENAME 이 이미 살아 있는 이름과 부딪힌다.
        var live = after.Columns
                        .Where(static c => c.OriginalName != null
                                        && !string.Equals(c.OriginalName, c.Name, StringComparison.OrdinalIgnoreCase))
                        .ToList();
        for (int i = 0; i < live.Count; i++)
        {
            for (int j = i + 1; j < live.Count; j++)
            {
                // Because j starts after i, each pair is examined once, and a single swap adds a
                // single rejection.
                var a = live[i]; var b = live[j];
                if (string.Equals(a.Name, b.OriginalName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(b.Name, a.OriginalName, StringComparison.OrdinalIgnoreCase))
                {
                    rejections.Add(
                        $"「{a.OriginalName}」와 「{b.OriginalName}」의 이름을 서로 맞바꾸는 것은 한 번에 할 수 없습니다. " +
                        "중간 이름을 거쳐 두 번에 나눠 주십시오.");
                }
            }
        }

        // 새 이름/테이블명은 최종 SQL 에 그대로 박힌다 — `"` 가 들어오면 큰따옴표 구분 식별자가 끊긴다.
        // 기존 이름(OriginalName)은 DB 가 이미 아는 이름이라 검증하지 않는다.
        foreach (var col in after.Columns)
        {
            // Only brand-new names and real renames are checked. An unchanged or case-only name
            // keeps the server's spelling.
            if (col.OriginalName == null || !string.Equals(col.OriginalName, col.Name, StringComparison.OrdinalIgnoreCase))
            {
                try { SqlIdentifierGuard.Validate(col.Name, 128); }
                catch (ArgumentException ex) { rejections.Add($"컬럼명 「{col.Name}」: {ex.Message}"); }
            }
        }
        // A blank or whitespace-only new table name means no rename.
        if (!string.IsNullOrWhiteSpace(after.NewTableName)
            && !string.Equals(after.NewTableName, before.TableName, StringComparison.OrdinalIgnoreCase))
        {
            try { SqlIdentifierGuard.Validate(after.NewTableName, 128); }
            catch (ArgumentException ex) { rejections.Add($"테이블명 「{after.NewTableName}」: {ex.Message}"); }
        }

        // All checks run before this point, so every reason is reported together. A rejected
        // result carries no changes and all flags false, which keeps HasAnyChange false.
        if (rejections.Count > 0)
        {
            return new TableDiffResult(before, after,
                Array.Empty<ColumnChange>(),
                TableCommentChanged: false, NewTableComment: null,
                PkChanged: false, NewPkColumns: Array.Empty<string>(), PkConstraintNameToDrop: null, PkConstraintNameToAdd: null, PkNameRequired: false,
                TableRenamed: false, NewTableName: null, ColumnOrderChangedOnly: false, Rejections: rejections);
        }

        var changes = new List<ColumnChange>();

        foreach (var col in after.Columns)
        {
            if (col.OriginalName == null)
            {
                changes.Add(new ColumnChange(ColumnChangeKind.Add, null, col.Name, null, col, false, false, false, false));
                continue;
            }

            // When old is null, every change flag below stays false, and the kind then depends
            // only on whether the name differs.
            var old     = before.FindColumn(col.OriginalName);
            // A name that differs only in letter case does not count as a rename here or anywhere
            // else in this method.
            var renamed = !string.Equals(col.OriginalName, col.Name, StringComparison.OrdinalIgnoreCase);
            // Both sides are rendered to type text and compared ordinally, so any difference in
            // the rendered text, letter case included, counts as a type change.
            var typeChanged    = old != null && !string.Equals(OracleTypeSpec.Format(old), OracleTypeSpec.FormatForEdit(col, old), StringComparison.Ordinal);
            var notNullChanged = old != null && old.NotNull != col.NotNull;
            var defaultChanged = old != null && !DefaultEquals(old.DefaultExpr, col.DefaultExpr);
            var commentChanged = old != null && !string.Equals(NormalizeComment(old.Comment), NormalizeComment(col.Comment), StringComparison.Ordinal);

            // 이름 바꾸기는 별도의 종류로 둔다 — 함께 바뀐 타입/널/기본값/코멘트는 플래그로 따로 실린다.
            var changed = renamed || typeChanged || notNullChanged || defaultChanged || commentChanged;
            // A rename takes precedence over Modify. The other differences still travel in the
            // flags, so one entry can both rename and modify.
            var kind    = renamed ? ColumnChangeKind.Rename
                        : changed ? ColumnChangeKind.Modify
                        : ColumnChangeKind.NoChange;

            changes.Add(new ColumnChange(kind, col.OriginalName, col.Name, old, col, typeChanged, notNullChanged, defaultChanged, commentChanged));
        }

        // 화면에서 사라진(= 이번에 지우기로 한) 열
        foreach (var col in before.Columns.Where(c => droppedNames.Contains(c.Name)))
            changes.Add(new ColumnChange(ColumnChangeKind.Drop, col.Name, col.Name, col, null, false, false, false, false));

        // Null and empty comments compare equal, but whitespace is significant, unlike defaults.
        var tableCommentChanged = !string.Equals(NormalizeComment(before.TableComment), NormalizeComment(after.TableComment), StringComparison.Ordinal);

        // 기본키 — 열 구성만 본다(순서 포함). 둘 다 비어 있으면 바꿀 것이 없다.
        var prevPkColumns = before.PrimaryKey?.Columns ?? Array.Empty<string>();
        var newPkColumns  = after.PkColumns ?? Array.Empty<string>();
        // The comparison is order-sensitive but ignores case. (A, B) against (B, A) counts as
        // changed, and a null key list is treated as empty.
        var pkChanged = !prevPkColumns.SequenceEqual(newPkColumns, StringComparer.OrdinalIgnoreCase);
        var pkConstraintNameToDrop = pkChanged && before.PrimaryKey is { } oldPk ? oldPk.ConstraintName : null;
        string? pkConstraintNameToAdd = null;
        bool pkNameRequired = false;
        // An emptied key means the old one is only dropped, so no name to add is needed.
        if (pkChanged && newPkColumns.Count > 0)
        {
            // 새 PK 를 세우니 제약 이름이 있어야 한다 — 기존 제약 이름, 없으면 화면에서 준 이름을 쓴다.
            pkConstraintNameToAdd = before.PrimaryKey?.ConstraintName ?? after.PkConstraintName;
            // A blank name is cleared and flagged rather than passed on.
            if (string.IsNullOrWhiteSpace(pkConstraintNameToAdd))
            {
                pkConstraintNameToAdd = null;
                pkNameRequired = true;
            }
        }

        var renamedTable = !string.IsNullOrWhiteSpace(after.NewTableName)
            && !string.Equals(after.NewTableName, before.TableName, StringComparison.OrdinalIgnoreCase);

        // 실제로 바꿀 게 하나도 없나 — 아래 「순서만 바뀜」 판정이 이것을 쓴다.
        bool noRealChange = changes.All(static c => c.Kind == ColumnChangeKind.NoChange)
            && !tableCommentChanged && !pkChanged && !renamedTable;

        // 양쪽 열 목록의 이름 순서. OriginalName 으로 짝을 맞추지 않고 순서로만 비교한다 —
        // 실제로 바뀐 게 하나도 없다면 이 순서 비교로 충분하다.
        var beforeOrder = before.Columns.Select(static c => c.Name).ToList();
        var afterOrder  = after.Columns.Select(static c => c.Name).ToList();
        // Columns are compared by position. Server order A, B against edited order B, A counts as
        // changed even though both contain the same columns.
        bool orderChanged = !beforeOrder.SequenceEqual(afterOrder, StringComparer.OrdinalIgnoreCase);

        // 실제 변화는 하나도 없는데 열 순서만 다른 경우.
        var onlyOrderChanged = noRealChange && !renamedTable && orderChanged;

        // The desired comment is passed even when it is unchanged. TableCommentChanged decides
        // whether it is used.
        return new TableDiffResult(before, after,
            changes, tableCommentChanged, after.TableComment,
            pkChanged, newPkColumns, pkConstraintNameToDrop, pkConstraintNameToAdd, pkNameRequired,
            renamedTable, after.NewTableName,
            onlyOrderChanged, Array.Empty<string>());
    }

    /// <summary>「DEFAULT 없음」(서버가 비우는 쪽)과 공백뿐인 기본값을 같은 상태로 본다.</summary>
    private static bool DefaultEquals(string? a, string? b)
    {
        // Values are trimmed, and blank becomes null. " 0 " equals "0", and "  " equals no
        // default. The comparison is case-sensitive, so "sysdate" and "SYSDATE" differ.
        string? na = string.IsNullOrEmpty(a?.Trim()) ? null : a!.Trim();
        string? nb = string.IsNullOrEmpty(b?.Trim()) ? null : b!.Trim();
        return string.Equals(na, nb, StringComparison.Ordinal);
    }

    /// <summary>
    /// Maps only null to empty. No trimming is done here.
    /// </summary>
    private static string NormalizeComment(string? c) => c ?? "";
}

/// <summary>화면에서 고쳐 놓은 한 컬럼. <see cref="OriginalName"/> 은 서버에 있던 원래 열 이름 — 비우면 「이번에 새로 만드는 컬럼」이다.</summary>
public sealed record EditColumn(
    string? OriginalName,
    string  Name,
    string  DataType,
    string? Length,
    string? Scale,
    bool    NotNull,
    string? DefaultExpr,
    /// <summary>컬럼 코멘트(원문).</summary>
    string Comment = "");
