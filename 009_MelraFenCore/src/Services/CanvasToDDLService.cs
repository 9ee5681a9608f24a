/*
 * Turns an entity-relationship design into Oracle DDL text without touching a database.
 * ParseAndGenerateAsync reads a JSON array of tables into read-only ErdTable records, filling gaps
 * with defaults, and passes them to GenerateDdl. GenerateDdl runs each identifier through
 * SqlIdentifierGuard and checks each data type and default against two anchored patterns before
 * writing it into a script. For each table, in input order, it emits one CREATE TABLE script
 * followed by one ALTER TABLE script per foreign key. It returns those scripts together with the
 * input tables.
 */
using System.Collections.ObjectModel;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using MelraFen.Core.Security;

namespace MelraFen.Core.Services;

/// <summary>
/// CanvasToDDLService: ERD JSON → CREATE TABLE DDL 변환기.
///
/// [입력 형식: ERD JSON — 테이블 배열]
/// [
///   {
///     "name": "CUSTOMERS",
///     "columns": [
///       {"name":"ID","dataType":"NUMBER","primaryKey":true,  "nullable":false},
///       {"name":"NAME","dataType":"VARCHAR2(200)","primaryKey":false,"nullable":true,"default":null}
///     ],
///     "foreignKeys": [
///       {"constraintName":"FK_ORDERS_CUST","column":"CUSTOMER_ID","refTable":"CUSTOMERS","refColumn":"ID"}
///     ]
///   }
/// ]
/// </summary>
public class CanvasToDDLService : ICanvasToDDLService
{
    /// <summary>
    /// Accepts a type name of one or two words, an optional size or precision in parentheses, and
    /// an optional time-zone or interval suffix; \z allows nothing after that. Traced: 'INTERVAL
    /// DAY(2) TO SECOND(6)' matches INTERVAL, then ' DAY', then '(2)', then ' TO SECOND(6)'.
    /// 'NUMBER(10,2); X' fails at the semicolon. Case is ignored, so 'varchar2(50)' passes and is
    /// written exactly as typed.
    /// </summary>
    private static readonly Regex DataTypePattern = new(
        @"^[A-Z][A-Z0-9_]*(?: [A-Z][A-Z0-9_]*)?" +                        // INTERVAL [YEAR] [TO MONTH], JSON …
        @"(?: ?\((?:\d+|\*)(?: ?, ?-?\d+)?(?: (?:CHAR|BYTE))?\))?" +      // (10,2) · (100 CHAR) · (*) · (-6)
        @"(?: (?:WITH(?: LOCAL)? TIME ZONE|TO MONTH|TO SECOND(?: ?\(\d+\))?))?\z", // TIMESTAMP(6) WITH TIME ZONE · DAY TO SECOND(6)
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// A default must be exactly one numeric literal (such as -1.5e3, .5 or 10.), one single-quoted
    /// string with its inner quotes doubled, or one of the listed keywords in any case. For example
    /// 'O''Brien' passes, while 'O'Brien' fails at B.
    /// </summary>
    private static readonly Regex DefaultLiteralPattern = new(
        @"^(?:[+-]?(?:\d+(?:\.\d*)?|\.\d+)(?:[eE][+-]?\d+)?|'(?:[^']|'')*'|NULL|SYSDATE|SYSTIMESTAMP|CURRENT_TIMESTAMP|USER)\z",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public CanvasDdlResult GenerateDdl(string owner, IReadOnlyList<ErdTable> tables)
    {
        SqlIdentifierGuard.Validate(owner);

        List<string> scripts = new();

        foreach (ErdTable table in tables)
        {
            SqlIdentifierGuard.Validate(table.Name);
            StringBuilder sb = new();

            sb.AppendLine($"CREATE TABLE \"{owner.ToUpper()}\".\"{table.Name}\" (");

            List<string> columnDefs = new();
            // Primary-key columns are collected in declaration order, so a composite key on ID and
            // LINE_NO becomes PRIMARY KEY ("ID", "LINE_NO") in a constraint named PK_ plus the
            // table name, appended after the columns.
            List<string> pkCols = table.Columns.Where(c => c.PrimaryKey).Select(c => $"\"{c.Name}\"").ToList();

            foreach (ErdColumn col in table.Columns)
            {
                SqlIdentifierGuard.Validate(col.Name);
                // Both checks run before the column is written, so one bad column aborts the whole
                // call with an ArgumentException and no scripts are returned.
                if (!DataTypePattern.IsMatch(col.DataType))
                    throw new ArgumentException($"컬럼 {col.Name} 의 자료형을 쓸 수 없습니다: [{col.DataType}] — 예: NUMBER(10,2) · VARCHAR2(100 CHAR) · TIMESTAMP(6) WITH TIME ZONE");
                if (col.Default is not null && !DefaultLiteralPattern.IsMatch(col.Default))
                    throw new ArgumentException($"컬럼 {col.Name} 의 기본값을 쓸 수 없습니다: [{col.Default}] — 숫자 · 작은따옴표 문자열('' 로 따옴표 표기) · NULL · SYSDATE · SYSTIMESTAMP · CURRENT_TIMESTAMP · USER 만 됩니다");
                string nullability = col.Nullable ? "NULL" : "NOT NULL";
                // A null default adds nothing; otherwise the literal goes in verbatim, giving for
                // example "NAME" VARCHAR2(200) DEFAULT 'N/A' NULL.
                string defaultClause = col.Default is not null ? $" DEFAULT {col.Default}" : "";
                columnDefs.Add($"    \"{col.Name}\" {col.DataType}{defaultClause} {nullability}");
            }

            if (pkCols.Count > 0)
                columnDefs.Add($"    CONSTRAINT \"PK_{table.Name}\" PRIMARY KEY ({string.Join(", ", pkCols)})");

            // Joining with a comma and newline leaves no comma after the last definition, before
            // the closing parenthesis.
            sb.Append(string.Join(",\n", columnDefs));
            sb.AppendLine();
            sb.Append(");");

            scripts.Add(sb.ToString());

            // FK ALTER TABLE (테이블별로 별도 ALTER)
            foreach (ErdForeignKey fk in table.ForeignKeys)
            {
                SqlIdentifierGuard.Validate(fk.ConstraintName);
                SqlIdentifierGuard.Validate(fk.Column);
                SqlIdentifierGuard.Validate(fk.RefTable);
                SqlIdentifierGuard.Validate(fk.RefColumn);
                StringBuilder fkSb = new();
                fkSb.AppendLine($"ALTER TABLE \"{owner.ToUpper()}\".\"{table.Name}\"");
                fkSb.AppendLine($"ADD CONSTRAINT \"{fk.ConstraintName}\"");
                fkSb.AppendLine($"FOREIGN KEY (\"{fk.Column}\") REFERENCES \"{owner.ToUpper()}\".\"{fk.RefTable}\" (\"{fk.RefColumn}\");");
                // Each foreign key becomes its own script, placed right after its table's CREATE
                // TABLE; TrimEnd drops the newline left by the last AppendLine.
                scripts.Add(fkSb.ToString().TrimEnd());
            }
        }

        return new CanvasDdlResult(tables, scripts.AsReadOnly());
    }

    public Task<CanvasDdlResult> ParseAndGenerateAsync(
        string owner,
        string erdJson,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        // JSON 파싱 (내부 DTO로 역직렬화)
        JsonSerializerOptions opts = new() { PropertyNameCaseInsensitive = true };
        // Property names match case-insensitively, so primaryKey and PRIMARYKEY both fill
        // PrimaryKey; a JSON body of null throws here.
        List<JsonErdTable>? rawTables = JsonSerializer.Deserialize<List<JsonErdTable>>(erdJson, opts)
            ?? throw new InvalidOperationException("ERD JSON 파싱 결과가 null입니다.");

        // Missing table, column or foreign-key names throw while ToList forces the projection.
        // Missing column or foreign-key arrays become empty lists, and a missing data type becomes
        // VARCHAR2(255).
        ReadOnlyCollection<ErdTable> tables = rawTables
            .Select(jt => new ErdTable(
                jt.Name ?? throw new InvalidOperationException("테이블 이름이 없습니다."),
                (jt.Columns ?? new List<JsonErdColumn>())
                    .Select(jc => new ErdColumn(
                        jc.Name ?? throw new InvalidOperationException("컬럼 이름이 없습니다."),
                        jc.DataType ?? "VARCHAR2(255)",
                        jc.PrimaryKey,
                        jc.Nullable,
                        jc.Default))
                    .ToList().AsReadOnly(),
                (jt.ForeignKeys ?? new List<JsonErdForeignKey>())
                    .Select(jf => new ErdForeignKey(
                        jf.ConstraintName ?? throw new InvalidOperationException("FK 제약조건 이름이 없습니다."),
                        jf.Column ?? throw new InvalidOperationException("FK 컬럼 이름이 없습니다."),
                        jf.RefTable ?? throw new InvalidOperationException("FK 참조 테이블이 없습니다."),
                        jf.RefColumn ?? throw new InvalidOperationException("FK 참조 컬럼이 없습니다.")))
                    .ToList().AsReadOnly()))
            .ToList().AsReadOnly();

        return Task.FromResult(GenerateDdl(owner, tables));
    }

    // ─── JSON DTO (파서 내부용) ───
    private sealed class JsonErdTable
    {
        public string? Name { get; set; }
        public List<JsonErdColumn>? Columns { get; set; }
        public List<JsonErdForeignKey>? ForeignKeys { get; set; }
    }
    private sealed class JsonErdColumn
    {
        public string? Name { get; set; }
        public string? DataType { get; set; }
        public bool PrimaryKey { get; set; }
        /// <summary>
        /// Defaults to true, so a column whose JSON omits nullable is written as NULL rather than
        /// NOT NULL; an omitted primaryKey stays false.
        /// </summary>
        public bool Nullable { get; set; } = true;
        public string? Default { get; set; }
    }
    private sealed class JsonErdForeignKey
    {
        public string? ConstraintName { get; set; }
        public string? Column { get; set; }
        public string? RefTable { get; set; }
        public string? RefColumn { get; set; }
    }
}
