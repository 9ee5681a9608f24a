/*
 * Turns a schema snapshot and a user's table selection into an ERD model, and returns a notice for
 * everything it could not show. Build checks the seeds first and may return early through Blocked.
 * It then reads and filters foreign keys, expands outward from the seeds for a bounded number of
 * hops, adds stub tables across the cut, and applies the entity and relation budgets. Last, it
 * turns the chosen tables and relations into entities and relations with columns and cardinality.
 * All table identity goes through the upper-cased Owner+Table Key, and sorting at each step makes
 * the output independent of catalogue order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MelraFen.Abstractions;
using MelraFen.Core.Diagnostics;

namespace MelraFen.Diagrams.Erd;

/// <summary>
/// Builds a clean, renderable ERD model from one coherent point-in-time schema snapshot.
/// </summary>
public sealed class ErdModelBuilder
{
    /// <summary>
    /// Used whenever the caller passes a null, empty or whitespace-only title, on both the blocked
    /// and the normal path.
    /// </summary>
    public const string DefaultTitle = "ERD";

    /// <summary>
    /// Returns either a blocked model, with no entities and only notices and truncation data, or a
    /// full model. A blocked result comes from a seed without a schema or from more seeds than
    /// MaxEntities. A failed foreign-key read adds a Blocked notice but does not stop the build, so
    /// tables are still drawn without relations.
    /// </summary>
    public ErdModel Build(ErdScope scope, ErdSourceData source, string? title = null)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(source);

        var notices = new List<ErdNotice>();
        var resolvedTitle = string.IsNullOrWhiteSpace(title) ? DefaultTitle : title;

        var schemaless = new List<string>();
        var seedSet = new SortedSet<Key>();
        // A null seed list is treated as empty, which leads to a model with no entities rather
        // than an exception.
        foreach (var seed in scope.Seeds ?? (IReadOnlyList<ObjectName>)Array.Empty<ObjectName>())
        {
            // Seeds with blank names are dropped without any notice.
            if (string.IsNullOrWhiteSpace(seed.Name)) continue;
            if (!seed.HasSchema)
            {
                schemaless.Add(seed.Name);
                continue;
            }
            // The SortedSet removes duplicates after upper-casing, so "hr.emp" and "HR.EMP" become
            // one seed.
            seedSet.Add(Key.Of(seed.Schema, seed.Name));
        }

        // Any seed without a schema blocks the whole picture, even when other seeds are valid.
        if (schemaless.Count > 0)
        {
            // The names are de-duplicated and sorted ordinally, so the same input always gives the
            // same notice text.
            var names = string.Join(", ", schemaless.Distinct(StringComparer.Ordinal).OrderBy(n => n, StringComparer.Ordinal));
            notices.Add(new ErdNotice(ErdNoticeLevel.Blocked, "ERD_SEED_NO_OWNER",
                "고른 테이블에 스키마(owner)가 없습니다: " + names +
                ". 접속 계정 것으로 채우지 않습니다 — 스키마가 여럿이면 남의 테이블을 제 것인 양 그리게 됩니다. " +
                "스키마를 함께 골라 주십시오."));
            // The requested count adds the valid seeds to the raw schemaless list, so a schemaless
            // name given twice counts twice. The omitted list is empty here.
            return Blocked(resolvedTitle, notices, seedSet.Count + schemaless.Count, Array.Empty<string>());
        }

        // Seeds are the user's explicit selection. An honest picture that cannot show the selection is broken.
        var seeds = seedSet.ToList();
        // A MaxEntities of zero or less means no limit. When the seeds alone exceed a positive
        // limit, the whole model is blocked and every seed is listed as omitted, rather than
        // drawing part of them.
        if (scope.MaxEntities > 0 && seeds.Count > scope.MaxEntities)
        {
            notices.Add(new ErdNotice(ErdNoticeLevel.Blocked, "ERD_SEEDS_OVER_LIMIT",
                "고른 테이블이 " + seeds.Count.ToString(CultureInfo.InvariantCulture) + "개입니다. " +
                "한 장에 그릴 수 있는 한계는 " + scope.MaxEntities.ToString(CultureInfo.InvariantCulture) + "개입니다. " +
                "범위를 좁히거나 여러 장으로 나누십시오. ⛔ 일부만 그려 드리지 않습니다 — 고른 것이 빠진 그림은 고장 난 그림입니다."));
            return Blocked(resolvedTitle, notices, seeds.Count, seeds.Select(k => k.Display).ToList());
        }

        // This never returns null. A failed read yields an empty list plus a Blocked notice, so
        // the rest of Build runs and draws tables only.
        var fks = ReadForeignKeys(source, notices);
        var fkList = new List<ForeignKeyInfo>(fks.Count);
        int bogus = 0;
        foreach (var fk in fks)
        {
            // A foreign key with no column pairs cannot be drawn as a relation, so it is counted
            // and dropped.
            if (fk is null || fk.Columns is null || fk.Columns.Count == 0) { bogus++; continue; }
            // Both ends need a schema and a name, because Key would otherwise build an owner of ""
            // and merge tables from different schemas.
            if (!fk.FromTable.HasSchema || !fk.ToTable.HasSchema
                || string.IsNullOrWhiteSpace(fk.FromTable.Name) || string.IsNullOrWhiteSpace(fk.ToTable.Name))
            {
                bogus++;
                continue;
            }
            fkList.Add(fk);
        }
        // One Warn notice summarises all dropped foreign keys by count, not by name.
        if (bogus > 0)
        {
            notices.Add(new ErdNotice(ErdNoticeLevel.Warn, "ERD_FK_SQL_ERROR",
                "외래키 " + bogus.ToString(CultureInfo.InvariantCulture) +
                "건은 스키마나 컬럼 정보가 없어 그리지 못했습니다. 관계가 없는 것이 아니라 자리를 못 잡은 것입니다."));
        }

        // Deterministic even when the catalogue hands them back in an engine-dependent order.
        fkList = fkList
            .OrderBy(f => f.ConstraintName ?? string.Empty, StringComparer.Ordinal)
            .ThenBy(f => Key.Of(f.FromTable).Display, StringComparer.Ordinal)
            .ThenBy(f => Key.Of(f.ToTable).Display, StringComparer.Ordinal)
            .ToList();

        // Each model keeps BOTH directions so `both` expands out and in, and so the cardinality of an
        // edge can be read from whichever table we happen to be looking at.
        var outgoing = new Dictionary<Key, SortedSet<Key>>();
        // These maps hold only distinct table pairs. Several foreign keys between the same two
        // tables collapse into one neighbor entry, which affects expansion only and not the
        // relations drawn.
        var incoming = new Dictionary<Key, SortedSet<Key>>();
        foreach (var fk in fkList)
        {
            var child = Key.Of(fk.FromTable);
            var parent = Key.Of(fk.ToTable);
            // Self-references still stay in fkList, so they are drawn as relations when their
            // table is drawn.
            if (child.Equals(parent)) continue; // self-reference adds no new node to expand
            Add(outgoing, child, parent);
            Add(incoming, parent, child);
        }

        // ---- select: seeds, then a bounded, deterministic expansion -------------------------------
        var order = new List<Key>(seeds);
        // Every key in order gets a role here or in the expansion loop, and every stub gets one
        // later, so each chosen key has an entry.
        var roles = new Dictionary<Key, ErdEntityRole>();
        foreach (var key in seeds) roles[key] = ErdEntityRole.Selected;
        var visited = new HashSet<Key>(seeds);
        var frontier = new List<Key>(seeds);
        // A negative ExpandHops is treated as zero, which means seeds only.
        var hops = Math.Max(0, scope.ExpandHops);
        // This is a breadth-first search, one hop per round. It stops early when a round finds
        // nothing new.
        for (var hop = 0; hop < hops && frontier.Count > 0; hop++)
        {
            // Sorting each hop's new nodes makes the order in which neighbors compete for the
            // budget stable. For example, seed A with Both, outgoing B and incoming C adds B then
            // C in key order.
            var next = new SortedSet<Key>();
            foreach (var node in frontier)
            {
                foreach (var neighbor in Neighbors(node, scope.Direction, outgoing, incoming))
                {
                    // visited includes the seeds and all earlier hops, so no table is added to
                    // order twice and a cycle cannot loop.
                    if (visited.Add(neighbor)) next.Add(neighbor);
                }
            }
            foreach (var key in next)
            {
                order.Add(key);
                roles[key] = ErdEntityRole.Neighbor;
            }
            frontier = next.ToList();
        }
        // The budget is applied in order, so seeds always fit (they were checked above) and nearer
        // hops win over farther ones. With limit 2 and order A, B, C, the code draws A and B, and
        // C becomes omitted.
        var limit = scope.MaxEntities > 0 ? scope.MaxEntities : int.MaxValue;
        var drawn = new HashSet<Key>();
        var chosen = new List<Key>();
        foreach (var key in order)
        {
            if (chosen.Count >= limit) break;
            if (drawn.Add(key)) chosen.Add(key);
        }

        // Reaching across the cut is not the same as being alone. Each relation that fans out of the picture
        // can stand in for the table on its far side as a stub, in key order and held to the same budget as
        // everything else. Whatever the budget refuses is reported as omitted, so nothing is quietly left out
        // and the relations between drawn tables are unchanged.
        var outside = new SortedSet<Key>();
        foreach (var fk in fkList)
        {
            var child = Key.Of(fk.FromTable);
            var parent = Key.Of(fk.ToTable);
            var childDrawn = drawn.Contains(child);
            var parentDrawn = drawn.Contains(parent);
            // When both ends are drawn, or neither is, the relation does not cross the edge of the
            // picture.
            if (childDrawn == parentDrawn) continue;
            var stranger = childDrawn ? parent : child;
            // A table reached by expansion but cut by the budget is reported as omitted rather
            // than brought back as a stub.
            if (visited.Contains(stranger)) continue; // already a candidate, not a stub
            outside.Add(stranger);
        }
        // Stubs take whatever budget is left after the seeds and neighbors, in key order, and any
        // stub that does not fit is left out.
        foreach (var key in outside)
        {
            if (chosen.Count >= limit) break;
            if (!drawn.Add(key)) continue;
            chosen.Add(key);
            roles[key] = ErdEntityRole.Stub;
        }

        // The candidate set holds every table that was considered: seeds, expanded neighbors and
        // stubs. Its size is the requested entity count, and whatever in it was not drawn becomes
        // omitted.
        var candidate = new HashSet<Key>(order);
        foreach (var key in outside) candidate.Add(key);
        var omitted = candidate
            .Where(k => !drawn.Contains(k))
            .Select(k => k.Display)
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList();

        // Relations are eligible against every table we chose to consider, not only those that fit, and
        // then held to the budget themselves, so the ones left out can be reported by name.
        var eligible = new List<ForeignKeyInfo>();
        foreach (var fk in fkList)
        {
            // A relation counts as requested only when both of its ends were considered, so
            // foreign keys that lead entirely outside the expansion are never reported.
            if (candidate.Contains(Key.Of(fk.FromTable)) && candidate.Contains(Key.Of(fk.ToTable)))
                eligible.Add(fk);
        }

        var relationLimit = scope.MaxRelations > 0 ? scope.MaxRelations : int.MaxValue;
        // Drawable relations keep the fkList order (constraint name, then from, then to), so the
        // relation budget always cuts the same ones.
        var drawnFks = eligible
            .Where(f => drawn.Contains(Key.Of(f.FromTable)) && drawn.Contains(Key.Of(f.ToTable)))
            .ToList();
        var drawnRelations = drawnFks.Take(relationLimit).ToList();
        // The dropped list includes eligible relations that lost an endpoint to the entity budget
        // as well as those over MaxRelations. Each is labelled with owner-qualified table names.
        var droppedRelations = eligible
            .Where(f => !drawnRelations.Contains(f))
            .Select(RelationLabel)
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList();

        // ---- normalise the metadata so a case difference between providers is one table, not two
        var columnsByTable = Normalize(source.Columns);
        var commentsByTable = Normalize(source.TableComments);
        var pkByTable = Normalize(source.PrimaryKeys);
        var ukByTable = Normalize(source.UniqueKeys);

        // These are built from all usable foreign keys, not only the drawn ones. A column is
        // therefore marked as a foreign key even when the relation behind it was cut.
        var fkColumns = new Dictionary<Key, HashSet<string>>();
        foreach (var fk in fkList)
        {
            var key = Key.Of(fk.FromTable);
            if (!fkColumns.TryGetValue(key, out var set))
            {
                set = new HashSet<string>(StringComparer.Ordinal);
                fkColumns[key] = set;
            }
            foreach (var pair in fk.Columns.OrderBy(c => c.Position)) set.Add(Up(pair.FromColumn));
        }

        var entities = new List<ErdEntity>();
        var columnsNotRead = new List<string>();
        // Entities are emitted in key order (owner, then table), not in selection order, so the
        // role carries the seed, neighbor or stub distinction.
        foreach (var key in chosen.OrderBy(k => k, Key.Comparer))
        {
            var role = roles.TryGetValue(key, out var r) ? r : ErdEntityRole.Neighbor;
            commentsByTable.TryGetValue(key, out var comment);

            if (role == ErdEntityRole.Stub)
            {
                // This table is here because a relation reaches it, not because anyone asked to see it, and
                // nothing draws its columns. Its columns are not read and are not counted as picture gaps.
                entities.Add(new ErdEntity(key.Owner, key.Table, Array.Empty<ErdAttribute>(), comment, role, ErdColumnSource.NotRead));
                continue;
            }

            // A missing entry and a failed column query are treated the same way: the entity is
            // drawn empty, marked NotRead and named in a Warn notice, so it does not look like a
            // table without columns.
            if (!columnsByTable.TryGetValue(key, out var outcome) || !outcome.TryGetValue(out var columns))
            {
                columnsNotRead.Add(key.Display);
                entities.Add(new ErdEntity(key.Owner, key.Table, Array.Empty<ErdAttribute>(), comment,
                    role, ErdColumnSource.NotRead));
                continue;
            }

            pkByTable.TryGetValue(key, out var pk);
            ukByTable.TryGetValue(key, out var uks);
            fkColumns.TryGetValue(key, out var fkSet);

            // Columns with no name are skipped. The rest are ordered by position, with the name as
            // a tie-break when two columns share a position.
            var attributes = columns
                .Where(c => c is not null && !string.IsNullOrWhiteSpace(c.ColumnName))
                .OrderBy(c => c.Position).ThenBy(c => c.ColumnName, StringComparer.Ordinal)
                .Select(c => ToAttribute(c, pk, uks, fkSet))
                .ToList();

            entities.Add(new ErdEntity(key.Owner, key.Table, attributes, comment, role, ErdColumnSource.Dictionary));
        }

        if (columnsNotRead.Count > 0)
        {
            notices.Add(new ErdNotice(ErdNoticeLevel.Warn, "ERD_COLUMNS_NOT_READ",
                "컬럼 목록을 읽지 못했습니다: " + string.Join(", ", columnsNotRead.OrderBy(n => n, StringComparer.Ordinal)) +
                ". 컬럼이 없는 것이 아니라 못 읽은 것입니다."));
        }

        var relations = new List<ErdRelation>();
        var unknownCardinality = 0;
        // Cardinality is derived only for relations that survived both budgets. An underived
        // result is counted and reported once in a single notice.
        foreach (var fk in drawnRelations)
        {
            var relation = ToRelation(fk, columnsByTable, pkByTable, ukByTable);
            if (!relation.Cardinality.Derived) unknownCardinality++;
            relations.Add(relation);
        }

        // ---- orphans in the picture are a readability finding, never a wording slip -------------
        var orphans = entities
            .Where(e => e.Role == ErdEntityRole.Selected)
            .Where(e => !relations.Any(r => Touches(r, e)))
            .Select(e => e.Owner + "." + e.Name)
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList();
        if (orphans.Count > 0)
        {
            notices.Add(new ErdNotice(ErdNoticeLevel.Info, "ERD_ORPHANS",
                "관계선이 하나도 없는 테이블 " + orphans.Count.ToString(CultureInfo.InvariantCulture) +
                "개: " + string.Join(", ", orphans) + ". 고르신 것이므로 그림에는 그대로 두었습니다."));
        }

        var hiddenOutbound = 0;
        // With no expansion, every drawn relation that has an end outside the seeds must reach a
        // stub, so this counts exactly the stubbed relations.
        if (hops == 0)
        {
            hiddenOutbound = relations.Count(r => !seedSet.Contains(Key.Of(r.From.Owner, r.From.Table))
                                               || !seedSet.Contains(Key.Of(r.To.Owner, r.To.Table)));
            if (hiddenOutbound > 0)
            {
                notices.Add(new ErdNotice(ErdNoticeLevel.Info, "ERD_HIDDEN_OUTBOUND",
                    "고른 것끼리의 관계만 보고 있습니다. 바깥으로 나가는 관계 " + hiddenOutbound.ToString(CultureInfo.InvariantCulture) +
                    "개는 상대를 이름만 있는 상자로 그렸습니다 — 그 상자의 컬럼은 읽지 않았습니다."));
            }
        }

        // Requested and drawn counts for entities and relations travel with the model, together
        // with the omitted and dropped names, so a renderer can show what was cut.
        var truncation = new ErdTruncation(candidate.Count, chosen.Count, eligible.Count, drawnRelations.Count,
            omitted, droppedRelations, hiddenOutbound);
        if (truncation.IsTruncated)
        {
            notices.Add(new ErdNotice(ErdNoticeLevel.Warn, "ERD_TRUNCATED",
                "잘림: 엔티티 " + truncation.DrawnEntities.ToString(CultureInfo.InvariantCulture) + "/" +
                truncation.RequestedEntities.ToString(CultureInfo.InvariantCulture) + " · " +
                "관계 " + truncation.DrawnRelations.ToString(CultureInfo.InvariantCulture) + "/" +
                truncation.RequestedRelations.ToString(CultureInfo.InvariantCulture) + ". " +
                "못 그린 것의 이름은 목록으로 들고 있습니다."));
        }

        if (unknownCardinality > 0)
        {
            notices.Add(new ErdNotice(ErdNoticeLevel.Info, "ERD_CARDINALITY_UNKNOWN",
                "물음표(?)가 붙은 관계 " + unknownCardinality.ToString(CultureInfo.InvariantCulture) +
                "개는 개수 관계를 확인하지 못한 것입니다."));
        }

        // This notice is added on every non-blocked build, including one with no foreign keys at
        // all.
        notices.Add(new ErdNotice(ErdNoticeLevel.Info, "ERD_CONSTRAINT_BASED_ONLY",
            "이 ERD 는 제약조건 기준입니다. 코드로만 지켜지는 관계는 보이지 않습니다."));

        return new ErdModel(resolvedTitle, entities, relations, truncation, notices);
    }

    /// <summary>
    /// Produces a model with no entities or relations that still carries the notices and a
    /// truncation record with zero drawn, so callers handle it like any other model.
    /// </summary>
    private static ErdModel Blocked(string title, List<ErdNotice> notices, int requested, IReadOnlyList<string> omitted)
    {
        return new ErdModel(title, Array.Empty<ErdEntity>(), Array.Empty<ErdRelation>(),
            new ErdTruncation(requested, 0, 0, 0, omitted, Array.Empty<string>(), 0), notices);
    }

    private static IReadOnlyList<ForeignKeyInfo> ReadForeignKeys(ErdSourceData source, List<ErdNotice> notices)
    {
        // A successful read returns its rows as they are, and Build does the filtering. An empty
        // success gets its own Info notice, so "no foreign keys" is kept apart from "could not
        // read".
        if (source.ForeignKeys.TryGetValue(out var rows))
        {
            if (rows.Count == 0)
            {
                notices.Add(new ErdNotice(ErdNoticeLevel.Info, "ERD_FK_NONE",
                    "제약조건으로 걸린 외래키가 없습니다(조회는 성공했습니다)."));
            }
            return rows;
        }

        // Each failure kind maps to a separate Blocked notice code. The provider's failure message
        // appears only in the final catch-all notice.
        var kind = source.ForeignKeys.Kind;
        var reason = source.ForeignKeys.TryGetFailure(out var failure) ? failure.Message : "사유를 알 수 없습니다.";
        if (string.Equals(kind.ToString(), "NotImplemented", StringComparison.Ordinal))
        {
            notices.Add(new ErdNotice(ErdNoticeLevel.Blocked, "ERD_FK_NOT_IMPLEMENTED",
                "이 DB 의 외래키 읽기는 우리가 아직 만들지 않았습니다. 이 DB 에 외래키가 없다는 뜻이 아닙니다. 테이블만 그립니다."));
        }
        else if (kind == DbFailureKind.NotPermitted)
        {
            notices.Add(new ErdNotice(ErdNoticeLevel.Blocked, "ERD_FK_NOT_PERMITTED",
                "외래키를 읽을 권한이 없습니다. 관계선이 없는 것이 아니라 못 읽은 것입니다."));
        }
        else if (kind == DbFailureKind.NotSupported)
        {
            notices.Add(new ErdNotice(ErdNoticeLevel.Blocked, "ERD_FK_NOT_SUPPORTED",
                "이 DB 제품에는 외래키 기능이 없습니다. 테이블만 그립니다."));
        }
        else
        {
            notices.Add(new ErdNotice(ErdNoticeLevel.Blocked, "ERD_FK_SQL_ERROR",
                "외래키 조회가 실패했습니다(우리 쪽 문제일 수 있습니다): " + reason));
        }
        return Array.Empty<ForeignKeyInfo>();
    }

    /// <summary>
    /// The set for a key is created the first time that key is seen. Because it is a SortedSet,
    /// duplicate edges are ignored and iteration follows key order.
    /// </summary>
    private static void Add(Dictionary<Key, SortedSet<Key>> map, Key from, Key to)
    {
        if (!map.TryGetValue(from, out var set))
        {
            set = new SortedSet<Key>();
            map[from] = set;
        }
        set.Add(to);
    }

    /// <summary>
    /// Returns the sorted union of parents, children, or both, depending on the direction. A table
    /// with no foreign keys in the chosen direction yields an empty set.
    /// </summary>
    private static IEnumerable<Key> Neighbors(Key node, ErdExpandDirection direction,
        Dictionary<Key, SortedSet<Key>> outgoing, Dictionary<Key, SortedSet<Key>> incoming)
    {
        var result = new SortedSet<Key>();
        if (direction is ErdExpandDirection.Outgoing or ErdExpandDirection.Both)
        {
            if (outgoing.TryGetValue(node, out var o)) foreach (var key in o) result.Add(key);
        }
        if (direction is ErdExpandDirection.Incoming or ErdExpandDirection.Both)
        {
            if (incoming.TryGetValue(node, out var i)) foreach (var key in i) result.Add(key);
        }
        return result;
    }

    /// <summary>
    /// Names are compared upper-cased, so the primary key, unique key and foreign key lists match
    /// the column however each provider cased them.
    /// </summary>
    private static ErdAttribute ToAttribute(DbColumnInfo column, IReadOnlyList<string>? primaryKey,
        IReadOnlyList<UniqueKeySet>? uniqueKeys, HashSet<string>? fkColumns)
    {
        var name = column.ColumnName!;
        var upper = Up(name);

        // Records the column's zero-based index in the primary key list, or -1. It becomes
        // one-based below, so the second column of a composite key reports 2.
        int position = -1;
        if (primaryKey is not null)
        {
            for (var i = 0; i < primaryKey.Count; i++)
            {
                if (string.Equals(Up(primaryKey[i]), upper, StringComparison.Ordinal)) { position = i; break; }
            }
        }
        var isPk = position >= 0;
        var isFk = fkColumns is not null && fkColumns.Contains(upper);

        // A single-column unique key on exactly this column makes the column unique.
        bool? unique = uniqueKeys is null
            ? (bool?)null
            : uniqueKeys.Any(u => u.Columns is not null && u.Columns.Count == 1
                                  && string.Equals(Up(u.Columns[0]), upper, StringComparison.Ordinal));

        ErdKeyTrust trust;
        // Every column of a table whose primary key list was read gets Constraint trust, not only
        // the key columns, and so does any foreign-key column.
        if (primaryKey is not null || isFk)
        {
            // A primary key is a constraint, so it is read. A foreign key column is a fact about the FK
            // constraint, which is read too. Neither is a guess.
            trust = ErdKeyTrust.Constraint;
        }
        else
        {
            trust = ErdKeyTrust.Unknown;
        }

        return new ErdAttribute(
            Name: name,
            DataTypeText: DataTypeText(column),
            Nullable: column.IsNullable,
            IsPrimaryKey: isPk,
            IsForeignKey: isFk,
            IsUnique: unique,
            Comment: null,
            KeyTrust: trust,
            PrimaryKeyPosition: isPk ? position + 1 : null,
            DefaultText: string.IsNullOrWhiteSpace(column.DefaultValue) ? null : column.DefaultValue,
            CharLength: column.CharLength);
    }

    /// <summary>
    /// The declared type as the dictionary spelled it. Character types with a known character length are
    /// rendered with that count and, where the dictionary says so, with the unit it is measured in, because
    /// `VARCHAR2(n BYTE)` and `VARCHAR2(n CHAR)` are different guarantees. NCHAR/NVARCHAR2 are always
    /// characters, so no qualifier is added. Otherwise precision/scale, then length, are appended.
    /// </summary>
    private static string? DataTypeText(DbColumnInfo column)
    {
        // An empty type gives null, so the renderer can tell "type unknown" apart from a real type
        // name.
        if (string.IsNullOrWhiteSpace(column.DataType)) return null;

        // A type that already contains a parenthesis is assumed to carry its own size, so it drops
        // to the precision and length rules.
        if (column.CharLength is > 0 and var chars
            && !column.DataType.Contains('(', StringComparison.Ordinal))
        {
            // The upper-cased, trimmed copy is used only for matching. The output keeps the
            // dictionary's own spelling.
            var type = column.DataType.Trim().ToUpperInvariant();
            switch (type)
            {
                case "NCHAR":
                case "NVARCHAR2":
                    return column.DataType + "(" + chars.ToString(CultureInfo.InvariantCulture) + ")";
                case "VARCHAR2":
                case "VARCHAR":
                case "CHAR":
                    // For example, VARCHAR2 with a CharLength of 20 and CharUsed "C" gives
                    // "VARCHAR2(20 CHAR)". With "B" it gives "VARCHAR2(20 BYTE)", and with no unit
                    // it gives "VARCHAR2(20)". Other character type names fall through to the
                    // rules below.
                    return (column.CharUsed?.ToUpperInvariant()) switch
                    {
                        "C" => column.DataType + "(" + chars.ToString(CultureInfo.InvariantCulture) + " CHAR)",
                        "B" => column.DataType + "(" + chars.ToString(CultureInfo.InvariantCulture) + " BYTE)",
                        _ => column.DataType + "(" + chars.ToString(CultureInfo.InvariantCulture) + ")",
                    };
            }
        }

        // NUMBER with precision 10 and scale 2 gives "NUMBER(10,2)". A scale of 0 or null gives
        // "NUMBER(10)".
        if (column.Precision is > 0)
        {
            return column.Scale is > 0
                ? column.DataType + "(" + column.Precision.Value.ToString(CultureInfo.InvariantCulture)
                                       + "," + column.Scale.Value.ToString(CultureInfo.InvariantCulture) + ")"
                : column.DataType + "(" + column.Precision.Value.ToString(CultureInfo.InvariantCulture) + ")";
        }
        // Length is used only when there is no positive precision, so a numeric type never shows a
        // byte length.
        if (column.Length is > 0)
        {
            return column.DataType + "(" + column.Length.Value.ToString(CultureInfo.InvariantCulture) + ")";
        }
        return column.DataType;
    }

    private static ErdRelation ToRelation(ForeignKeyInfo fk,
        IReadOnlyDictionary<Key, QueryOutcome<IReadOnlyList<DbColumnInfo>>> columns,
        IReadOnlyDictionary<Key, IReadOnlyList<string>> primaryKeys,
        IReadOnlyDictionary<Key, IReadOnlyList<UniqueKeySet>> uniqueKeys)
    {
        var child = Key.Of(fk.FromTable);
        var parent = Key.Of(fk.ToTable);
        // The column pairs are ordered by position, so the child and parent column lists line up
        // index by index for composite keys.
        var pairs = fk.Columns.OrderBy(c => c.Position).ToList();
        var childColumns = pairs.Select(p => p.FromColumn).ToList();
        var parentColumns = pairs.Select(p => p.ToColumn).ToList();

        var cardinality = DeriveCardinality(child, childColumns, columns, primaryKeys, uniqueKeys);

        return new ErdRelation(
            ConstraintName: string.IsNullOrWhiteSpace(fk.ConstraintName) ? null : fk.ConstraintName,
            From: new ErdRef(child.Owner, child.Table, childColumns),
            To: new ErdRef(parent.Owner, parent.Table, parentColumns),
            Cardinality: cardinality,
            DeleteRule: MapDeleteRule(fk.DeleteRule),
            IsSelfReference: fk.IsSelfReference,
            CrossesSchema: fk.IsCrossSchema == true,
            Trust: ErdRelationTrust.Constraint,
            Enabled: MapEnabled(fk.State));
    }

    /// <summary>
    /// The first side depends on the child's foreign-key columns: if any is nullable it is
    /// ZeroOrOne, and if all are NOT NULL it is ExactlyOne. The second side is ZeroOrOne when a
    /// unique key matches the foreign-key columns exactly, and ZeroOrMany otherwise. Example: a
    /// nullable EMP.DEPT_ID with no unique key gives ZeroOrOne to ZeroOrMany.
    /// </summary>
    private static ErdCardinality DeriveCardinality(Key child, IReadOnlyList<string> childColumns,
        IReadOnlyDictionary<Key, QueryOutcome<IReadOnlyList<DbColumnInfo>>> columns,
        IReadOnlyDictionary<Key, IReadOnlyList<string>> primaryKeys,
        IReadOnlyDictionary<Key, IReadOnlyList<UniqueKeySet>> uniqueKeys)
    {
        ErdSide from = ErdSide.Unknown;
        var derived = false;

        if (columns.TryGetValue(child, out var columnsOutcome) && columnsOutcome.TryGetValue(out var childColumnList))
        {
            var byName = new Dictionary<string, DbColumnInfo>(StringComparer.Ordinal);
            foreach (var column in childColumnList)
            {
                if (column is not null && !string.IsNullOrWhiteSpace(column.ColumnName))
                    byName[Up(column.ColumnName)] = column;
            }

            var allFound = true;
            var anyNullable = false;
            foreach (var name in childColumns)
            {
                // If any foreign-key column is missing from the child's column list, the
                // nullability cannot be judged, so the first side stays Unknown.
                if (!byName.TryGetValue(Up(name), out var column)) { allFound = false; break; }
                if (column.IsNullable) anyNullable = true;
            }
            if (allFound)
            {
                from = anyNullable ? ErdSide.ZeroOrOne : ErdSide.ExactlyOne;
                derived = true;
            }
        }

        var to = ErdSide.ZeroOrMany;
        var toKnown = false;
        if (uniqueKeys.TryGetValue(child, out var uksOutcome) && uksOutcome is not null)
        {
            var fkSet = new HashSet<string>(childColumns.Select(Up), StringComparer.Ordinal);
            var exact = false;
            foreach (var unique in uksOutcome)
            {
                // The unique key must have the same column set, in any order. A wider or narrower
                // key does not make the relation one-to-one.
                if (unique.Columns is null || unique.Columns.Count != fkSet.Count) continue;
                var set = new HashSet<string>(unique.Columns.Select(Up), StringComparer.Ordinal);
                if (set.SetEquals(fkSet)) { exact = true; break; }
            }
            to = exact ? ErdSide.ZeroOrOne : ErdSide.ZeroOrMany;
            // The second side is known whenever unique keys were supplied for the child, even when
            // none of them match.
            toKnown = true;
        }

        bool? enforced = null;
        if (primaryKeys.TryGetValue(child, out var pkOutcome) && pkOutcome is not null)
        {
            var pkSet = new HashSet<string>(pkOutcome.Select(Up), StringComparer.Ordinal);
            // Enforced is true only when every foreign-key column is part of the child's primary
            // key, and false for an empty column list. It stays null when no primary key was
            // supplied.
            enforced = childColumns.Count > 0 && childColumns.All(c => pkSet.Contains(Up(c)));
        }

        // Derived needs both sides backed by data. A missing column list or missing unique keys
        // makes the relation show as unknown.
        return new ErdCardinality(from, to, enforced, derived && toKnown);
    }

    /// <summary>
    /// Delete rules outside these three map to null rather than to a guess.
    /// </summary>
    private static ErdDeleteRule? MapDeleteRule(FkDeleteRule rule) => rule switch
    {
        FkDeleteRule.NoAction => ErdDeleteRule.NoAction,
        FkDeleteRule.Cascade => ErdDeleteRule.Cascade,
        FkDeleteRule.SetNull => ErdDeleteRule.SetNull,
        _ => null,
    };

    /// <summary>
    /// EnabledNotValidated counts as enabled because the constraint applies to new rows. Any other
    /// state gives null.
    /// </summary>
    private static bool? MapEnabled(FkConstraintState state) => state switch
    {
        FkConstraintState.Enabled => true,
        FkConstraintState.EnabledNotValidated => true,
        FkConstraintState.Disabled => false,
        _ => null,
    };

    /// <summary>
    /// An entity's owner and name come from the upper-cased Key, as do the relation's refs, so
    /// ordinal comparison matches them.
    /// </summary>
    private static bool Touches(ErdRelation relation, ErdEntity entity)
    {
        return (string.Equals(relation.From.Owner, entity.Owner, StringComparison.Ordinal)
                && string.Equals(relation.From.Table, entity.Name, StringComparison.Ordinal))
            || (string.Equals(relation.To.Owner, entity.Owner, StringComparison.Ordinal)
                && string.Equals(relation.To.Table, entity.Name, StringComparison.Ordinal));
    }

    private static string RelationLabel(ForeignKeyInfo fk)
    {
        // Owner-qualified on both sides: a bare table name would silently double-name two tables that live
        // in different schemas, which is the whole reason this builder keys on Owner+Table in the first place.
        var text = new System.Text.StringBuilder();
        // A constraint with no name gets a fixed placeholder, so it can still be listed among the
        // dropped relations.
        text.Append(fk.ConstraintName ?? "(이름 없음)").Append(": ");
        text.Append(Key.Of(fk.FromTable).Display).Append(" -> ").Append(Key.Of(fk.ToTable).Display);
        return text.ToString();
    }

    /// <summary>
    /// A null dictionary gives an empty map, which makes every lookup miss. Among entries whose
    /// keys collide after upper-casing, the first one in the source's enumeration order is kept,
    /// because OrderBy is stable and the colliding keys share a Display value.
    /// </summary>
    private static Dictionary<Key, TValue> Normalize<TValue>(IReadOnlyDictionary<ObjectName, TValue>? source)
    {
        var result = new Dictionary<Key, TValue>();
        if (source is null) return result;
        foreach (var kv in source.OrderBy(p => Key.Of(p.Key).Display, StringComparer.Ordinal))
        {
            var key = Key.Of(kv.Key);
            if (!result.ContainsKey(key)) result[key] = kv.Value;
        }
        return result;
    }

    /// <summary>
    /// Null becomes the empty string, so a missing schema or name still produces a Key instead of
    /// throwing.
    /// </summary>
    private static string Up(string? value) => (value ?? string.Empty).ToUpperInvariant();

    /// <summary>
    /// Owner+table identity key with value equality and a stable order. Names are upper-cased because
    /// they arrive in mixed case depending on how the schema was created.
    /// </summary>
    private readonly record struct Key(string Owner, string Table) : IComparable<Key>
    {
        /// <summary>
        /// A null schema becomes an empty owner. Build rejects schemaless seeds and foreign keys,
        /// but catalogue dictionaries can still produce such keys.
        /// </summary>
        public static Key Of(ObjectName name) => Of(name.Schema ?? string.Empty, name.Name);
        public static Key Of(string? owner, string? table) => new(Up(owner), Up(table));
        public string Display => Owner + "." + Table;
        /// <summary>
        /// Keys sort ordinally by owner, then by table, which gives the same order on every
        /// platform and culture.
        /// </summary>
        public int CompareTo(Key other)
        {
            var owner = string.CompareOrdinal(Owner, other.Owner);
            return owner != 0 ? owner : string.CompareOrdinal(Table, other.Table);
        }
        /// <summary>
        /// This defers to CompareTo, so sorting with it matches the order used by the SortedSets of
        /// keys.
        /// </summary>
        public static IComparer<Key> Comparer { get; } = Comparer<Key>.Default;
    }
}
