/*
 * Checks the Core services behind the tool windows, most of which read the Oracle dictionary
 * through a CannedOracleSession. Each session gets a delegate that picks a reply by looking for a
 * view name or keyword in the SQL, and sometimes in the bind parameters; a null reply stands for a
 * query that fails. The session records every statement and its parameters in Sent. Tests
 * therefore assert both on the returned model and on what was sent, often by position, which pins
 * the order of queries each service issues. The one test that changes CurrentCulture restores it
 * in finally.
 */
using System.Data;
using MelraFen.Core.Grid;
using MelraFen.Core.ObjectParser;
using MelraFen.Core.Services;
using MelraFen.Core.Tuning;

namespace MelraFen.Tests.Core;

/// <summary>
/// Core classes the UI calls for its tools, each checked once through the entry its window uses;
/// services that read the dictionary run on <see cref="CannedOracleSession"/>.
/// </summary>
public class CoreServiceJobTests
{
    [Fact]
    public void PlSql_parser_finds_tables_outgoing_calls_and_dynamic_sql_of_a_package_body()
    {
        const string body = """
            CREATE OR REPLACE PACKAGE BODY hr.emp_pkg AS
              PROCEDURE log_it(p_msg VARCHAR2) IS
              BEGIN
                INSERT INTO audit_log (msg) VALUES (p_msg);
              END log_it;

              PROCEDURE raise_pay(p_id NUMBER) IS
                v_sal NUMBER;
              BEGIN
                -- SELECT * FROM not_a_table
                SELECT salary INTO v_sal FROM employees WHERE employee_id = p_id;
                UPDATE employees SET salary = v_sal * 1.1 WHERE employee_id = p_id;
                log_it('raised from old_pay');
                notify_pkg.send(p_id);
                EXECUTE IMMEDIATE 'DELETE FROM pay_cache WHERE emp_id = :1' USING p_id;
              END raise_pay;
            END emp_pkg;
            """;

        var obj = new PlSqlParser().Parse("EMP_PKG", PlSqlObjectType.PackageBody, body);

        // Table names are upper-cased because the source mixes case. The tuple keeps the access
        // kind and whether the access came from dynamic SQL.
        var accesses = obj.TableAccesses.Select(a => (a.TableName.ToUpperInvariant(), a.AccessType, a.IsDynamic)).ToList();
        // The expected order follows the source. not_a_table appears only inside a comment and
        // must not be reported, while the DELETE inside the EXECUTE IMMEDIATE string is reported
        // as dynamic.
        Assert.Equal(
            [("AUDIT_LOG", TableAccessType.Insert, false), ("EMPLOYEES", TableAccessType.Select, false),
             ("EMPLOYEES", TableAccessType.Update, false), ("PAY_CACHE", TableAccessType.Delete, true)],
            accesses);

        // The call to a member of the same package stays on the member; the object keeps the one leaving it.
        Assert.Equal(["NOTIFY_PKG.SEND"], obj.ProcedureCalls.Select(c => c.FullName.ToUpperInvariant()));
        // Members are listed in source order.
        Assert.Equal(["LOG_IT", "RAISE_PAY"], obj.Members.Select(m => m.Name.ToUpperInvariant()));
        var raisePay = obj.Members[1];
        // Inside the member, the local call to log_it is still recorded; the literal 'raised from
        // old_pay' is text, not a call.
        Assert.Contains(raisePay.ProcedureCalls, c => c.FullName.Equals("log_it", StringComparison.OrdinalIgnoreCase));
        Assert.Contains(raisePay.TableAccesses, a => a.TableName.Equals("pay_cache", StringComparison.OrdinalIgnoreCase));

        // Only the EXECUTE IMMEDIATE counts as dynamic SQL, and its statement is a quoted literal,
        // so IsLiteral is true.
        var dyn = Assert.Single(obj.DynamicSqlAccesses);
        Assert.Equal(DynamicSqlType.ExecuteImmediate, dyn.DynType);
        Assert.True(dyn.IsLiteral);
        Assert.Equal(15, dyn.LineNumber);
    }

    [Fact]
    public async Task Smart_seed_inserts_parents_first_and_points_foreign_keys_at_generated_parent_keys()
    {
        // REGION <- DEPT.REGION_ID, DEPT.CODE <- EMP.DEPT_CODE; AUDIT is unrelated.
        var edges = CannedOracleSession.Table(["TABLE_NAME", "COLUMN_NAME", "R_TABLE", "R_COLUMN"],
            ["DEPT", "REGION_ID", "REGION", "ID"], ["EMP", "DEPT_CODE", "DEPT", "CODE"]);
        var columns = new Dictionary<string, object?[][]>
        {
            ["REGION"] = [["ID", "NUMBER", 22, 10, 0, "N", "NO", "NO"]],
            ["DEPT"] = [["CODE", "VARCHAR2", 10, null, null, "N", "NO", "NO"], ["REGION_ID", "NUMBER", 22, 10, 0, "N", "NO", "NO"]],
            ["EMP"] = [["ID", "NUMBER", 22, 10, 0, "N", "NO", "NO"], ["DEPT_CODE", "VARCHAR2", 10, null, null, "N", "NO", "NO"]],
        };
        var keys = new Dictionary<string, string> { ["REGION"] = "ID", ["DEPT"] = "CODE", ["EMP"] = "ID" };
        // Replies are chosen by the dictionary query: foreign-key edges, the table list, the
        // columns and the primary key. The last two read the bound "tableName" parameter to pick
        // the table.
        var session = new CannedOracleSession((sql, p) =>
            sql.Contains("CONSTRAINT_TYPE = 'R'") ? edges
            : sql.Contains("FROM ALL_TABLES") ? CannedOracleSession.Table(["TABLE_NAME"], ["AUDIT"], ["DEPT"], ["EMP"], ["REGION"])
            : sql.Contains("ALL_TAB_COLS") ? CannedOracleSession.Table(
                ["COLUMN_NAME", "DATA_TYPE", "DATA_LENGTH", "DATA_PRECISION", "DATA_SCALE", "NULLABLE", "VIRTUAL_COLUMN", "IDENTITY_COLUMN"],
                columns[(string)p!["tableName"]])
            : sql.Contains("CONSTRAINT_TYPE = 'P'") ? CannedOracleSession.Table(["COLUMN_NAME"], [keys[(string)p!["tableName"]]])
            : null);

        var result = await new SmartSeedService().GenerateSeedSqlAsync(new SeedConfig("hr", "emp", 2, 0), session);

        // Parents come first: REGION, then DEPT which references it, then EMP which references
        // DEPT. AUDIT has no edge on the path to EMP and is left out.
        Assert.Equal(["REGION", "DEPT", "EMP"], result.TableOrder);
        // Parent keys are generated as 1 and 2. DEPT.CODE is VARCHAR2, so its values are quoted as
        // '1' and '2', and EMP.DEPT_CODE reuses exactly those values, so every foreign key finds
        // its parent row.
        Assert.Equal(
            ["INSERT INTO HR.REGION (ID) VALUES (1)", "INSERT INTO HR.REGION (ID) VALUES (2)",
             "INSERT INTO HR.DEPT (CODE, REGION_ID) VALUES ('1', 1)", "INSERT INTO HR.DEPT (CODE, REGION_ID) VALUES ('2', 2)",
             "INSERT INTO HR.EMP (ID, DEPT_CODE) VALUES (1, '1')", "INSERT INTO HR.EMP (ID, DEPT_CODE) VALUES (2, '2')"],
            result.SqlStatements);
        Assert.Empty(result.Warnings);
        // The lower-case schema "hr" is bound upper-cased in every query.
        Assert.All(session.Sent, s => Assert.Equal("HR", s.Parameters!["owner"]));
    }

    [Fact]
    public async Task Sensitive_shield_finds_luhn_card_numbers_and_emails_by_value_and_skips_other_digits()
    {
        // Three text columns are candidates, and their rows mix formats so that detection has to
        // look at the values.
        var session = new CannedOracleSession((sql, _) =>
            sql.Contains("ALL_TAB_COLUMNS") ? CannedOracleSession.Table(["TABLE_NAME", "COLUMN_NAME", "DATA_TYPE"],
                ["CUSTOMER", "PAY_INFO", "VARCHAR2"], ["CUSTOMER", "CONTACT", "VARCHAR2"], ["CUSTOMER", "REF_NO", "VARCHAR2"])
            : sql.Contains("HR.CUSTOMER") ? CannedOracleSession.Table(["PAY_INFO", "CONTACT", "REF_NO"],
                ["4111 1111 1111 1111", "kim@example.com", "4111111111111112"],
                ["5500-0000-0000-0004", "lee.s@mail.example.kr", "1234567812345678"],
                ["4012888888881881", null, "9999888877776666"])
            : null);

        var result = await new SensitiveShieldService().ScanAsync("hr", session, 20);

        Assert.Equal(1, result.TablesScanned);
        // Every PAY_INFO value passes the Luhn check despite its spaces and dashes. REF_NO holds
        // 16-digit numbers that fail it: for 1234567812345678 the doubled digits sum to 28 and the
        // others to 40, and 68 is not a multiple of 10. CONTACT's null third value does not lower
        // its confidence below 1.0.
        Assert.Equal(
            [("PAY_INFO", DetectedKind.CardNumber, 1.0), ("CONTACT", DetectedKind.Email, 1.0)],
            result.Columns.Select(c => (c.ColumnName, c.Kind, c.Confidence)));
        // The second statement samples the table with the row cap from the call, 20, passed as a
        // bind.
        Assert.Equal(20, session.Sent[1].Parameters!["maxRows"]);
    }

    [Fact]
    public async Task Stat_manager_reads_the_stat_row_and_calls_dbms_stats_with_bound_names()
    {
        var analyzed = new DateTime(2026, 12, 1, 3, 0, 0);
        // "LOCK_TABLE_STATS" is a substring of UNLOCK_TABLE_STATS, so the unlock call gets an
        // empty table, while any other call, including the gather, gets null.
        var session = new CannedOracleSession((sql, _) =>
            sql.Contains("ALL_TAB_STATISTICS") ? CannedOracleSession.Table(
                ["TABLE_NAME", "NUM_ROWS", "BLOCKS", "AVG_ROW_LEN", "LAST_ANALYZED", "STATTYPE_LOCKED"],
                ["EMP", 14m, 5m, null, analyzed, "ALL"])
            : sql.Contains("LOCK_TABLE_STATS") ? new DataTable()
            : null);
        var svc = new StatManagerService();

        var stat = await svc.GetTableStatsAsync("hr", "emp", session);
        await svc.UnlockTableStatsAsync("hr", "emp", session);

        // NUM_ROWS and BLOCKS arrive as decimals and map to 14 and 5. The null AVG_ROW_LEN stays
        // null, and STATTYPE_LOCKED "ALL" gives locked = true.
        Assert.Equal(new TableStatInfo("EMP", 14, 5, null, analyzed, true), stat);
        Assert.All(session.Sent, s =>
        {
            Assert.Equal("HR", s.Parameters!["owner"]);
            Assert.Equal("EMP", s.Parameters!["tableName"]);
        });
        // Owner and table reach DBMS_STATS as binds, not as spliced text.
        Assert.Equal("CALL DBMS_STATS.UNLOCK_TABLE_STATS(:owner, :tableName)", session.Sent[1].Sql);
        // A failed call reaches the window as an error, not as silent success.
        await Assert.ThrowsAsync<InvalidOperationException>(() => svc.GatherTableStatsAsync("hr", "emp", session));
    }

    [Fact]
    public async Task Result_fingerprints_match_for_equal_results_and_differ_otherwise()
    {
        // The SQL text is only a key into this dictionary. "alias" renames the columns and writes
        // the same decimals with other scales (1.0m, 2.00m), "reordered" swaps the rows, and
        // "changed" alters one value.
        var results = new Dictionary<string, DataTable>
        {
            ["base"] = CannedOracleSession.Table(["ID", "NAME"], [1m, "a"], [2m, "b"]),
            ["alias"] = CannedOracleSession.Table(["X", "Y"], [1.0m, "a"], [2.00m, "b"]),
            ["reordered"] = CannedOracleSession.Table(["ID", "NAME"], [2m, "b"], [1m, "a"]),
            ["changed"] = CannedOracleSession.Table(["ID", "NAME"], [1m, "a"], [2m, "c"]),
        };
        var session = new CannedOracleSession((sql, _) => results[sql]);
        var svc = new SqlResultFingerprintService();
        // A local helper, so every run uses the same session and default options.
        async Task<SqlFingerprintResult> Of(string sql) => await svc.ComputeAsync(session, sql, new FingerprintOptions());

        var baseline = await Of("base");
        var alias = await Of("alias");
        var reordered = await Of("reordered");
        var changed = await Of("changed");

        Assert.True(baseline.Succeeded);
        Assert.Equal(2, baseline.RowCount);
        // Alias has the same ordered hash, which shows that column names and decimal scale do not
        // enter the hash.
        Assert.Equal(baseline.OrderedHash, alias.OrderedHash);
        Assert.NotEqual(baseline.OrderedHash, reordered.OrderedHash);
        // Reordering changes only the ordered hash, since the unordered hash does not depend on
        // row order.
        Assert.Equal(baseline.UnorderedHash, reordered.UnorderedHash);
        Assert.NotEqual(baseline.OrderedHash, changed.OrderedHash);
        Assert.NotEqual(baseline.UnorderedHash, changed.UnorderedHash);
    }

    [Fact]
    public async Task Tuning_capability_probe_steps_down_to_the_views_the_account_can_read()
    {
        // Any query naming one of these views gets null. The trailing space makes the V$SQL_PLAN
        // entry match only where a space follows that name.
        string[] denied = ["DBA_OBJECTS", "V$SQL_PLAN ", "V$SQL_PLAN_STATISTICS_ALL"];
        var session = new CannedOracleSession((sql, _) => denied.Any(sql.Contains) ? null : new DataTable());

        var caps = await new OracleTuningCapabilityService().ProbeAsync(session);

        // Each denied view moves its area down a tier: the dictionary stays at All, plans fall
        // back to PlanTable and runtime to SessionStats, and one degradation is recorded per
        // denial, three in all.
        Assert.Equal(DictionaryCapabilityTier.All, caps.Dictionary);
        Assert.Equal(PlanCapabilityTier.PlanTable, caps.Plan);
        Assert.Equal(RuntimeCapabilityTier.SessionStats, caps.Runtime);
        Assert.Equal(3, caps.Degradations.Count);
    }

    [Fact]
    public void Markdown_table_escapes_pipes_breaks_lines_and_leaves_null_cells_empty()
    {
        // A header and a value contain pipes, one value has a newline, and one cell is null.
        var table = CannedOracleSession.Table(["A|B", "NOTE"], ["x|y", "line1\nline2"], [null, "ok"]);

        // RemoveEmptyEntries drops the empty element that a final newline would leave.
        var lines = MarkdownTableBuilder.Build(table).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);

        // Pipes are escaped with a backslash, the newline becomes <br>, and the null cell leaves
        // nothing between its separating spaces.
        Assert.Equal(
            [@"| A\|B | NOTE |", "| --- | --- |", @"| x\|y | line1<br>line2 |", "|  | ok |"],
            lines);
    }

    [Fact]
    public async Task Data_mask_preview_never_copies_the_real_value_of_a_masked_column()
    {
        // Both queries get the same reply shape; only the DBMS_RANDOM check decides whether the
        // row is real or masked.
        var session = new CannedOracleSession((sql, _) =>
        {
            var t = new DataTable();
            t.Columns.Add("EMAIL");
            t.Columns.Add("NAME");
            t.Columns.Add("PHONE");
            // The masked query answers with what the database would put in each masked column.
            var masked = sql.Contains("DBMS_RANDOM", StringComparison.Ordinal);
            t.Rows.Add(masked ? "QXZRTPLMNBVCWKJD" : "kim@example.com", masked ? "***" : "Kim", masked ? "5E0A4F1C" : "010-1234-5678");
            return t;
        });

        var preview = await new DataMaskService().PreviewAsync("hr", "emp",
            [new MaskRule("EMAIL", MaskKind.Fake), new MaskRule("NAME", MaskKind.Redact), new MaskRule("PHONE", MaskKind.Hash)], session);

        // Sent[1] is the masked SELECT, with one expression per rule, each aliased back to its
        // column name.
        var maskSql = session.Sent[1].Sql;
        // Fake fills the column with random upper-case letters of the original length.
        Assert.Contains("DBMS_RANDOM.STRING('U', LENGTH(\"EMAIL\")) \"EMAIL\"", maskSql);
        Assert.Contains("'***' \"NAME\"", maskSql);
        // A phone number hashed without a secret salt could be looked up from every possible number.
        Assert.Matches("STANDARD_HASH\\('[0-9A-F]{32}' \\|\\| \"PHONE\", 'SHA256'\\) \"PHONE\"", maskSql);
        // Every preview row must show a masked value that differs from the original.
        Assert.All(preview.Rows, r => Assert.NotEqual(r.Original, r.Masked));
    }

    [Fact]
    public async Task Orphan_hunter_checks_a_composite_foreign_key_as_one_key()
    {
        // The composite key comes back as one row with its columns joined by commas, in matching
        // order on both sides. Every COUNT query answers 3.
        var session = new CannedOracleSession((sql, _) => sql.Contains("ALL_CONSTRAINTS")
            ? CannedOracleSession.Table(["TABLE_NAME", "COLUMN_NAME", "R_OWNER", "R_TABLE", "R_COLUMN"], ["EMP", "DEPT_ID,LOC_ID", "HR", "DEPT", "ID,LOC_ID"])
            : CannedOracleSession.Table(["CNT"], [3]));

        var orphans = await new OrphanHunterService().FindOrphansAsync("hr", session);

        // Oracle leaves a row unchecked when any key column is NULL, and a parent must match the whole key.
        Assert.Equal(("DEPT_ID,LOC_ID", 3L), (Assert.Single(orphans).FkColumn, orphans[0].OrphanCount));
        // The dictionary query is grouped, so one constraint yields one row.
        Assert.Contains("GROUP BY", session.Sent[0].Sql);
        // Both child columns must be non-null, and the NOT EXISTS compares every column pair, ID
        // with DEPT_ID and LOC_ID with LOC_ID.
        Assert.Equal(
            "SELECT COUNT(*) FROM \"HR\".\"EMP\" t WHERE t.\"DEPT_ID\" IS NOT NULL AND t.\"LOC_ID\" IS NOT NULL " +
            "AND NOT EXISTS (SELECT 1 FROM \"HR\".\"DEPT\" r WHERE r.\"ID\"=t.\"DEPT_ID\" AND r.\"LOC_ID\"=t.\"LOC_ID\")",
            Assert.Single(session.Sent, s => s.Sql.StartsWith("SELECT COUNT(*)", StringComparison.Ordinal)).Sql);
    }

    [Fact]
    public async Task Index_whisperer_reads_only_the_table_owners_indexes_and_usage()
    {
        // SCOTT, the session user, has an index of the same name on his own T, monitored and unused.
        (string Owner, string Index, string Column)[] indexColumns = [("HR", "IX_T", "ID"), ("SCOTT", "IX_T", "NAME"), ("HR", "IX_T2", "NAME")];
        // The column reply filters by the bound idxName, and by idxOwner only when the SQL
        // mentions INDEX_OWNER. A query without the owner would get both ID and NAME for IX_T.
        var session = new CannedOracleSession((sql, p) =>
            sql.Contains("ALL_INDEXES") ? CannedOracleSession.Table(["OWNER", "INDEX_NAME", "TABLE_NAME", "INDEX_TYPE", "STATUS", "UNIQUENESS"],
                ["HR", "IX_T", "T", "NORMAL", "VALID", "NONUNIQUE"], ["HR", "IX_T2", "T", "NORMAL", "VALID", "NONUNIQUE"])
            : sql.Contains("V$OBJECT_USAGE") ? CannedOracleSession.Table(["OWNER", "INDEX_NAME", "MONITORING", "USED"], ["SCOTT", "IX_T", "YES", "NO"])
            : CannedOracleSession.Table(["COLUMN_NAME"], indexColumns
                .Where(c => c.Index == (string)p!["idxName"] && (!sql.Contains("INDEX_OWNER") || c.Owner == (string)p["idxOwner"]))
                .Select(c => new object?[] { c.Column }).ToArray()));
        var service = new IndexWhispererService(session);

        // Table and owner are passed in lower case.
        var indexes = await service.GetIndexesAsync("t", "hr", session);

        // IX_T yields only HR's ID column and IX_T2 yields NAME.
        Assert.Equal([["ID"], ["NAME"]], indexes.Select(i => i.Columns));
        // The usage row belongs to SCOTT's IX_T, so neither HR index may be judged unused from it.
        Assert.All(indexes, i => Assert.False(i.IsUnused));
        // With no usage data for HR's indexes, the single recommendation is to monitor.
        Assert.Equal(RecommendationKind.Monitor, Assert.Single(await service.AnalyzeAsync("t", "hr", session)).Kind);
    }

    [Fact]
    public void Data_patch_and_formatter_keep_text_values_as_written()
    {
        // Values arrive as strings, and ZIP "00501" has leading zeros that a number would lose.
        var diff = new DataDiffResult("SRC", "TGT", ["ID"],
            [new DiffRow(DiffRowKind.Added, [], new() { ["ID"] = "42", ["ZIP"] = "00501" })], 1, 0, 0);

        var patch = new DataPatchService().GeneratePatch(diff, "TGT");

        // ID is written bare as 42, while ZIP stays the quoted text '00501'.
        Assert.Equal("INSERT INTO TGT (ID, ZIP) VALUES (42, '00501');", patch.ApplySqls[0]);
        // The literal keeps its double space and the word "from", and the quoted alias keeps
        // "Order by". The line comment stays at the end of the FROM line, so WHERE starts on the
        // next line.
        Assert.Equal("SELECT\n    'a  from b' AS \"Order by\"\nFROM t -- note\nWHERE n = 1",
            new SqlFormatterService().Format("select 'a  from b' as \"Order by\" from t -- note\nwhere n = 1"));
    }

    [Fact]
    public async Task Ai_optimization_reads_full_scans_and_cost_from_the_plan_display()
    {
        // The plan holds a full scan of ORDERS in the operation column and a cost in the cost
        // column.
        string[] plan =
        [
            "Plan hash value: 3956160932",
            "| Id  | Operation         | Name   | Cost (%CPU)|",
            "|   0 | SELECT STATEMENT  |        |   120K  (1)|",
            "|   1 |  TABLE ACCESS FULL| ORDERS |   120K  (1)|",
        ];
        // DBMS_XPLAN queries get the plan lines as one row each; every other statement gets an
        // empty table.
        var session = new CannedOracleSession((sql, _) => sql.Contains("DBMS_XPLAN")
            ? CannedOracleSession.Table(["PLAN_TABLE_OUTPUT"], plan.Select(l => new object?[] { l }).ToArray())
            : new DataTable());

        var result = await new AIOptimizationService().SuggestAsync("SELECT id FROM orders WHERE cust_id = 7", session);

        // Sent[1] asks for the plan display with costs included.
        Assert.Contains("+COST", session.Sent[1].Sql);
        // The full scan of ORDERS plus cust_id in the WHERE clause yields an index on that column,
        // named from the table and the column, followed by the stats suggestion.
        Assert.Equal(
            [(SuggestionKind.CreateIndex, "CREATE INDEX IX_ORDERS_CUST_ID ON \"ORDERS\"(\"CUST_ID\")"),
             (SuggestionKind.GatherStats, "EXEC DBMS_STATS.GATHER_SCHEMA_STATS(USER, CASCADE => TRUE)")],
            result.Suggestions.Select(s => (s.Kind, s.ActionSql)));
    }

    [Fact]
    public async Task Data_bridge_truncates_only_after_the_source_query_and_writes_invariant_literals()
    {
        var hired = new DateTime(2026, 12, 1, 3, 0, 0);
        // Only the SELECT with "WHERE bad" fails. Other SELECTs get one row, and everything else,
        // such as TRUNCATE and INSERT, gets an empty table.
        var session = new CannedOracleSession((sql, _) =>
            sql.Contains("WHERE bad") ? null
            : sql.StartsWith("SELECT") ? CannedOracleSession.Table(["ID", "PAY", "HIRED"], [7m, 1.5m, hired])
            : new DataTable());
        var svc = new DataBridgeService();
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        BridgeResult failed, copied;
        try
        {
            // German formatting writes 1.5 as "1,5", so running under de-DE shows whether literals
            // are written culture-independently.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            // The third option is appended as the source query's WHERE text, which makes this
            // SELECT fail.
            failed = await svc.CopyTableAsync("HR", "EMP", "HR", "EMP_COPY", session, new BridgeOptions(true, 100, "bad"));
            copied = await svc.CopyTableAsync("HR", "EMP", "HR", "EMP_COPY", session, new BridgeOptions(true, 100, null));
        }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }

        // A failed SELECT leaves the target as it was.
        Assert.StartsWith("SELECT", failed.Error);
        Assert.Equal(1, copied.RowsCopied);
        // The failed run sent only its SELECT. The copy sends SELECT, then TRUNCATE, then one
        // INSERT per row, with the decimal as 1.5 and the timestamp in a fixed form with seven
        // fractional digits to match the FF7 mask.
        Assert.Equal(
            ["SELECT * FROM \"HR\".\"EMP\" WHERE bad", "SELECT * FROM \"HR\".\"EMP\"", "TRUNCATE TABLE \"HR\".\"EMP_COPY\"",
             "INSERT INTO \"HR\".\"EMP_COPY\" (\"ID\", \"PAY\", \"HIRED\") VALUES (7, 1.5, " +
             "TO_TIMESTAMP('2026-12-01 03:00:00.0000000', 'YYYY-MM-DD HH24:MI:SS.FF7'))"],
            session.Sent.Select(s => s.Sql));
    }

    [Fact]
    public async Task Lint_scope_lints_the_package_bodies_of_a_schema_at_their_real_lines()
    {
        // ALL_OBJECTS lists one package body, and ALL_SOURCE returns its lines with LINE as a
        // decimal.
        var session = new CannedOracleSession((sql, _) =>
            sql.Contains("ALL_OBJECTS") ? CannedOracleSession.Table(["OBJECT_NAME", "OBJECT_TYPE"], ["EMP_PKG", "PACKAGE BODY"])
            : sql.Contains("ALL_SOURCE") ? CannedOracleSession.Table(["LINE", "TEXT"],
                [1m, "PACKAGE BODY emp_pkg AS\n"], [2m, "  PROCEDURE p IS\n"], [3m, "  BEGIN\n"],
                [4m, "    GOTO done;\n"], [5m, "    <<done>> NULL;\n"], [6m, "  END p;\n"], [7m, "END emp_pkg;\n"])
            : null);

        var issues = await new LintScopeService().AnalyzeSchemaAsync("hr", session);

        Assert.Equal([("LINT002", 4)], issues.Select(i => (i.RuleCode, i.Line)));
        // Sent[1] reads the source with the object type bound as "PACKAGE BODY", as taken from the
        // object list.
        Assert.Equal("PACKAGE BODY", session.Sent[1].Parameters!["type"]);
    }

    [Fact]
    public async Task Spec_and_body_load_matches_each_spec_routine_to_its_body_line()
    {
        // Replies depend on the bound type: "PACKAGE" gets the spec and anything else the body,
        // whose second line is blank.
        var session = new CannedOracleSession((sql, p) => (string)p!["type"] == "PACKAGE"
            ? CannedOracleSession.Table(["TEXT"], ["PACKAGE emp_pkg AS\n"], ["  PROCEDURE hire(p_id NUMBER);\n"], ["END;\n"])
            : CannedOracleSession.Table(["TEXT"], ["PACKAGE BODY emp_pkg AS\n"], ["\n"], ["  PROCEDURE hire(p_id NUMBER) IS BEGIN NULL; END;\n"], ["END;\n"]));

        var pair = await new SpecBodyService(session).LoadAsync("hr", "emp_pkg", session);

        Assert.Equal([("hire", 2, (int?)3)], pair.Items.Select(i => (i.Name, i.SpecLine, i.BodyLine)));
        // The spec is read first and the body second.
        Assert.Equal("PACKAGE BODY", session.Sent[1].Parameters!["type"]);
    }
}
