/*
 * Turns a TableDiffResult into an ordered list of AlterStatement records, each pairing SQL text
 * with a risk level, a reason and a statement kind. Build emits them in a fixed sequence: primary
 * key drop, column renames, one combined ADD, per-column MODIFY statements, column drops, primary
 * key add, comments, and last the table rename. Most risk levels come from
 * TableAlterRiskAdvisor.Judge for a RiskCase and a few are fixed; the combined ADD takes the worst
 * case across its columns through Worse and the Severity ranking. DropIndexDdl and CreateIndexDdl
 * build standalone index DDL from a SnapshotIndex.
 */
using MelraFen.Core.Security;

namespace MelraFen.Core.SqlBuilder;

public sealed record AlterStatement(
    string Sql,
    AlterRisk Risk,
    string RiskReason,
    StatementKind Kind);

/// <summary>
/// <see cref="TableDiffResult"/> 로부터 ALTER TABLE 문 목록을 만든다.
/// 순서: PK 제약 삭제 → 컬럼 이름 변경 → 컬럼 추가 → 컬럼 수정 → 컬럼 삭제
/// → PK 제약 추가 → 주석 → 테이블 이름 변경. 각 문에는 위험도와 그 이유가 붙는다.
/// </summary>
public static class OracleAlterTableBuilder
{
    /// <summary>
    /// Ranks risk levels for Worse; Unknown ranks above Caution and below Destructive.
    /// </summary>
    private static readonly Dictionary<AlterRisk, int> Severity = new()
    {
        [AlterRisk.Safe] = 0,
        [AlterRisk.Caution] = 1,
        [AlterRisk.Unknown] = 2,
        [AlterRisk.Destructive] = 3,
        [AlterRisk.WillFail] = 4,
    };

    public static IReadOnlyList<AlterStatement> Build(TableDiffResult diff)
    {
        ArgumentNullException.ThrowIfNull(diff);

        // A rejected or unchanged diff yields an empty list; past this check Before is
        // dereferenced with the null-forgiving operator, so Build expects it to be set.
        if (diff.IsRejected || !diff.HasAnyChange)
            return Array.Empty<AlterStatement>();

        var list = new List<AlterStatement>();
        // Every statement targets the old owner and table name, which is why the table rename
        // comes last; renaming earlier would leave the following statements pointing at a name
        // that no longer exists.
        var target = OracleIdentifierQuoter.QuoteQualified(diff.Before!.Owner, diff.Before.TableName);

        // Both the changed flag and a constraint name are needed; KEEP INDEX leaves the supporting
        // index in place, and the case becomes PkDropWithChildFk when the table had child foreign
        // keys.
        if (diff.PkChanged && diff.PkConstraintNameToDrop is { } dropName)
        {
            var consequences = diff.Before.ChildFks.Count > 0 ? RiskCase.PkDropWithChildFk : RiskCase.DropConstraint;
            var judgement = TableAlterRiskAdvisor.Judge(consequences);
            list.Add(new AlterStatement(
                $"ALTER TABLE {target} DROP CONSTRAINT {OracleIdentifierQuoter.Quote(dropName)} KEEP INDEX",
                judgement.Risk,
                judgement.Reason,
                StatementKind.DropConstraint));
        }

        // Renames run before any MODIFY or comment because those later statements refer to columns
        // by NewName.
        foreach (var change in diff.ColumnChanges.Where(c => c.Kind == ColumnChangeKind.Rename))
        {
            list.Add(new AlterStatement(
                $"ALTER TABLE {target} RENAME COLUMN {OracleIdentifierQuoter.Quote(change.OriginalName)} TO {OracleIdentifierQuoter.Quote(change.NewName)}",
                AlterRisk.Safe,
                string.Empty,
                StatementKind.RenameColumn));
        }

        // All added columns share one ADD (...) statement whose risk is the most severe among
        // them, starting from Safe with no reason; adding one nullable column and one NOT NULL
        // column without a default gives it the MandatoryAddNoDefault judgement if that ranks
        // above Safe.
        var adds = diff.ColumnChanges.Where(c => c.Kind == ColumnChangeKind.Add).ToList();
        if (adds.Count > 0)
        {
            var parts = new List<string>();
            var worst = (Risk: AlterRisk.Safe, Reason: string.Empty);
            foreach (var c in adds)
            {
                var column = c.After!;
                var typeSpec = OracleTypeSpec.FormatForEdit(column, null);
                var defaultClause = string.IsNullOrWhiteSpace(column.DefaultExpr)
                    ? string.Empty : " DEFAULT " + column.DefaultExpr;
                var notNull = column.NotNull ? " NOT NULL" : string.Empty;
                parts.Add($"{OracleIdentifierQuoter.Quote(column.Name)} {typeSpec}{defaultClause}{notNull}");

                if (column.NotNull && string.IsNullOrWhiteSpace(column.DefaultExpr))
                {
                    var probe = TableAlterRiskAdvisor.Judge(RiskCase.MandatoryAddNoDefault);
                    worst = Worse(worst, probe);
                }
            }

            list.Add(new AlterStatement(
                $"ALTER TABLE {target} ADD ({string.Join(", ", parts)})",
                worst.Risk,
                worst.Reason,
                StatementKind.AddColumn));
        }

        // Renamed columns pass through here too, so a column both renamed and retyped gets both
        // statements; type, nullability and default changes each become a separate MODIFY so each
        // carries its own risk.
        foreach (var c in diff.ColumnChanges.Where(
                     x => x.Kind is ColumnChangeKind.Rename or ColumnChangeKind.Modify))
        {
            if (c.Before is null || c.After is null) continue;
            var quotedName = OracleIdentifierQuoter.Quote(c.NewName);

            if (c.TypeOrLengthChanged)
            {
                var typeSpec = OracleTypeSpec.FormatForEdit(c.After, c.Before);
                var kind = OracleTypeSpec.ClassifyChange(c.Before, c.After);
                // The same base type picks a length case and a different type picks a type-change
                // case, with ClassifyChange deciding widening; VARCHAR2 length 20 edited to 10
                // classifies as Narrowing and maps to LengthShrink.
                var reason = string.Equals(c.Before.DataType, c.After.DataType, StringComparison.OrdinalIgnoreCase)
                    ? kind == OracleTypeSpec.TypeChangeKind.Widening
                        ? RiskCase.LengthWiden
                        : RiskCase.LengthShrink
                    : kind == OracleTypeSpec.TypeChangeKind.Widening
                        ? RiskCase.TypeChangeWidening
                        : RiskCase.TypeChangeNarrowOrIncompatible;
                var judgement = TableAlterRiskAdvisor.Judge(reason);
                list.Add(new AlterStatement(
                    $"ALTER TABLE {target} MODIFY ({quotedName} {typeSpec})",
                    judgement.Risk,
                    judgement.Reason,
                    StatementKind.ModifyColumn));
            }

            if (c.NullabilityChanged)
            {
                var clause = c.After.NotNull ? "NOT NULL" : "NULL";
                // Relaxing to NULL is Safe with no reason; only adding NOT NULL consults the
                // advisor.
                var nullFallback = c.After.NotNull
                    ? TableAlterRiskAdvisor.Judge(RiskCase.NotNullAdd)
                    : new RiskJudgement(AlterRisk.Safe, string.Empty);
                list.Add(new AlterStatement(
                    $"ALTER TABLE {target} MODIFY ({quotedName} {clause})",
                    nullFallback.Risk,
                    nullFallback.Reason,
                    StatementKind.ModifyColumn));
            }

            if (c.DefaultChanged)
            {
                // A blank default is written as DEFAULT NULL so the existing default is cleared.
                var defaultClause = string.IsNullOrWhiteSpace(c.After.DefaultExpr)
                    ? "DEFAULT NULL" : "DEFAULT " + c.After.DefaultExpr;
                list.Add(new AlterStatement(
                    $"ALTER TABLE {target} MODIFY ({quotedName} {defaultClause})",
                    AlterRisk.Safe,
                    string.Empty,
                    StatementKind.ModifyColumn));
            }
        }

        foreach (var c in diff.ColumnChanges.Where(x => x.Kind == ColumnChangeKind.Drop))
        {
            var dropDrop = TableAlterRiskAdvisor.Judge(RiskCase.DropColumn);
            list.Add(new AlterStatement(
                $"ALTER TABLE {target} DROP COLUMN {OracleIdentifierQuoter.Quote(c.OriginalName)}",
                dropDrop.Risk,
                dropDrop.Reason,
                StatementKind.DropColumn));
        }

        // The key is added after the column changes so it can name renamed or added columns;
        // without new key columns or a constraint name nothing is emitted.
        if (diff.PkChanged && diff.NewPkColumns.Count > 0 && diff.PkConstraintNameToAdd is { } addName)
        {
            var columns = string.Join(", ", diff.NewPkColumns.Select(OracleIdentifierQuoter.Quote));
            list.Add(new AlterStatement(
                $"ALTER TABLE {target} ADD CONSTRAINT {OracleIdentifierQuoter.Quote(addName)} PRIMARY KEY ({columns})",
                AlterRisk.Caution,
                "새 제약이 데이터와 맞지 않으면 실패합니다 (ORA-02437).",
                StatementKind.AddConstraint));
        }

        if (diff.TableCommentChanged)
        {
            list.Add(new AlterStatement(
                $"COMMENT ON TABLE {target} IS {SqlLiteral.QuoteComment(diff.NewTableComment)}",
                AlterRisk.Safe,
                string.Empty,
                StatementKind.CommentOnTable));
        }

        // A column without After passes a null comment to QuoteComment.
        foreach (var c in diff.ColumnChanges.Where(x => x.CommentChanged))
        {
            list.Add(new AlterStatement(
                $"COMMENT ON COLUMN {target}.{OracleIdentifierQuoter.Quote(c.NewName)} IS {SqlLiteral.QuoteComment(c.After?.Comment)}",
                AlterRisk.Safe,
                string.Empty,
                StatementKind.CommentOnColumn));
        }

        if (diff.TableRenamed)
        {
            var renameCase = TableAlterRiskAdvisor.Judge(RiskCase.RenameTableName);
            list.Add(new AlterStatement(
                $"ALTER TABLE {target} RENAME TO {OracleIdentifierQuoter.Quote(diff.NewTableName!)}",
                renameCase.Risk,
                renameCase.Reason,
                StatementKind.RenameTable));
        }

        return list;
    }

    public static string DropIndexDdl(SnapshotIndex index)
        => $"DROP INDEX {OracleIdentifierQuoter.QuoteQualified(index.Owner, index.IndexName)}";

    /// <summary>
    /// qualifiedTable is inserted as given, while the index owner, name and columns are quoted
    /// here.
    /// </summary>
    public static string CreateIndexDdl(SnapshotIndex index, string qualifiedTable)
    {
        var unique = index.IsUnique ? "UNIQUE " : string.Empty;
        var cols = string.Join(", ", index.Columns.Select(OracleIdentifierQuoter.Quote));
        return $"CREATE {unique}INDEX {OracleIdentifierQuoter.QuoteQualified(index.Owner, index.IndexName)} ON {qualifiedTable} ({cols})";
    }

    private static (AlterRisk Risk, string Reason) Worse(
        (AlterRisk Risk, string Reason) current,
        RiskJudgement candidate)
    {
        // A candidate replaces the current pair only when strictly more severe, so among equal
        // risks the first reason found is kept.
        if (Severity[candidate.Risk] <= Severity[current.Risk]) return current;
        return (candidate.Risk, candidate.Reason);
    }
}
