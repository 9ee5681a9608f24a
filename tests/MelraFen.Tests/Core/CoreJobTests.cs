/*
 * Runs Core services that work only in memory or on local temporary files, each through the entry
 * point its window uses. Each fact builds its input inline, calls one method and asserts on the
 * returned text or model. The tests share no state, so they can run in any order. The two
 * file-backed tests work under a fresh GUID-named folder in the temp directory and remove it in a
 * finally block, so a failing assertion does not leave it behind.
 */
using MelraFen.Core.Input;
using MelraFen.Core.Optimization;
using MelraFen.Core.RelationalAlgebra;
using MelraFen.Core.Services;
using MelraFen.Core.SqlAnalysis;
using MelraFen.Core.SqlBuilder;
using MelraFen.Core.TestData;
using ColumnInfo = MelraFen.Core.Models.ColumnInfo;

namespace MelraFen.Tests.Core;

/// <summary>Jobs of the main window whose work is Core's and needs no database.</summary>
public class CoreJobTests
{
    [Fact]
    public void Format_sql_puts_each_clause_on_its_own_line_and_keeps_the_text()
    {
        // The input is one lower-case line. The assertions trim each output line and compare
        // keywords case-insensitively, so they pin the line breaks but not the indentation or the
        // case of the keywords.
        var outcome = SqlPrettyFormatter.Format("select a,b from t where a=1 order by b");

        // A plain SELECT must be formatted, not passed through as skipped.
        Assert.False(outcome.Skipped);
        var lines = outcome.Text.Split('\n').Select(l => l.Trim()).ToList();
        Assert.Contains(lines, l => l.StartsWith("FROM", StringComparison.OrdinalIgnoreCase));
        Assert.Contains(lines, l => l.StartsWith("WHERE", StringComparison.OrdinalIgnoreCase));
        Assert.Contains(lines, l => l.StartsWith("ORDER BY", StringComparison.OrdinalIgnoreCase));
        // Whitespace-only input yields text that trims to empty, not an exception or a placeholder
        // statement.
        Assert.Equal("", SqlPrettyFormatter.Format("   ").Text.Trim());

        // A statement ending in a line comment keeps its ";" outside the comment, and the ORDER BY
        // of WITHIN GROUP stays inside its parentheses.
        var script = SqlPrettyFormatter.Format("select a from t -- note\n;select b from u").Text.Split('\n');
        // No line may hold "--" and end in ";", because that would put the terminator inside the
        // comment where the parser cannot see it.
        Assert.DoesNotContain(script, l => l.Contains("--") && l.EndsWith(";"));
        Assert.Contains("(ORDER BY name)", SqlPrettyFormatter.Format(
            "select listagg(name, ',') within group (order by name) from emp").Text);
    }

    [Fact]
    public void Debugger_instruments_begin_lines_but_not_a_declare_section()
    {
        // The canned session answers every query with null, so the instrumented code has to come
        // from the source text alone.
        var code = new PlsqlDebuggerService(new CannedOracleSession((_, _) => null))
            .GenerateInstrumentedCode("DECLARE\n  v NUMBER;\nBEGIN\n  v := 1;\nEND;", "BLK");

        var lines = code.Split('\n').Select(l => l.Trim()).ToList();
        // There is exactly one trace call, so the DECLARE section gets none; a PL/SQL declaration
        // section cannot hold executable calls.
        Assert.Single(lines, l => l.StartsWith("DBMS_OUTPUT.PUT_LINE"));
        Assert.StartsWith("DBMS_OUTPUT.PUT_LINE('[탐정] BLK L3", lines[lines.IndexOf("BEGIN") + 1]);
    }

    [Fact]
    public void Crud_skeletons_bind_every_column_by_name()
    {
        var cols = new[] { "ID", "NAME" };
        // Insert binds each column to a placeholder of the same name, here :NAME for NAME.
        Assert.Contains(":NAME", CrudSqlTemplateBuilder.BuildInsert("HR.EMP", cols));
        Assert.Contains("NAME = :NAME", CrudSqlTemplateBuilder.BuildUpdate("HR.EMP", ["NAME"], ["ID"]));
        // With no key columns the update still ends in a WHERE clause, "WHERE 1=1", so the
        // template matches every row until a condition is written in.
        Assert.EndsWith("WHERE 1=1", CrudSqlTemplateBuilder.BuildUpdate("HR.EMP", ["NAME"], []));
        Assert.StartsWith("SELECT ID", CrudSqlTemplateBuilder.BuildSelect("HR.EMP", cols));
        Assert.Contains("ID = :ID", CrudSqlTemplateBuilder.BuildDelete("HR.EMP", ["ID"]));
    }

    [Fact]
    public void Static_analysis_flags_having_without_aggregate_and_literals_instead_of_binds()
    {
        // One statement holds both faults. HAVING dept = 10 tests a grouping column with no
        // aggregate, and 'A' and 42 are literals where binds could stand.
        var hints = new SqlOptimizer().Analyze(
            "SELECT dept, COUNT(*) FROM emp WHERE status = 'A' AND id = 42 GROUP BY dept HAVING dept = 10");

        Assert.Contains(hints, h => h.RuleId == "HAV001");
        Assert.Contains(hints, h => h.RuleId == "LIT001");
        // The same shape with an aggregate in HAVING and :id and :n as binds raises neither rule.
        Assert.DoesNotContain(new SqlOptimizer().Analyze("SELECT dept FROM emp WHERE id = :id GROUP BY dept HAVING COUNT(*) > :n"),
            h => h.RuleId is "HAV001" or "LIT001");
    }

    [Fact]
    public void Row_limit_policy_maps_the_combo_and_refuses_caps_it_does_not_offer()
    {
        // A null combo index, as when nothing is selected, maps to the default limit.
        Assert.Equal(RowLimitPolicy.Default, RowLimitPolicy.FromComboIndex(null));
        // Each allowed limit must map to a combo index and back to itself, so Allowed and the
        // combo items stay in step.
        foreach (var limit in RowLimitPolicy.Allowed)
            Assert.Equal(limit, RowLimitPolicy.FromComboIndex(RowLimitPolicy.ToComboIndex(limit)));

        // Unlimited leaves the SQL text untouched and reports Applied as false.
        var unlimited = RowLimitPolicy.Apply("SELECT * FROM t", RowLimitPolicy.Unlimited, null, _ => false, true);
        Assert.False(unlimited.Applied);
        Assert.Equal("SELECT * FROM t", unlimited.Sql);
        // A PL/SQL block is not wrapped even though 50 is a real limit and the predicate returns
        // true, and Reason says why.
        var block = RowLimitPolicy.Apply("BEGIN NULL; END;", 50, null, _ => true, true);
        Assert.False(block.Applied);
        Assert.Equal(RowLimitSkipReason.ProceduralBlock, block.Reason);
    }

    [Fact]
    public void Completion_catalog_offers_tables_and_columns_it_was_given()
    {
        var catalog = new SqlCompletionCatalog();
        catalog.SetTables(["EMPLOYEES", "DEPARTMENTS"]);
        catalog.SetColumns("EMPLOYEES", ["EMP_ID", "EMP_NAME"]);

        // Lower-case "emp" finds EMPLOYEES, so prefix matching ignores case.
        Assert.Contains(catalog.GetCompletions("emp"), i => i.Text == "EMPLOYEES");
        // Order() makes the check independent of the order in which the catalog returns columns.
        Assert.Equal(["EMP_ID", "EMP_NAME"], catalog.GetColumnCompletions("EMPLOYEES").Select(i => i.Text).Order());
        // Only tables given columns through SetColumns report having them.
        Assert.False(catalog.HasColumns("DEPARTMENTS"));
    }

    [Fact]
    public async Task Workspace_keeps_a_work_and_restores_its_previous_text()
    {
        // The GUID-named folder keeps parallel runs and leftovers from earlier runs apart.
        var root = Path.Combine(Path.GetTempPath(), "melrafen-ws-" + Guid.NewGuid().ToString("N"));
        try
        {
            var ws = new WorkspaceService(root);
            // The second write to the same work keeps the first text as its previous version, and
            // restoring brings that text back as the current SQL.
            await ws.WriteSqlAsync("w1", "SELECT 1 FROM dual");
            await ws.WriteSqlAsync("w1", "SELECT 2 FROM dual");
            Assert.Equal("SELECT 2 FROM dual", await ws.ReadSqlAsync("w1"));
            Assert.True(ws.HasPreviousSql("w1"));

            Assert.True(await ws.RestorePreviousSqlAsync("w1"));
            Assert.Equal("SELECT 1 FROM dual", await ws.ReadSqlAsync("w1"));
        }
        finally
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }

    [Fact]
    public void Relational_algebra_joins_a_filtered_product_and_leaves_a_minimal_query_alone()
    {
        // This is a comma join with its join condition in WHERE, a filtered Cartesian product,
        // which rule N6 rewrites as a JOIN.
        var joined = RaMinimalAnalyzer.Analyze("SELECT e.name FROM emp e, dept d WHERE e.dept_id = d.id");

        Assert.Equal(RaStatus.Minimized, joined.Status);
        Assert.Contains(joined.AppliedRules, r => r.Id == "N6");
        Assert.Contains("JOIN", joined.MinimalSql, StringComparison.OrdinalIgnoreCase);
        // A single-table selection has nothing to rewrite and reports AlreadyMinimal.
        Assert.Equal(RaStatus.AlreadyMinimal, RaMinimalAnalyzer.Analyze("SELECT name FROM emp WHERE id = 1").Status);

        // A final ORDER BY sorts the whole union, and an aggregate without GROUP BY groups the table.
        Assert.StartsWith(RaNotationRenderer.TauSym + "_{1}((", RaMinimalAnalyzer.Analyze("SELECT a FROM t UNION SELECT a FROM u ORDER BY 1").OriginalRa);
        // COUNT(*) with no GROUP BY renders as gamma with an empty grouping list before the
        // semicolon, applied to the whole table.
        Assert.Contains(RaNotationRenderer.GammaSym + "_{; COUNT(*)}(emp)", RaMinimalAnalyzer.Analyze("SELECT COUNT(*) FROM emp").OriginalRa);
    }

    [Fact]
    public void Key_mapping_applies_overrides_reports_bad_ones_and_finds_clashes()
    {
        // Overrides are keyed by command id and laid over the catalog defaults.
        var result = ShortcutMap.BuildEffective(ShortcutCommandCatalog.All, new Dictionary<string, string>
        {
            ["Run.Execute"] = "shift+ctrl+f",   // same chord as Edit.Format
            ["Edit.Upper"] = "Ctrl+K",
            ["Edit.Lower"] = "Ctrl+K, L",       // starts with Edit.Upper's chord
            ["File.Open"] = "Ctrl+",            // unparsable: keeps its default
            ["No.Such"] = "F12",                // unknown command
            ["Fav.Add"] = "",                   // unbinds
        });

        // Only the unparsable chord and the unknown command are reported. An empty string is a
        // valid request to unbind, not an error.
        Assert.Equal(["File.Open", "No.Such"], result.Ignored.Select(i => i.CommandId).Order());
        // The rejected override leaves the default in force, formatted back as Ctrl+O.
        Assert.Equal("Ctrl+O", KeyGestureParser.Format(result.Effective["File.Open"]));
        Assert.False(result.Effective.ContainsKey("Fav.Add"));

        // Conflicts are searched in the effective map, after overrides. "shift+ctrl+f" normalises
        // to "Ctrl+Shift+F", which is also Edit.Format's chord.
        var conflicts = ShortcutConflictChecker.Find(result.Effective);
        Assert.Equal(2, conflicts.Count);
        // The order of the two commands in a duplicate pair is not fixed, so the ids are sorted
        // before comparing.
        Assert.Contains(conflicts, c => c.Kind == ShortcutConflictKind.Duplicate && c.Gesture == "Ctrl+Shift+F"
            && new[] { c.CommandIdA, c.CommandIdB }.Order().SequenceEqual(["Edit.Format", "Run.Execute"]));
        // A chord-prefix conflict is ordered: A holds the short chord Ctrl+K, and B holds the
        // two-step Ctrl+K, L that begins with it.
        Assert.Contains(conflicts, c => c.Kind == ShortcutConflictKind.ChordPrefix
            && c.CommandIdA == "Edit.Upper" && c.CommandIdB == "Edit.Lower");
    }

    [Fact]
    public async Task Canvas_to_ddl_writes_create_and_foreign_key_scripts_and_refuses_unsafe_types()
    {
        var svc = new CanvasToDDLService();
        // The JSON lists DEPT first, and EMP references it through DEPT_ID. The lower-case schema
        // "hr" is expected upper-cased and quoted in the output.
        var result = await svc.ParseAndGenerateAsync("hr", """
            [ { "name": "DEPT", "columns": [ { "name": "ID", "dataType": "NUMBER(10)", "primaryKey": true, "nullable": false } ] },
              { "name": "EMP", "columns": [ { "name": "ID", "dataType": "NUMBER", "primaryKey": true, "nullable": false },
                                            { "name": "DEPT_ID", "dataType": "NUMBER(10)", "default": "0" } ],
                "foreignKeys": [ { "constraintName": "FK_EMP_DEPT", "column": "DEPT_ID", "refTable": "DEPT", "refColumn": "ID" } ] } ]
            """);

        // There are three scripts: one CREATE per table, then one statement for the foreign key,
        // which comes after both tables exist.
        Assert.Equal(3, result.CreateStatements.Count);
        Assert.StartsWith("CREATE TABLE \"HR\".\"DEPT\"", result.CreateStatements[0]);
        // The primary key constraint is named PK_ plus the table name when the JSON gives no name.
        Assert.Contains("CONSTRAINT \"PK_EMP\" PRIMARY KEY (\"ID\")", result.CreateStatements[1]);
        // "default": "0" is written unquoted, and a column without "nullable": false is declared
        // NULL.
        Assert.Contains("\"DEPT_ID\" NUMBER(10) DEFAULT 0 NULL", result.CreateStatements[1]);
        Assert.Contains("FOREIGN KEY (\"DEPT_ID\") REFERENCES \"HR\".\"DEPT\" (\"ID\");", result.CreateStatements[2]);
        // A data type carrying a closing parenthesis, a semicolon and a comment marker is refused
        // with ArgumentException rather than being written into DDL.
        await Assert.ThrowsAsync<ArgumentException>(() => svc.ParseAndGenerateAsync("hr",
            """[ { "name": "T", "columns": [ { "name": "C", "dataType": "NUMBER); DROP TABLE X; --" } ] } ]"""));
    }

    [Fact]
    public void Test_data_writes_one_insert_per_row_without_binary_columns()
    {
        var cols = new List<ColumnInfo>
        {
            new() { ColumnName = "EMP_ID", DataType = "NUMBER" },
            new() { ColumnName = "EMAIL", DataType = "VARCHAR2" },
            new() { ColumnName = "PHOTO", DataType = "BLOB" },
        };

        // Two rows are requested. The trailing line break is trimmed before splitting on
        // Environment.NewLine.
        var lines = new TestDataGenerator().Generate("HR.EMP", cols, 2).TrimEnd().Split(Environment.NewLine);

        // Four lines are expected: one before the inserts, one INSERT per row, then COMMIT.
        Assert.Equal(4, lines.Length);
        // The BLOB column is left out of the column list. EMP_ID starts at 1, and the first email
        // starts with a zero-padded counter.
        Assert.StartsWith("INSERT INTO HR.EMP (EMP_ID, EMAIL) VALUES (1, 'user0001@", lines[1]);
        Assert.Equal("COMMIT;", lines[3]);
    }

    [Fact]
    public async Task Sql_translation_explains_each_clause_in_order()
    {
        // The query has five clauses (select list, FROM, JOIN, WHERE, ORDER BY), and each becomes
        // one step in source order.
        var result = await new SqlTranslatorService().TranslateAsync(
            "SELECT e.name FROM emp e JOIN dept d ON e.dept_id = d.id WHERE e.sal > 10 ORDER BY e.name");

        Assert.Equal(5, result.Steps.Count);
        Assert.Contains("e.name", result.Steps[0]);
        Assert.Contains("emp e", result.Steps[1]);
        Assert.Contains("dept", result.Steps[2]);
        Assert.Contains("e.sal > 10", result.Steps[3]);
        Assert.StartsWith("ORDER BY", result.Steps[4]);
        // A statement with no query clauses, such as COMMIT, yields an empty step list, not a
        // failure.
        Assert.Empty((await new SqlTranslatorService().TranslateAsync("COMMIT")).Steps);
    }

    [Fact]
    public async Task Code_audit_flags_a_delete_without_where_and_passes_a_clean_query()
    {
        var svc = new AICodeAuditService();
        // A DELETE with no WHERE touches every row, so its first finding is Critical.
        var findings = (await svc.AuditAsync("delete from emp")).Findings;

        Assert.Equal(AuditSeverity.Critical, findings[0].Severity);
        // The category list is compared in order: the critical finding first, then the two style
        // notes.
        Assert.Equal(["보안-C001", "스타일-I001", "스타일-I002"], findings.Select(f => f.Category));
        // A query with a WHERE, a bind and a terminator raises no finding.
        Assert.Empty((await svc.AuditAsync("SELECT id FROM emp WHERE id = :id;")).Findings);
    }

    [Fact]
    public void Favourites_store_adds_updates_and_deletes_by_id()
    {
        // The folder does not exist yet, so the repository has to create it on the first write for
        // the cleanup below to find it.
        var file = Path.Combine(Path.GetTempPath(), "melrafen-fav-" + Guid.NewGuid().ToString("N"), "favorites.json");
        try
        {
            var repo = new MelraFen.Core.FavoriteRepository(file);
            // Loading before any write returns an empty list, not an error.
            Assert.Empty(repo.Load());
            var fav = new MelraFen.Core.Models.SqlFavorite { Name = "emps", Sql = "SELECT * FROM emp" };
            // Update finds the entry by Id, so changing the same object and calling Update
            // replaces the stored entry instead of adding a second one.
            repo.Add(fav);
            fav.Sql = "SELECT id FROM emp";
            repo.Update(fav);
            Assert.Equal("SELECT id FROM emp", Assert.Single(repo.Load()).Sql);

            repo.Delete(fav.Id);
            Assert.Empty(repo.Load());
        }
        finally
        {
            // Deletes the whole GUID-named folder together with the JSON file in it.
            Directory.Delete(Path.GetDirectoryName(file)!, true);
        }
    }
}
