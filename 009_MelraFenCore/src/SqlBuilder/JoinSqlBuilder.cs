using System.Text;

namespace MelraFen.Core.SqlBuilder;

/// <summary>
/// 여러 테이블을 JOIN 하는 SELECT 문을 만든다.
///
/// 1. 첫 테이블에서 시작해, 이미 배치된 테이블과 조인 조건으로 이어지는 테이블을 차례로 붙인다.
/// 2. 어떤 조건으로도 이어지지 않는 테이블은 CROSS JOIN 으로 붙인다.
/// 3. 각 JOIN 의 ON 조건은 들여써서 한 줄에 하나씩 쓴다.
///
/// 출력 예:
/// <code>
/// SELECT
///     a.id,
///     a.name,
///     b.salary
/// FROM hr.employees a
/// LEFT OUTER JOIN hr.job_history b
///     ON a.id = b.emp_id
/// WHERE a.dept_id = 10
/// </code>
/// </summary>
public static class JoinSqlBuilder
{
    /// <summary>
    /// 별칭 없을 때의 일관된 부여 규칙: a, b, ..., z, a1, b1, ...
    /// </summary>
    public static string SuggestAlias(int index)
    {
        // Negative indexes are treated as 0. Index 26 gives "a1" and index 27 gives "b1", so the
        // letter cycles and the suffix counts the completed rounds of 26.
        if (index < 0) index = 0;
        var head = (char)('a' + (index % 26));
        var tail = index / 26;
        return tail == 0 ? head.ToString() : head.ToString() + tail.ToString();
    }

    public static string Build(
        IReadOnlyList<QueryTable> tables,
        IReadOnlyList<QueryJoin> joins,
        string? where = null,
        string? orderBy = null)
    {
        // An empty table list gives an empty string, not a partial statement.
        if (tables == null || tables.Count == 0) return string.Empty;
        joins ??= Array.Empty<QueryJoin>();

        var alias = ResolveAliases(tables);
        var known = tables.Select(t => t.Id).ToHashSet();
        // Joins that name an unknown table, join a table to itself, or have a blank column are
        // dropped without notice.
        var editable = joins
            .Where(j => known.Contains(j.LeftTableId) && known.Contains(j.RightTableId)
                        && j.LeftTableId != j.RightTableId
                        && !string.IsNullOrWhiteSpace(j.LeftColumn)
                        && !string.IsNullOrWhiteSpace(j.RightColumn))
            .ToList();

        var sb = new StringBuilder();

        sb.AppendLine("SELECT");
        sb.AppendLine(string.Join(",\n", BuildSelectList(tables, alias)));

        var chainStart = tables[0];
        var placed = new List<QueryTable> { chainStart };
        var visited = new HashSet<string> { chainStart.Id };

        sb.AppendLine($"FROM {chainStart.Name} {alias[chainStart.Id]}");

        // A table is placed only once a table it joins to is already placed. Because that partner
        // may come later in the list, passes repeat. When a pass adds nothing, the first unplaced
        // table in list order is cross joined and the passes go on, so its partners still join by condition.
        bool grew = true;
        while (grew)
        {
            grew = false;
            foreach (var t in tables)
            {
                if (visited.Contains(t.Id)) continue;

                var leafConditions = editable
                    .Where(j => j.Touches(t.Id) && visited.Contains(j.Other(t.Id)))
                    .ToList();
                if (leafConditions.Count == 0) continue;

                var primary = leafConditions[0];
                // When the new table is on the join's left side, the kind is flipped so it still
                // reads from the placed table. For example, a LEFT join is written as RIGHT. Only
                // the first condition decides the kind; the rest just add ON terms.
                var kind = primary.LeftTableId == t.Id
                    ? primary.Kind.Flipped()
                    : primary.Kind;

                sb.AppendLine($"{kind.ToSql()} {t.Name} {alias[t.Id]}");
                sb.AppendLine("    ON " + string.Join("\n   AND ",
                    leafConditions.Select(j => Condition(j, alias))));

                visited.Add(t.Id);
                placed.Add(t);
                grew = true;
            }

            if (!grew)
            {
                foreach (var t in tables)
                {
                    if (visited.Contains(t.Id)) continue;
                    sb.AppendLine($"CROSS JOIN {t.Name} {alias[t.Id]}");
                    visited.Add(t.Id);
                    placed.Add(t);
                    grew = true;
                    break;
                }
            }
        }

        // Tables no condition reaches are cross joined in list order.
        foreach (var t in tables.Where(x => !visited.Contains(x.Id)))
        {
            sb.AppendLine($"CROSS JOIN {t.Name} {alias[t.Id]}");
            visited.Add(t.Id);
        }

        if (!string.IsNullOrWhiteSpace(where))
            sb.AppendLine($"WHERE {where.Trim()}");

        if (!string.IsNullOrWhiteSpace(orderBy))
            sb.AppendLine($"ORDER BY {orderBy.Trim()}");

        // Drops the newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    private static IEnumerable<string> BuildSelectList(
        IReadOnlyList<QueryTable> tables,
        IReadOnlyDictionary<string, string> alias)
    {
        var lines = new List<string>();
        foreach (var t in tables)
        {
            var a = alias[t.Id];
            if (t.SelectedColumns.Count == 0)
            {
                lines.Add($"    {a}.*");
                continue;
            }
            foreach (var col in t.SelectedColumns)
                lines.Add($"    {a}.{col}");
        }
        return lines;
    }

    private static string Condition(QueryJoin j, IReadOnlyDictionary<string, string> alias)
        => $"{alias[j.LeftTableId]}.{j.LeftColumn} = {alias[j.RightTableId]}.{j.RightColumn}";

    /// <summary>
    /// User aliases are kept first, matched without regard to case. A later duplicate is discarded,
    /// and that table gets a generated alias that skips every alias already taken.
    /// </summary>
    private static Dictionary<string, string> ResolveAliases(IReadOnlyList<QueryTable> tables)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var alias = new Dictionary<string, string>();

        foreach (var t in tables)
        {
            var trimmed = (t.Alias ?? string.Empty).Trim();
            if (trimmed.Length > 0 && !seen.Contains(trimmed))
            {
                seen.Add(trimmed);
                alias[t.Id] = trimmed;
                continue;
            }
        }

        int seq = 0;
        foreach (var t in tables)
        {
            if (alias.ContainsKey(t.Id)) continue;
            string candidate;
            do
            {
                candidate = SuggestAlias(seq++);
            } while (seen.Contains(candidate));

            seen.Add(candidate);
            alias[t.Id] = candidate;
        }
        return alias;
    }
}
