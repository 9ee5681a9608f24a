/*
 * Builds a dependency tree around one Oracle object in both directions from ALL_DEPENDENCIES: the
 * objects it references and the objects that reference it. BuildNodeAsync and the two lookup
 * methods recurse into each other, running two queries per expanded node. One visited set is
 * shared across the whole walk. Expansion stops at depth 3, or when an owner.name.type key was
 * already expanded; such a node is returned with no children.
 */
using System.Data;
using MelraFen.Core.Connection;
using MelraFen.Core.Models;
using MelraFen.Core.Security;

namespace MelraFen.Core.Services;

/// <summary>
/// JAVIS DependTree core.ts 포팅.
/// 재귀적 의존성 트리 (양방향: dependsOn + usedBy).
/// 깊이 3단계 제한.
/// </summary>
public class DependTreeService : IDependTreeService
{
    public async Task<DependNode> GetDependenciesAsync(
        string owner, string name, IOracleSession session,
        CancellationToken ct = default)
    {
        SqlIdentifierGuard.ValidateQualified(owner);
        SqlIdentifierGuard.ValidateQualified(name);
        HashSet<string> visited = new(StringComparer.OrdinalIgnoreCase);
        // The root starts at depth 0 with type UNKNOWN, because the caller supplies only owner and
        // name.
        return await BuildNodeAsync(owner.ToUpperInvariant(), name.ToUpperInvariant(), "UNKNOWN", session, visited, 0, ct);
    }

    private async Task<DependNode> BuildNodeAsync(
        string owner, string name, string type, IOracleSession session,
        HashSet<string> visited, int depth, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        string key = $"{owner}.{name}.{type}";
        // Depth is tested first, so a node cut off at depth 3 is never added to visited and can
        // still be expanded if it is reached later at a shallower depth. Traced: the root at 0
        // expands children at 1 and 2, and nodes at 3 come back as leaves.
        if (depth >= 3 || !visited.Add(key))
            return new DependNode(owner, name, type,
                Array.Empty<DependNode>(), Array.Empty<DependNode>());

        // dependsOn is fully explored before usedBy, so an object reachable both ways is expanded
        // under dependsOn and appears as an empty leaf under usedBy.
        IReadOnlyList<DependNode> dependsOn = await GetDependsOnAsync(owner, name, session, visited, depth, ct);
        ct.ThrowIfCancellationRequested();
        IReadOnlyList<DependNode> usedBy = await GetUsedByAsync(owner, name, session, visited, depth, ct);

        return new DependNode(owner, name, type, dependsOn, usedBy);
    }

    private async Task<IReadOnlyList<DependNode>> GetDependsOnAsync(
        string owner, string name, IOracleSession session,
        HashSet<string> visited, int depth, CancellationToken ct)
    {
        // The query matches by owner and name only, so references from every object type that
        // shares the name, such as a package spec and its body, are merged.
        string sql = @"SELECT REFERENCED_OWNER, REFERENCED_NAME, REFERENCED_TYPE
            FROM ALL_DEPENDENCIES
            WHERE OWNER = :owner AND NAME = :name";
        QueryResult r = await session.ExecuteAsync(sql,
            new Dictionary<string, object?> { ["owner"] = owner, ["name"] = name }, ct);

        IEnumerable<DataRow> rows = QueryFailureGuard
            .RequireTable(r, owner + "." + name + " 이(가) 참조하는 오브젝트(ALL_DEPENDENCIES)")
            .Rows.Cast<DataRow>();
        // Rows with an empty referenced name are dropped before recursion.
        List<(string, string, string)> refs = rows
            .Select(row => (
                row["REFERENCED_OWNER"]?.ToString() ?? "",
                row["REFERENCED_NAME"]?.ToString() ?? "",
                row["REFERENCED_TYPE"]?.ToString() ?? ""))
            .Where(x => !string.IsNullOrEmpty(x.Item2))
            .ToList();

        List<DependNode> result = new(refs.Count);
        foreach ((string refOwner, string refName, string refType) in refs)
        {
            ct.ThrowIfCancellationRequested();
            // Each child sits one level deeper and shares the same visited set, which is what ends
            // cycles.
            DependNode node = await BuildNodeAsync(refOwner, refName, refType, session, visited, depth + 1, ct);
            result.Add(node);
        }
        return result.AsReadOnly();
    }

    private async Task<IReadOnlyList<DependNode>> GetUsedByAsync(
        string owner, string name, IOracleSession session,
        HashSet<string> visited, int depth, CancellationToken ct)
    {
        string sql = @"SELECT OWNER, NAME, TYPE
            FROM ALL_DEPENDENCIES
            WHERE REFERENCED_OWNER = :owner AND REFERENCED_NAME = :name";
        QueryResult r = await session.ExecuteAsync(sql,
            new Dictionary<string, object?> { ["owner"] = owner, ["name"] = name }, ct);

        IEnumerable<DataRow> rows = QueryFailureGuard
            .RequireTable(r, owner + "." + name + " 을(를) 참조하는 오브젝트(ALL_DEPENDENCIES)")
            .Rows.Cast<DataRow>();
        List<(string, string, string)> users = rows
            .Select(row => (
                row["OWNER"]?.ToString() ?? "",
                row["NAME"]?.ToString() ?? "",
                row["TYPE"]?.ToString() ?? ""))
            .Where(x => !string.IsNullOrEmpty(x.Item2))
            .ToList();

        List<DependNode> result = new(users.Count);
        foreach ((string uOwner, string uName, string uType) in users)
        {
            ct.ThrowIfCancellationRequested();
            DependNode node = await BuildNodeAsync(uOwner, uName, uType, session, visited, depth + 1, ct);
            result.Add(node);
        }
        return result.AsReadOnly();
    }
}
