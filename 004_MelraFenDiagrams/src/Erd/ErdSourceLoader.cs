/*
 * Reads the database dictionary to build an ERD model for an ErdScope, and reports any part it
 * cannot read as a notice on the model. When a foreign-key reader is present, it reads foreign
 * keys one schema at a time in rounds, starting from the seed schemas. After each round it
 * rebuilds a model with no column detail, to find the owner schemas of non-stub entities that have
 * not been read yet. It then reads columns, primary keys, unique indexes and comments for each
 * non-stub entity, plus column facts, indexes and unique constraints when a table detail reader is
 * supplied. Finally it rebuilds the model, patches those details onto the entities and appends
 * notices for whatever was missing. Cancellation still propagates as an exception.
 */
using System.Globalization;
using MelraFen.Abstractions;
using MelraFen.Core.Connection;
using MelraFen.Core.Diagnostics;
using MelraFen.Core.Models;

namespace MelraFen.Diagrams.Erd;

/// <summary>
/// <see cref="ErdScope"/> 의 테이블로 ERD 를 만들기 위해 딕셔너리를 읽는다 — 외래키는 스키마 단위로, 컬럼·PK·유니크 인덱스·코멘트는 테이블마다 읽는다.
/// 못 읽은 부분은 예외로 던지지 않고 <see cref="ErdNotice"/> 로 알린다.
/// </summary>
public sealed class ErdSourceLoader
{
  private readonly IObjectRepository _objects;
  private readonly IForeignKeyReader? _foreignKeys;
  private readonly IDbErrorClassifier _classifier;
  private readonly string _providerName;
  private readonly bool _exactNames;
  private readonly ITableDetailReader? _tableDetails;

  /// <summary><paramref name="exactNames"/> 가 <c>true</c> 이면 시드·외래키에서 본 원래 이름 그대로 조회한다.
  /// <c>false</c> 이면 겉보기 이름으로만 읽는다.</summary>
  public ErdSourceLoader(
    IObjectRepository objects,
    IForeignKeyReader? foreignKeys,
    IDbErrorClassifier classifier,
    string? providerName,
    ITableDetailReader? tableDetails = null,
    bool exactNames = false)
  {
    _objects = objects ?? throw new ArgumentNullException(nameof(objects));
    _foreignKeys = foreignKeys;
    _classifier = classifier ?? throw new ArgumentNullException(nameof(classifier));
    // The fallback name is only used inside the NotBuiltYet message text.
    _providerName = string.IsNullOrWhiteSpace(providerName) ? "이 DB" : providerName!;
    _tableDetails = tableDetails;
    _exactNames = exactNames;
  }

  /// <summary>못 읽은 이유는 예외가 아니라 모델의 통지(<see cref="ErdNotice"/>)로 돌아간다.</summary>
  public async Task<ErdModel> LoadAsync(ErdScope scope, string? title = null, IProgress<ErdLoadProgress>? progress = null, CancellationToken ct = default)
  {
    ArgumentNullException.ThrowIfNull(scope);
    ct.ThrowIfCancellationRequested();

    // The same builder serves both the intermediate schema-discovery builds and the final build.
    var builder = new ErdModelBuilder();

    // These empty maps let the intermediate builds work from foreign keys and seeds alone, without
    // column, comment, key or unique data.
    var noColumns = new Dictionary<ObjectName, QueryOutcome<IReadOnlyList<DbColumnInfo>>>();
    var noComments = new Dictionary<ObjectName, string>();
    var noKeys = new Dictionary<ObjectName, IReadOnlyList<string>>();
    var noUniques = new Dictionary<ObjectName, IReadOnlyList<UniqueKeySet>>();

    // This set blocks re-reading a schema in a later round, and its ordinal order fixes the order
    // of the schema list in the ERD_FK_SCHEMAS_READ notice.
    var readSchemas = new SortedSet<string>(StringComparer.Ordinal);
    var foreignKeys = new List<ForeignKeyInfo>();
    // Foreign keys are deduplicated by source table plus constraint name, for example
    // "HR.EMP#FK_DEPT", with "?" standing in for a missing schema, so a constraint seen in two
    // schema reads is kept once.
    var seen = new HashSet<string>(StringComparer.Ordinal);
    // This holds the first failed foreign-key read; once it is set, no further schema is read and
    // it becomes the model's foreign-key outcome.
    QueryOutcome<IReadOnlyList<ForeignKeyInfo>>? fkFailure = null;
    // 다음 판에 읽을 스키마 — 이미 읽은 스키마는 다시 넣지 않는다.
    var pending = new SortedSet<string>((scope.Seeds ?? Array.Empty<ObjectName>()).Where(s => s.HasSchema).Select(s => s.Schema.ToUpperInvariant()), StringComparer.Ordinal);

    // This local function closes over the running foreign-key list and copies it on each call, so
    // every intermediate build sees a snapshot. Without a foreign-key reader, it passes an Unknown
    // outcome that carries the NotBuiltYet text.
    ErdModel BuildWithoutDetails()
      => builder.Build(scope, new ErdSourceData(
           fkFailure ?? (_foreignKeys is null
                         ? QueryOutcome<IReadOnlyList<ForeignKeyInfo>>.Unknown(NotBuiltYet())
                         : QueryOutcome<IReadOnlyList<ForeignKeyInfo>>.Ok(foreignKeys.ToList())),
           noColumns, noComments, noKeys, noUniques), title);

    if (_foreignKeys is not null)
    {
      // Round 0 reads the seed schemas and each later round reaches one hop further. For example,
      // ExpandHops 2 allows rounds 0, 1 and 2, and a negative value is clamped to a single round.
      // The loop also stops early when no schema is pending or a read has failed.
      for (int round = 0; round <= Math.Max(0, scope.ExpandHops) && pending.Count > 0 && fkFailure is null; round++)
      {
        foreach (var schema in pending.ToList())
        {
          ct.ThrowIfCancellationRequested();
          // During the foreign-key phase no table count is known yet, so progress is reported as 0
          // of 0 with the schema name.
          progress?.Report(new ErdLoadProgress(0, 0, schema));
          var outcome = await _foreignKeys!.GetForeignKeysForSchemaAsync(schema, ct).ConfigureAwait(false);
          // The schema is marked as read before the outcome is checked, so it is not retried even
          // if this read failed.
          readSchemas.Add(schema);
          if (!outcome.TryGetValue(out var fks))
          {
            // The break abandons the rest of this round's schemas, and the check after the loop
            // stops any further rounds.
            fkFailure = outcome;
            break;
          }
          foreach (var fk in fks)
          {
            if (fk is null)
            {
              continue;
            }
            var key = $"{fk.FromTable.Schema ?? "?"}.{fk.FromTable.Name}#{fk.ConstraintName}";
            if (seen.Add(key))
            {
              foreignKeys.Add(fk);
            }
          }
        }

        // The set is cleared so it can collect the next round's schemas, and only owners not
        // already in readSchemas are added back.
        pending.Clear();
        if (fkFailure is not null)
        {
          break;
        }

        // Stub entities are skipped here, so their owner schemas are never pulled into the next
        // round.
        foreach (var entity in BuildWithoutDetails().Entities.Where(e => e.Role != ErdEntityRole.Stub))
        {
          var next = entity.Owner.ToUpperInvariant();
          if (!readSchemas.Contains(next))
          {
            pending.Add(next);
          }
        }
      }
    }

    // When the model has no entities, it is returned at once: no detail reads run and none of the
    // notices added further down are attached.
    var model = BuildWithoutDetails();
    if (model.Entities.Count == 0)
    {
      return model;
    }

    var columns = new Dictionary<ObjectName, QueryOutcome<IReadOnlyList<DbColumnInfo>>>();
    var primaryKeys = new Dictionary<ObjectName, IReadOnlyList<string>>();
    var uniques = new Dictionary<ObjectName, IReadOnlyList<UniqueKeySet>>();
    var commentMaps = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal);
    var commentFailures = new List<string>();
    var columnFacts = new Dictionary<string, IReadOnlyDictionary<string, TableColumnFact>>(StringComparer.Ordinal);
    var indexes = new Dictionary<string, IReadOnlyList<ErdIndex>>(StringComparer.Ordinal);
    var uniqueConstraints = new Dictionary<string, IReadOnlyList<ErdUniqueConstraint>>(StringComparer.Ordinal);
    var detailFailures = new List<string>();

    // Only non-stub entities get per-table dictionary reads.
    var targets = model.Entities.Where(e => e.Role != ErdEntityRole.Stub).ToList();

    // This maps an upper-cased OWNER.NAME key to the first ObjectName seen with that key. Because
    // TryAdd keeps the first entry, a seed's spelling wins over a foreign key's.
    var originals = new Dictionary<string, ObjectName>(StringComparer.Ordinal);
    void Remember(ObjectName n)
    {
      if (n is { HasSchema: true, Name.Length: > 0 })
      {
        originals.TryAdd(Key(n.Schema, n.Name), n);
      }
    }

    if (_exactNames)
    {
      foreach (var s in scope.Seeds ?? Array.Empty<ObjectName>())
      {
        Remember(s);
      }
      foreach (var fk in foreignKeys)
      {
        Remember(fk.FromTable);
        Remember(fk.ToTable);
      }
    }

    for (int i = 0; i < targets.Count; i++)
    {
      ct.ThrowIfCancellationRequested();
      var e = targets[i];
      var name = new ObjectName(e.Owner, e.Name);
      // Despite its name, this holds the "owner.name" label that is used in progress reports and
      // failure lists.
      var schema = e.Owner + "." + e.Name;
      progress?.Report(new ErdLoadProgress(i, targets.Count, schema));

      // When the key was remembered, the Exact query variants are called with the original
      // spelling; otherwise the entity's displayed owner and name go to the plain variants.
      var exact = originals.TryGetValue(Key(e.Owner, e.Name), out var original);
      var qOwner = exact ? original!.Schema : e.Owner;
      var qName = exact ? original!.Name : e.Name;

      // Every target gets a columns entry, even when the read failed, because ReadAsync turns the
      // failure into an outcome.
      columns[name] = await ReadAsync<IReadOnlyList<DbColumnInfo>>(async () =>
      {
        var cols = exact
          ? await _objects.GetColumnsExactAsync(qName, qOwner, ct).ConfigureAwait(false)
          : await _objects.GetColumnsAsync(qName, qOwner, ct).ConfigureAwait(false);
        return cols.Select(ToNeutral).ToList();
      }, ct).ConfigureAwait(false);

      if (_tableDetails is not null)
      {
        var missed = new List<string>();

        // This call is not wrapped in ReadAsync; a failed outcome is only noted as a missed part
        // for the table.
        var facts = await _tableDetails!.GetColumnFactsAsync(name, ct).ConfigureAwait(false);
        if (facts.TryGetValue(out var set))
        {
          // Facts are matched to columns case-insensitively, and a later fact with the same column
          // name overwrites an earlier one.
          var byName = new Dictionary<string, TableColumnFact>(StringComparer.OrdinalIgnoreCase);
          foreach (var f in set!)
          {
            if (f is not null && !string.IsNullOrWhiteSpace(f.ColumnName))
            {
              byName[f.ColumnName] = f;
            }
          }
          columnFacts[Key(e.Owner, e.Name)] = byName;
          if (columns[name].TryGetValue(out var cols))
          {
            // Facts are merged only when the column read succeeded. For matched columns,
            // CharLength and CharUsed are always replaced, while DefaultText replaces the default
            // only when it is non-null.
            columns[name] = QueryOutcome<IReadOnlyList<DbColumnInfo>>.Ok(
              cols!.Select(c => byName.TryGetValue(c.ColumnName, out var f)
                                ? c with { CharLength = f.CharLength, CharUsed = f.CharUsed, DefaultValue = f.DefaultText ?? c.DefaultValue }
                                : c)
                   .ToList());
          }
        }
        else
        {
          missed.Add("컬럼 부가 사실");
        }

        var indexList = await _tableDetails.GetIndexesAsync(name, ct).ConfigureAwait(false);
        if (indexList.TryGetValue(out var idxs))
        {
          indexes[Key(e.Owner, e.Name)] = idxs!.Select(ToErdIndex).ToList();
        }
        else
        {
          missed.Add("인덱스");
        }

        var constraintList = await _tableDetails.GetUniqueAndCheckConstraintsAsync(name, ct).ConfigureAwait(false);
        if (constraintList.TryGetValue(out var cons))
        {
          // Only Unique constraints that have at least one column are kept, so check constraints
          // and column-less entries are dropped.
          uniqueConstraints[Key(e.Owner, e.Name)] = cons!
            .Where(c => c is not null
                        && c.Kind == TableConstraintKind.Unique
                        && c.Columns is { Count: > 0 })
            .Select(c => new ErdUniqueConstraint(c!.Name, c!.Columns!, EnabledOf(c.Status)))
            .ToList();
        }
        else
        {
          missed.Add("유니크 제약");
        }

        if (missed.Count > 0)
        {
          // For example, this records "HR.EMP(인덱스 · 유니크 제약)" when both of those reads failed.
          detailFailures.Add($"{schema}({string.Join(" · ", missed)})");
        }
      }

      var rkeys = await ReadAsync(()
        => exact ? _objects.GetPrimaryKeyColumnsExactAsync(qName, qOwner, ct)
                 : _objects.GetPrimaryKeyColumnsAsync(qName, qOwner, ct), ct).ConfigureAwait(false);
      // A failed primary-key or unique-index read just leaves the table without an entry, and no
      // notice is raised for it.
      if (rkeys.TryGetValue(out var keys))
      {
        primaryKeys[name] = keys!;
      }

      var rkeys2 = await ReadAsync(async () =>
      {
        var dt = exact
          ? await _objects.GetIndexesExactAsync(qName, qOwner, ct).ConfigureAwait(false)
          : await _objects.GetIndexesAsync(qName, qOwner, ct).ConfigureAwait(false);
        return UniqueKeys(dt);
      }, ct).ConfigureAwait(false);
      if (rkeys2.TryGetValue(out var keys2))
      {
        uniques[name] = keys2!;
      }

      var comments = await ReadAsync<IReadOnlyDictionary<string, string>>(async () =>
      {
        var found = exact
          ? await _objects.GetColumnCommentsExactAsync(qName, qOwner, ct).ConfigureAwait(false)
          : await _objects.GetColumnCommentsAsync(qName, qOwner, ct).ConfigureAwait(false);
        // The comments are copied into a case-insensitive dictionary so that attribute names match
        // them regardless of case.
        return new Dictionary<string, string>(found, StringComparer.OrdinalIgnoreCase);
      }, ct).ConfigureAwait(false);
      if (comments.TryGetValue(out var map))
      {
        commentMaps[Key(e.Owner, e.Name)] = map!;
      }
      else
      {
        commentFailures.Add(schema);
      }

      progress?.Report(new ErdLoadProgress(i + 1, targets.Count, schema));
    }

    // This mirrors BuildWithoutDetails but passes the live list instead of a copy.
    var fkInput = fkFailure ?? (_foreignKeys is null
                                ? QueryOutcome<IReadOnlyList<ForeignKeyInfo>>.Unknown(NotBuiltYet())
                                : QueryOutcome<IReadOnlyList<ForeignKeyInfo>>.Ok(foreignKeys));
    // Comments are passed as empty here and patched onto the attributes afterwards, only for
    // tables whose comment read succeeded.
    model = builder.Build(scope, new ErdSourceData(fkInput, columns, noComments, primaryKeys, uniques), title);
    model = model with
    {
      Entities = model.Entities.Select(e =>
      {
        var k = Key(e.Owner, e.Name);
        var result = e;
        if (commentMaps.TryGetValue(k, out var map))
        {
          result = result with
          {
            Attributes = result.Attributes.Select(a =>
            {
              // A missing or blank comment leaves the attribute as the builder made it.
              if (!map.TryGetValue(a.Name, out var text) || string.IsNullOrWhiteSpace(text))
              {
                return a;
              }
              return a with { Comment = text };
            }).ToList()
          };
        }
        if (indexes.TryGetValue(k, out var idx))
        {
          result = result with { Indexes = idx };
        }
        if (uniqueConstraints.TryGetValue(k, out var uc))
        {
          result = result with { UniqueConstraints = uc };
        }
        return result;
      }).ToList()
    };

    var notices = model.Notices.ToList();
    // Without a foreign-key reader, any Blocked notice with code ERD_FK_SQL_ERROR is replaced by a
    // not-implemented notice, so it does not read as a query error.
    if (_foreignKeys is null)
    {
      notices = notices.Select(n => n.Level == ErdNoticeLevel.Blocked && n.Code == "ERD_FK_SQL_ERROR"
                                 ? new ErdNotice(ErdNoticeLevel.Blocked, "ERD_FK_NOT_IMPLEMENTED",
                                                 NotBuiltYet() + " 테이블만 그립니다.")
                                 : n).ToList();
    }
    else if (!fkFailure.HasValue)
    {
      // This notice is added only when every foreign-key read succeeded, and it names the schemas
      // that were scanned.
      notices.Add(new ErdNotice(ErdNoticeLevel.Info, "ERD_FK_SCHEMAS_READ",
                                "외래키는 이 스키마들에서 읽었습니다: " + string.Join(", ", readSchemas)
                                + ". 다른 스키마에서 이 테이블들을 가리키는 외래키는 그 스키마를 읽지 않았으면 보이지 않습니다."));
    }
    if (commentFailures.Count > 0)
    {
      notices.Add(new ErdNotice(ErdNoticeLevel.Warn, "ERD_COMMENTS_NOT_READ",
                                "컬럼 코멘트를 읽지 못한 테이블: " + string.Join(", ", commentFailures)
                                + ". 코멘트가 없는 것이 아니라 못 읽은 것입니다."));
    }
    if (detailFailures.Count > 0)
    {
      notices.Add(new ErdNotice(ErdNoticeLevel.Warn, "ERD_DETAILS_NOT_READ",
                                "인덱스·유니크 제약·컬럼 부가 사실을 다 읽지 못한 테이블: "
                                + string.Join(", ", detailFailures) + ". 없는 것이 아니라 못 읽은 것입니다."));
    }
    return model with { Notices = notices };
  }

  private string NotBuiltYet()
    => _providerName + " 의 외래키 읽기는 아직 만들지 않았습니다. 이 DB 에 외래키가 없다는 뜻이 아닙니다.";

  /// <summary>
  /// Cancellation is rethrown. An OracleQueryException is mapped through the classifier to
  /// NotPermitted, to Failed with MissingObject, or to Unknown carrying its error code. Any other
  /// exception becomes Unknown with no code.
  /// </summary>
  private async Task<QueryOutcome<T>> ReadAsync<T>(Func<Task<T>> read, CancellationToken ct)
  {
    ct.ThrowIfCancellationRequested();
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
      return _classifier.Classify(ex.ErrorCode) switch
      {
        DbFailureKind.NotPermitted => QueryOutcome<T>.NotPermitted("딕셔너리", ex.ErrorCode, ex.Message),
        DbFailureKind.MissingObject => QueryOutcome<T>.Failed(new DbFailure(DbFailureKind.MissingObject, ex.ErrorCode, ex.Message)),
        _ => QueryOutcome<T>.Unknown(ex.Message, ex.ErrorCode),
      };
    }
    catch (Exception ex)
    {
      return QueryOutcome<T>.Unknown(ex.Message, null);
    }
  }

  /// <summary>
  /// Length, precision and scale are derived only when the type text has no parenthesis, and only
  /// for the listed types. For example, NVARCHAR2 with DataLength 40 gets length 20, while a zero
  /// or null DataLength gives null. A blank default becomes null.
  /// </summary>
  private static DbColumnInfo ToNeutral(ColumnInfo c)
  {
    var raw = (c.DataType ?? string.Empty).Trim();
    var key = raw.ToUpperInvariant();
    int? length = null, precision = null, scale = null;
    if (!raw.Contains('(', StringComparison.Ordinal))
    {
      switch (key)
      {
        case "VARCHAR2" or "VARCHAR" or "CHAR" or "RAW" or "UROWID":
          length = c.DataLength;
          break;
        case "NVARCHAR2" or "NCHAR":
          length = c.DataLength is > 0 and var nl ? nl / 2 : null;
          break;
        case "NUMBER" or "FLOAT":
          precision = c.DataPrecision;
          scale = c.DataScale;
          break;
      }
    }
    return new DbColumnInfo(c.ColumnName, raw, c.ColumnId, c.Nullable, length, precision, scale,
                            string.IsNullOrWhiteSpace(c.DefaultValue) ? null : c.DefaultValue);
  }

  /// <summary>
  /// Only rows whose UNIQUENESS is "UNIQUE" are used. Two table shapes are accepted: a
  /// comma-separated COLUMNS value, or one row per column with COLUMN_NAME. A table lacking the
  /// UNIQUENESS column yields an empty list.
  /// </summary>
  private static IReadOnlyList<UniqueKeySet> UniqueKeys(System.Data.DataTable? table)
  {
    var sets = new List<UniqueKeySet>();
    if (table is null || !table.Columns.Contains("UNIQUENESS"))
    {
      return sets;
    }
    var hasColumns = table.Columns.Contains("COLUMNS");
    var hasColumn = table.Columns.Contains("COLUMN_NAME");

    // Rows are grouped by index name. Because the dictionary is ordinal-sorted, the result comes
    // out ordered by index name, and a missing INDEX_NAME groups under the empty string.
    var applicable = new SortedDictionary<string, List<(int Position, string ColumnName)>>(StringComparer.Ordinal);
    foreach (System.Data.DataRow r in table.Rows)
    {
      if (!string.Equals(Convert.ToString(r["UNIQUENESS"], CultureInfo.InvariantCulture), "UNIQUE", StringComparison.OrdinalIgnoreCase))
      {
        continue;
      }
      var index = table.Columns.Contains("INDEX_NAME") ? Convert.ToString(r["INDEX_NAME"], CultureInfo.InvariantCulture) ?? string.Empty : string.Empty;
      if (!applicable.TryGetValue(index, out var cols))
      {
        cols = new List<(int, string)>();
        applicable[index] = cols;
      }
      if (hasColumns && r["COLUMNS"] is not DBNull)
      {
        // For example, "A, B" becomes positions 1 and 2 for A and B; empty entries are removed and
        // whitespace is trimmed.
        var names = (Convert.ToString(r["COLUMNS"], CultureInfo.InvariantCulture) ?? string.Empty)
          .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        for (int i = 0; i < names.Length; i++)
        {
          cols.Add((i + 1, names[i]));
        }
      }
      else if (hasColumn && r["COLUMN_NAME"] is not DBNull)
      {
        // Without a COLUMN_POSITION value, the column's row order within its index is used as the
        // position.
        var position = table.Columns.Contains("COLUMN_POSITION") && r["COLUMN_POSITION"] is not DBNull ? Convert.ToInt32(r["COLUMN_POSITION"], CultureInfo.InvariantCulture) : cols.Count + 1;
        cols.Add((position, Convert.ToString(r["COLUMN_NAME"], CultureInfo.InvariantCulture) ?? string.Empty));
      }
    }

    foreach (var (index, cols) in applicable)
    {
      if (cols.Count > 0)
      {
        // An empty index name is stored as a null name, and indexes that collected no columns are
        // left out.
        sets.Add(new UniqueKeySet(index.Length == 0 ? null : index,
                                  cols.OrderBy(c => c.Position).Select(c => c.ColumnName).ToList()));
      }
    }
    return sets;
  }

  /// <summary>
  /// Upper-casing both parts makes owner and table lookups case-insensitive across every per-table
  /// dictionary.
  /// </summary>
  private static string Key(string owner, string table) => owner.ToUpperInvariant() + "." + table.ToUpperInvariant();

  /// <summary>
  /// A null column list becomes empty, and columns are ordered by Position.
  /// </summary>
  private static ErdIndex ToErdIndex(TableIndexInfo i)
    => new(i.Owner, i.Name, i.IndexType, i.IsUnique,
           (i.Columns ?? Array.Empty<TableIndexColumn>())
             .OrderBy(c => c.Position)
             .Select(c => new ErdIndexColumn(c.ColumnName, c.Expression, c.Descending))
             .ToList(),
           i.ConstraintName);

  /// <summary>
  /// The status is trimmed and compared case-insensitively: ENABLED gives true, DISABLED gives
  /// false, and null or any other text gives null.
  /// </summary>
  private static bool? EnabledOf(string? status)
  {
    if (status is null)
    {
      return null;
    }
    var s = status.Trim();
    if (string.Equals(s, "ENABLED", StringComparison.OrdinalIgnoreCase))
    {
      return true;
    }
    if (string.Equals(s, "DISABLED", StringComparison.OrdinalIgnoreCase))
    {
      return false;
    }
    return null;
  }
}
