namespace MelraFen.Core.SqlAnalysis.ColumnIo;

/// <summary>
/// PL/SQL 정적 컬럼 분석이 쓰는 사전(스키마) 조회 결과.
///
/// 조회 단위는 Owner.Table이다. 조회 결과가 없는 테이블의 컬럼은 추정하지 않으며,
/// 조회 실패 사유는 Failure에 남는다.
/// </summary>
public sealed class ColumnIoDictionary
{
    /// <summary>
    /// Keys are upper-cased and compared case-insensitively; column lists are upper-cased.
    /// </summary>
    private readonly Dictionary<string, List<string>> _byTable;

    private ColumnIoDictionary(Dictionary<string, List<string>> byTable, string? failure)
    {
        _byTable = byTable;
        Failure = failure;
    }

    /// <summary>사전 조회 실패 사유(null이면 정상)다.</summary>
    public string? Failure { get; }

    /// <summary>조회된 테이블이 하나도 없는지 여부다.</summary>
    public bool IsEmpty => _byTable.Count == 0;

    /// <summary>현재 프로젝트에 연결된 DB가 없거나 조회가 불가한 사전이다.</summary>
    public static ColumnIoDictionary None(string? failure = null) =>
        new(new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase), failure);

    /// <summary>
    /// 컬럼 정보 사전으로 만든다. 키는 TABLE_NAME과 OWNER.TABLE_NAME
    /// 두 형태로 들어와 Owner 지정 조회를 모두 지원한다.
    /// </summary>
    public static ColumnIoDictionary From(IReadOnlyDictionary<string, List<ColumnInfo>> columnInfos,
        string? failure = null)
    {
        var map = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        if (columnInfos is not null)
        {
            foreach (var kv in columnInfos)
            {
                // Tables with no columns are skipped, so Columns returns null (unknown) rather
                // than an empty list.
                if (kv.Value is null || kv.Value.Count == 0) continue;
                var cols = kv.Value.Select(c => c.Name.ToUpperInvariant()).ToList();
                Put(map, kv.Key, cols);
            }
        }
        return new ColumnIoDictionary(map, failure);
    }

    /// <summary>컬럼 이름만 가진 사전으로 만든다.</summary>
    public static ColumnIoDictionary FromNames(IReadOnlyDictionary<string, IReadOnlyList<string>>? tables,
        string? failure = null)
    {
        var map = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        if (tables is not null)
        {
            foreach (var kv in tables)
            {
                if (kv.Value is null || kv.Value.Count == 0) continue;
                Put(map, kv.Key, kv.Value.Select(c => c.ToUpperInvariant()).ToList());
            }
        }
        return new ColumnIoDictionary(map, failure);
    }

    private static void Put(Dictionary<string, List<string>> map, string key, List<string> cols)
    {
        var k = key.Trim().ToUpperInvariant();
        if (k.Length == 0) return;
        // An explicit key always wins. For "HR.EMP", the bare key "EMP" is also added, but only if
        // no table already claimed it, so the first owner wins.
        map[k] = cols;
        var dot = k.LastIndexOf('.');
        // Keys like ".EMP" or "HR." are stored as-is and are not split.
        if (dot > 0 && dot < k.Length - 1)
        {
            var bare = k[(dot + 1)..];
            if (!map.ContainsKey(bare)) map[bare] = cols;
        }
    }

    /// <summary>주어진 Owner·Table 조합의 컬럼 이름들이다(대문자). 조회가 없으면 null.</summary>
    public IReadOnlyList<string>? Columns(string? owner, string? table)
    {
        if (string.IsNullOrWhiteSpace(table)) return null;
        var t = table.Trim().ToUpperInvariant();
        if (!string.IsNullOrWhiteSpace(owner))
        {
            var q = owner.Trim().ToUpperInvariant() + "." + t;
            // If the owner-qualified lookup misses, the bare key is used, which may hold another
            // owner's columns.
            if (_byTable.TryGetValue(q, out var cols)) return cols;
        }
        return _byTable.TryGetValue(t, out var any) ? any : null;
    }

    /// <summary>
    /// 해당 테이블의 컬럼에 주어진 이름이 있는지 대조한다.
    /// 조회 결과가 없는 테이블에서는 null을 돌려준다(= 추정하지 않음).
    /// </summary>
    public bool? Has(string? owner, string? table, string column)
    {
        var cols = Columns(owner, table);
        // null means no dictionary data; false means the table is known but lacks the column.
        return cols is null ? null : cols.Contains(column.ToUpperInvariant(), StringComparer.OrdinalIgnoreCase);
    }
}
