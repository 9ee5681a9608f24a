/*
 * Supplies fixed inputs for the diagram tests: a PL/SQL package body, the parsed object the parser
 * would produce for it, and catalog rows (columns, primary keys, foreign keys) for HR.DEPT, HR.EMP
 * and HR.PAYROLL. The static tuple arrays are the single source; KeyInfos, ColumnInfos,
 * ForeignKeyRows and DbColumns reshape them into the model types each consumer takes. CatalogRows
 * answers repository and foreign-key reader calls from the same arrays, and NoErrors classifies
 * every error code as Unknown. Every lookup indexes PrimaryKeys directly, so any table outside the
 * three throws.
 */
using System.Data;
using MelraFen.Abstractions;
using MelraFen.Core.Connection;
using MelraFen.Core.Diagnostics;
using MelraFen.Core.Models;
using MelraFen.Core.ObjectParser;
using MelraFen.Core.SqlAnalysis;
using SqlColumn = MelraFen.Core.SqlAnalysis.ColumnInfo;

namespace MelraFen.Tests.Diagrams;

/// <summary>
/// Input the diagram tests build: catalog rows of three related tables (HR.DEPT ← HR.EMP ← HR.PAYROLL)
/// and a small PL/SQL package that reads and writes them.
/// </summary>
internal static class DiagramsInput
{
    public const string PackageSource = """
        CREATE OR REPLACE PACKAGE BODY PKG_PAY AS
          PROCEDURE RAISE_SALARY(p_dept IN NUMBER, p_pct IN NUMBER) IS
            v_count NUMBER;
            v_name  VARCHAR2(60);
          BEGIN
            SELECT DEPT_NAME INTO v_name FROM DEPT WHERE DEPT_ID = p_dept;
            SELECT COUNT(*) INTO v_count FROM EMP WHERE DEPT_ID = p_dept;
            IF v_count > 0 THEN
              UPDATE EMP SET SALARY = SALARY * (1 + p_pct / 100) WHERE DEPT_ID = p_dept;
              LOG_RUN(p_dept);
            ELSE
              RAISE NO_DATA_FOUND;
            END IF;
            FOR r IN (SELECT EMP_ID, SALARY FROM EMP WHERE DEPT_ID = p_dept) LOOP
              INSERT INTO PAYROLL (EMP_ID, AMOUNT) VALUES (r.EMP_ID, r.SALARY);
            END LOOP;
            AUDIT_PKG.WRITE('RAISE_SALARY');
            COMMIT;
          EXCEPTION
            WHEN OTHERS THEN
              ROLLBACK;
              RAISE;
          END RAISE_SALARY;

          PROCEDURE LOG_RUN(p_dept IN NUMBER) IS
          BEGIN
            INSERT INTO PAYROLL (EMP_ID, AMOUNT) SELECT EMP_ID, 0 FROM EMP WHERE DEPT_ID = p_dept;
          END LOG_RUN;
        END PKG_PAY;
        """;

    /// <summary>What the PL/SQL parser reports for <see cref="PackageSource"/>.</summary>
    public static PlSqlObject Package()
    {
        TableAccess Access(string table, TableAccessType type, int line) => new() { TableName = table, AccessType = type, LineNumber = line };
        // RAISE_SALARY reads DEPT and EMP, updates EMP and inserts into PAYROLL. Its calls are the
        // unqualified LOG_RUN in the same package and the qualified AUDIT_PKG.WRITE.
        var raise = new PlSqlMember
        {
            Name = "RAISE_SALARY", IsPublic = true, LineNumber = 2,
            Parameters = { new PlSqlParameter { Name = "P_DEPT", DataType = "NUMBER" }, new PlSqlParameter { Name = "P_PCT", DataType = "NUMBER" } },
            TableAccesses =
            {
                Access("DEPT", TableAccessType.Select, 6), Access("EMP", TableAccessType.Select, 7),
                Access("EMP", TableAccessType.Update, 9), Access("PAYROLL", TableAccessType.Insert, 15),
            },
            ProcedureCalls = { new ProcedureCall { ProcedureName = "LOG_RUN", LineNumber = 10 }, new ProcedureCall { PackageName = "AUDIT_PKG", ProcedureName = "WRITE", LineNumber = 17 } },
        };
        var log = new PlSqlMember
        {
            Name = "LOG_RUN", IsPublic = false, LineNumber = 25,
            Parameters = { new PlSqlParameter { Name = "P_DEPT", DataType = "NUMBER" } },
            TableAccesses = { Access("PAYROLL", TableAccessType.Insert, 27), Access("EMP", TableAccessType.Select, 27) },
        };
        // Package-level accesses are RAISE_SALARY's followed by LOG_RUN's. Calls come only from
        // RAISE_SALARY, since LOG_RUN has none, and the parameters repeat RAISE_SALARY's.
        return new PlSqlObject
        {
            Type = PlSqlObjectType.PackageBody, Owner = "HR", Name = "PKG_PAY", SourceCode = PackageSource,
            Members = { raise, log },
            Parameters = { new PlSqlParameter { Name = "P_DEPT", DataType = "NUMBER" }, new PlSqlParameter { Name = "P_PCT", DataType = "NUMBER" } },
            TableAccesses = raise.TableAccesses.Concat(log.TableAccesses).ToList(),
            ProcedureCalls = raise.ProcedureCalls.ToList(),
        };
    }

    /// <summary>Catalog rows: (table, column, type, nullable, position).</summary>
    public static readonly (string Table, string Column, string Type, bool Nullable, int Position)[] Columns =
    {
        ("DEPT", "DEPT_ID", "NUMBER", false, 1), ("DEPT", "DEPT_NAME", "VARCHAR2", false, 2),
        ("EMP", "EMP_ID", "NUMBER", false, 1), ("EMP", "DEPT_ID", "NUMBER", false, 2), ("EMP", "SALARY", "NUMBER", true, 3),
        ("PAYROLL", "PAY_ID", "NUMBER", false, 1), ("PAYROLL", "EMP_ID", "NUMBER", false, 2), ("PAYROLL", "AMOUNT", "NUMBER", true, 3),
    };

    /// <summary>
    /// One key column per table; lookups by table name index this directly.
    /// </summary>
    public static readonly Dictionary<string, string> PrimaryKeys = new() { ["DEPT"] = "DEPT_ID", ["EMP"] = "EMP_ID", ["PAYROLL"] = "PAY_ID" };

    /// <summary>Foreign keys: (name, child, column, parent, parent column).</summary>
    public static readonly (string Name, string Child, string Column, string Parent, string ParentColumn)[] ForeignKeys =
    {
        ("EMP_DEPT_FK", "EMP", "DEPT_ID", "DEPT", "DEPT_ID"),
        ("PAYROLL_EMP_FK", "PAYROLL", "EMP_ID", "EMP", "EMP_ID"),
    };

    /// <summary>
    /// One key record per table, keyed case-insensitively. EMP gets DEPT_ID→DEPT, PAYROLL gets
    /// EMP_ID→EMP, and DEPT has no foreign key columns.
    /// </summary>
    public static Dictionary<string, TableKeyInfo> KeyInfos() => PrimaryKeys.Keys.ToDictionary(t => t, t => new TableKeyInfo
    {
        TableName = t,
        PkColumns = { PrimaryKeys[t] },
        FkColumns = ForeignKeys.Where(f => f.Child == t).Select(f => new FkInfo { Column = f.Column, RefTable = f.Parent }).ToList(),
        Source = KeySource.Constraint,
    }, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Groups column rows by table. When no foreign key matches, FirstOrDefault on the tuple array
    /// returns the default tuple whose Parent is null, which becomes an empty string, e.g.
    /// EMP.DEPT_ID refers to "DEPT" but EMP.SALARY to "".
    /// </summary>
    public static Dictionary<string, List<SqlColumn>> ColumnInfos() => Columns.GroupBy(c => c.Table).ToDictionary(
        g => g.Key,
        g => g.Select(c => new SqlColumn
        {
            Name = c.Column, DataType = c.Type, Nullable = c.Nullable, IsPk = PrimaryKeys[c.Table] == c.Column,
            FkRefTable = ForeignKeys.FirstOrDefault(f => f.Child == c.Table && f.Column == c.Column).Parent ?? string.Empty,
        }).ToList(),
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Each key is in schema HR with a single column pair at position 1, no-action delete and
    /// update rules, and the enabled state; a new list is built on every call.
    /// </summary>
    public static IReadOnlyList<ForeignKeyInfo> ForeignKeyRows() => ForeignKeys.Select(f => new ForeignKeyInfo(
        f.Name, new ObjectName("HR", f.Child), new ObjectName("HR", f.Parent),
        new[] { new ForeignKeyColumnPair(f.Column, f.ParentColumn, 1) },
        FkDeleteRule.NoAction, FkUpdateRule.NoAction, FkConstraintState.Enabled)).ToList();

    /// <summary>
    /// Only NUMBER columns get 10, and only VARCHAR2 columns get 60 and "B", in the positional
    /// slots shown; every other slot is null.
    /// </summary>
    public static IReadOnlyList<DbColumnInfo> DbColumns(string table) => Columns.Where(c => c.Table == table)
        .Select(c => new DbColumnInfo(c.Column, c.Type, c.Position, c.Nullable, null, c.Type == "NUMBER" ? 10 : null, null, null,
            c.Type == "VARCHAR2" ? 60 : null, c.Type == "VARCHAR2" ? "B" : null))
        .ToList();
}

/// <summary>The catalog reads the ERD loader makes, answered from <see cref="DiagramsInput"/>'s rows.</summary>
internal sealed class CatalogRows : IObjectRepository, IForeignKeyReader
{
    /// <summary>
    /// Every row is in HR, so asking for HR returns both keys and any other schema returns none.
    /// </summary>
    public Task<QueryOutcome<IReadOnlyList<ForeignKeyInfo>>> GetForeignKeysForSchemaAsync(string schema, CancellationToken ct = default)
        => Task.FromResult(QueryOutcome<IReadOnlyList<ForeignKeyInfo>>.Ok(
            DiagramsInput.ForeignKeyRows().Where(f => f.FromTable.Schema == schema || f.ToTable.Schema == schema).ToList()));

    /// <summary>
    /// Keeps keys whose child table equals the requested name, e.g. HR.EMP yields only EMP_DEPT_FK.
    /// </summary>
    public Task<QueryOutcome<IReadOnlyList<ForeignKeyInfo>>> GetOutgoingForeignKeysAsync(ObjectName table, CancellationToken ct = default)
        => Task.FromResult(QueryOutcome<IReadOnlyList<ForeignKeyInfo>>.Ok(DiagramsInput.ForeignKeyRows().Where(f => f.FromTable == table).ToList()));

    /// <summary>
    /// Keeps keys whose parent table equals the requested name, e.g. HR.EMP yields only
    /// PAYROLL_EMP_FK.
    /// </summary>
    public Task<QueryOutcome<IReadOnlyList<ForeignKeyInfo>>> GetIncomingForeignKeysAsync(ObjectName table, CancellationToken ct = default)
        => Task.FromResult(QueryOutcome<IReadOnlyList<ForeignKeyInfo>>.Ok(DiagramsInput.ForeignKeyRows().Where(f => f.ToTable == table).ToList()));

    /// <summary>
    /// Matches on table name alone and ignores the owner, so a null or unknown name yields an empty
    /// list.
    /// </summary>
    public Task<List<MelraFen.Core.Models.ColumnInfo>> GetColumnsAsync(string? tableName, string? owner = null, CancellationToken ct = default)
        => Task.FromResult(DiagramsInput.Columns.Where(c => c.Table == tableName).Select(c => new MelraFen.Core.Models.ColumnInfo
        {
            ColumnName = c.Column, DataType = c.Type, Nullable = c.Nullable, ColumnId = c.Position,
            DataLength = c.Type == "VARCHAR2" ? 60 : null, DataPrecision = c.Type == "NUMBER" ? 10 : null,
        }).ToList());

    /// <summary>
    /// A null or unlisted table throws rather than returning an empty list.
    /// </summary>
    public Task<List<string>> GetPrimaryKeyColumnsAsync(string? tableName, string? owner = null, CancellationToken ct = default)
        => Task.FromResult(new List<string> { DiagramsInput.PrimaryKeys[tableName!] });

    /// <summary>
    /// Only the key column gets a comment, e.g. DEPT_ID reads "DEPT key".
    /// </summary>
    public Task<Dictionary<string, string>> GetColumnCommentsAsync(string? tableName, string? owner = null, CancellationToken ct = default)
        => Task.FromResult(new Dictionary<string, string> { [DiagramsInput.PrimaryKeys[tableName!]] = tableName + " key" });

    public Task<DataTable> GetIndexesAsync(string? tableName, string? owner = null, CancellationToken ct = default)
    {
        // Returns a single unique index row named after the table, e.g. EMP_PK on EMP_ID.
        var t = new DataTable();
        t.Columns.Add("INDEX_NAME"); t.Columns.Add("UNIQUENESS"); t.Columns.Add("COLUMN_NAME");
        t.Rows.Add(tableName + "_PK", "UNIQUE", DiagramsInput.PrimaryKeys[tableName!]);
        return Task.FromResult(t);
    }

    /// <summary>
    /// These members and the others below throw NotSupportedException, so a call to any of them
    /// fails the test.
    /// </summary>
    public Task<List<OracleObject>> GetObjectsAsync(OracleObjectType type, string? owner = null, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<string> GetDdlAsync(OracleObjectType type, string name, string? owner = null, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<DataTable> GetTriggersAsync(string? tableName, string? owner = null, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<DataTable> GetMetaAsync(OracleObjectType type, string name, string? owner = null, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<List<string>> GetSchemasAsync(CancellationToken ct = default) => throw new NotSupportedException();
    public Task<List<SchemaEntry>> GetSchemaEntriesAsync(CancellationToken ct = default) => throw new NotSupportedException();
    public Task<ObjectSummary> GetObjectSummaryAsync(OracleObjectType type, string name, string? owner = null, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<DataTable> GetCompileErrorsAsync(string name, OracleObjectType type, string? owner = null, CancellationToken ct = default) => throw new NotSupportedException();
}

/// <summary>Error numbers as Oracle's dictionary reads would report them.</summary>
internal sealed class NoErrors : IDbErrorClassifier
{
    /// <summary>
    /// Every code, null included, maps to Unknown.
    /// </summary>
    public DbFailureKind Classify(int? errorCode) => DbFailureKind.Unknown;
}
