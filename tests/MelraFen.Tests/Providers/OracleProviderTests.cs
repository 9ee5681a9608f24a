/*
 * Calls the Oracle provider's parts directly: connection string building, the SQL dialect, error
 * translation, foreign key mapping and the object catalog reader. Pure methods run on the shared
 * singletons and are compared with exact strings. The catalog test uses a CannedSession built from
 * the dialect and a delegate that picks a reply table by looking for text in the SQL. That session
 * records what was sent in Sent.
 */
using MelraFen.Abstractions;
using MelraFen.Abstractions.ObjectCatalog;
using MelraFen.Core.Diagnostics;
using MelraFen.Providers.Oracle;

namespace MelraFen.Tests.Providers;

public class OracleProviderTests
{
    /// <summary>
    /// Both fields hold the singleton instances, so every test uses the same provider and dialect.
    /// </summary>
    private static readonly OracleDbProvider Provider = OracleDbProvider.Instance;
    private static readonly OracleSqlDialect Dialect = OracleSqlDialect.Instance;

    [Fact]
    public void Connection_string_uses_a_descriptor_or_a_tns_alias()
    {
        // Host and Database build a TCP descriptor with the default port 1521 and SERVICE_NAME.
        // The password contains a semicolon, which is quoted so it does not end the key.
        var direct = new DbConnectionInfo
        {
            Provider = DbProviderId.Oracle, Host = "db1", Database = "ORCLPDB", UserId = "scott", Password = "ti;ger", Mode = DbConnectionMode.Sysdba,
        };
        // Sysdba mode adds DBA Privilege=SYSDBA, and both built strings carry the timeout and
        // pooling keys.
        Assert.Equal("Data Source=(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST=db1)(PORT=1521))(CONNECT_DATA=(SERVICE_NAME=ORCLPDB)));"
            + "User Id=scott;Password=\"ti;ger\";Connection Timeout=10;Pooling=false;DBA Privilege=SYSDBA;",
            Provider.BuildConnectionString(direct));

        // With the alias input method, Host is ignored and TnsAdmin is appended as TNS_ADMIN.
        var alias = new DbConnectionInfo
        {
            InputMethod = ConnectionInputMethod.TnsAlias, TnsAlias = "PROD", TnsAdmin = "/etc/tns", UserId = "scott", Password = "x", Host = "ignored",
        };
        Assert.Equal("Data Source=PROD;User Id=scott;Password=x;Connection Timeout=10;Pooling=false;TNS_ADMIN=/etc/tns;",
            Provider.BuildConnectionString(alias));

        // A raw connection string is returned as given, without the added timeout or pooling keys.
        Assert.Equal("Data Source=X;User Id=a", Provider.BuildConnectionString(new DbConnectionInfo { RawConnectionString = "Data Source=X;User Id=a" }));
        // Connection info for another provider is refused.
        Assert.Throws<ArgumentException>(() => Provider.BuildConnectionString(new DbConnectionInfo { Provider = DbProviderId.MySql, Host = "db1" }));
    }

    [Fact]
    public void Dialect_limits_with_rownum_and_keeps_named_binds()
    {
        // The trailing semicolon is dropped before wrapping, since it is not valid inside the
        // subquery.
        Assert.Equal("SELECT * FROM (SELECT a FROM t) WHERE ROWNUM <= 10", Dialect.ApplyLimit("SELECT a FROM t;", 10));
        // Offset 20 and limit 10: the inner ROWNUM keeps rows up to 20 + 10 = 30, and the outer
        // filter keeps numbers above 20, which gives rows 21 to 30.
        Assert.Equal("SELECT * FROM (SELECT soldalor_page.*, ROWNUM AS soldalor_rn FROM (SELECT a FROM t) soldalor_page WHERE ROWNUM <= 30) "
            + "WHERE soldalor_rn > 20", Dialect.ApplyLimit("SELECT a FROM t", 10, 20));
        // Oracle already uses named :binds, so the text stays unchanged.
        Assert.Equal("x = :id", Dialect.RewriteParameters("x = :id", ["id"]));
        Assert.Equal("\"HR\".\"EMP\"", Dialect.Qualify(new ObjectName("HR", "EMP")));
        // A three-part name is refused; only schema and object are accepted.
        Assert.Throws<ArgumentException>(() => Dialect.Qualify(new ObjectName("DB", "HR", "EMP")));
        // Oracle stores unquoted identifiers in upper case, so "emp" normalises to EMP.
        Assert.Equal("EMP", Dialect.NormalizeIdentifier("emp"));
        // With the flag false, the time of day is dropped and only the date goes into TO_DATE.
        Assert.Equal("TO_DATE('2024-01-02', 'YYYY-MM-DD')", Dialect.DateLiteral(new DateTime(2024, 1, 2, 3, 4, 5), false));
        Assert.Equal("NVL(a, 0)", Dialect.NullSafe("a", "0"));
        Assert.Equal("DUAL", Dialect.DualTable);
    }

    [Fact]
    public void Dialect_splits_plsql_blocks_on_slash_and_vetoes_sequence_inlining()
    {
        // The procedure ends at the "/" line and keeps its inner semicolons and END;. The other
        // statements split on ";" outside literals: 'a;b' and the q-quote with its ";" and quote
        // stay whole, and their trailing ";" are removed.
        Assert.Equal(new[] { "CREATE OR REPLACE PROCEDURE p AS BEGIN NULL; END;", "SELECT 'a;b' FROM dual", "SELECT q'[x;']' FROM dual" },
            Dialect.SplitStatements("CREATE OR REPLACE PROCEDURE p AS BEGIN NULL; END;\n/\nSELECT 'a;b' FROM dual; SELECT q'[x;']' FROM dual;"));
        // Spaces around the dot still mark a NEXTVAL reference, which vetoes inlining. Inside a
        // string literal the same text does not.
        Assert.Equal(InlineViewVeto.SequencePseudoColumn, Dialect.VetoInlineView("SELECT seq . NEXTVAL FROM dual"));
        Assert.Equal(InlineViewVeto.None, Dialect.VetoInlineView("SELECT 'seq.NEXTVAL' FROM dual"));
    }

    [Fact]
    public void Error_translator_classifies_ora_numbers()
    {
        // The provider's translator must be the Oracle type.
        var translator = Assert.IsType<OracleErrorTranslator>(Provider.CreateErrorTranslator());
        // Code 942 is a missing table or view, and 904, an invalid identifier, counts as a defect
        // in the SQL.
        var missing = translator.Translate(942, "ORA-00942: table or view does not exist");
        Assert.Equal((DbFailureKind.MissingObject, 942), (missing.Kind, missing.Code));
        Assert.Equal(DbFailureKind.Defect, translator.Translate(904, "ORA-00904: invalid identifier").Kind);
        // An exception carrying no ORA number is Unknown.
        Assert.Equal(DbFailureKind.Unknown, translator.Translate(new InvalidOperationException("boom")).Kind);
    }

    [Fact]
    public void Foreign_key_rows_group_per_owner_and_constraint()
    {
        string[] columns = ["CONSTRAINT_NAME", "FROM_OWNER", "FROM_TABLE", "FROM_COLUMN", "COL_POSITION", "TO_OWNER", "TO_TABLE",
            "TO_COLUMN", "DELETE_RULE", "STATUS", "VALIDATED", "R_CONSTRAINT_NAME"];
        // Three rows share one constraint name: two HR rows given out of position order, and one
        // row owned by OLD.
        var rows = CannedSession.Table(columns,
            ["FK_EMP_DEPT", "HR", "EMP", "DEPT_NO", 2, "HR", "DEPT", "NO", "CASCADE", "ENABLED", "NOT VALIDATED", "PK_DEPT"],
            ["FK_EMP_DEPT", "HR", "EMP", "DEPT_CO", 1, "HR", "DEPT", "CO", "CASCADE", "ENABLED", "NOT VALIDATED", "PK_DEPT"],
            ["FK_EMP_DEPT", "OLD", "EMP", "DEPT_NO", 1, "OLD", "DEPT", "NO", "NO ACTION", "DISABLED", "VALIDATED", null]);

        // Rows group by owner and constraint name, so the OLD row forms a key of its own.
        var keys = OracleForeignKeyReader.Map(rows);

        Assert.Equal(2, keys.Count);
        Assert.Equal(new ObjectName("HR", "EMP"), keys[0].FromTable);
        // Columns follow COL_POSITION, so DEPT_CO at position 1 comes before DEPT_NO even though
        // its row came second.
        Assert.Equal(new[] { "DEPT_CO", "DEPT_NO" }, keys[0].Columns.Select(c => c.FromColumn));
        // ENABLED with NOT VALIDATED maps to EnabledNotValidated. The rows have no update-rule
        // column, and the update rule comes out as NoAction.
        Assert.Equal((FkDeleteRule.Cascade, FkUpdateRule.NoAction, FkConstraintState.EnabledNotValidated, "PK_DEPT"),
            (keys[0].DeleteRule, keys[0].UpdateRule, keys[0].State, keys[0].ReferencedConstraintName));
        Assert.Equal((FkConstraintState.Disabled, "OLD"), (keys[1].State, keys[1].ToTable.Schema));
        // A null validated value leaves the state as plain Enabled.
        Assert.Equal(FkConstraintState.Enabled, OracleForeignKeyReader.ParseState("ENABLED", null));
    }

    [Fact]
    public async Task Catalog_reads_schemas_on_the_modern_path_and_marks_partial_rows()
    {
        // Replies are chosen by distinctive text in each dictionary query, and the last branch
        // answers the main object listing.
        var session = new CannedSession(Dialect, sql =>
            sql.Contains("ORACLE_MAINTAINED") && sql.Contains("ALL_USERS u") ? CannedSession.Table(["USERNAME", "ORACLE_MAINTAINED"], ["HR", "N"], ["SYS", "Y"], ["PUBLIC", "Y"])
            : sql.Contains("OWNER = 'PUBLIC'") ? CannedSession.Table(["CNT"], [1])
            : sql.Contains("USER AS USERNAME") ? CannedSession.Table(["USERNAME"], ["HR"])
            : sql.Contains("ALL_SYNONYMS") ? CannedSession.Table(["OBJECT_NAME", "OBJECT_TYPE", "STATUS", "LAST_DDL_TIME", "SEEN_IN"], ["S1", "SYNONYM", null, null, "D"])
            : sql.Contains("ALL_TRIGGERS") ? CannedSession.Table(["OBJECT_NAME", "OBJECT_TYPE", "STATUS", "LAST_DDL_TIME", "SEEN_IN"], ["T1", "TRIGGER", null, null, "D"])
            : sql.Contains("ALL_DB_LINKS") ? CannedSession.Table(["OBJECT_NAME", "OBJECT_TYPE", "STATUS", "LAST_DDL_TIME", "SEEN_IN"], ["L1", "DATABASE LINK", "VALID", null, "O"])
            : CannedSession.Table(["OBJECT_NAME", "OBJECT_TYPE", "STATUS", "LAST_DDL_TIME", "SEEN_IN"], ["EMP", "TABLE", "VALID", new DateTime(2024, 1, 2), "B"]));
        var reader = new OracleObjectCatalogReader(session);

        var schemas = await reader.GetSchemasAsync();
        // The ALL_USERS query with ORACLE_MAINTAINED gets an answer, and the path is reported as
        // Modern.
        Assert.Equal(SchemaReadPath.Modern, schemas.Path);
        // PUBLIC is dropped from the visible list, and SYS is flagged as maintained from its "Y".
        Assert.Equal(new[] { new SchemaEntry("HR", false), new SchemaEntry("SYS", true) }, schemas.Visible.Value);
        // The PUBLIC count of 1 sets PublicHasObjects.
        Assert.True(schemas.PublicHasObjects.Value);
        Assert.Equal("HR", schemas.SessionUser);
        // The metadata repository reports the same schema list as the catalog reader.
        Assert.Equal(schemas.Visible.Value, (await Provider.CreateMetadataRepository(session).GetSchemasAsync()).Value);

        // Objects come back in the order Table, Synonym, Trigger, DatabaseLink, not in the order
        // the types were requested.
        var objects = (await reader.GetObjectsOfSchemaAsync("HR", [DbObjectType.DatabaseLink, DbObjectType.Synonym, DbObjectType.Table, DbObjectType.Trigger])).Value;
        // A trigger seen only in ALL_TRIGGERS has no status or DDL time, so it is partial like the synonym.
        Assert.Equal(new[] { (DbObjectType.Table, CatalogInfoLevel.Complete), (DbObjectType.Synonym, CatalogInfoLevel.Partial), (DbObjectType.Trigger, CatalogInfoLevel.Partial), (DbObjectType.DatabaseLink, CatalogInfoLevel.NameOnly) },
            objects.Items.Select(i => (i.Object.Type, i.Info)));
        // There is one link with only its name, and two partial rows: the synonym and the trigger.
        Assert.Equal((1, 2), (objects.NameOnlyDbLinkCount, objects.PartialCount));
        Assert.Equal("VALID", objects.Items[0].Object.Status);
        // At least one query binds the owner a second time as owner2.
        Assert.Contains(session.Sent, s => s.Parameters is { } p && p.ContainsKey("owner2"));
    }

    [Fact]
    public void Completion_lists_and_capabilities()
    {
        // The dialect exposes the same list instance, not a copy.
        Assert.Same(OracleCompletionLists.Keywords, Dialect.CompletionKeywords);
        Assert.NotEmpty(Dialect.CompletionKeywords);
        Assert.Equal(OracleCompletionLists.Snippets.Count, Dialect.CompletionSnippets.Count);

        var caps = Provider.Capabilities;
        // Several flags are combined with | into one Supports call.
        Assert.True(caps.Supports(DbFeature.ConnectionStringBuilder | DbFeature.ScriptDiagnostics | DbFeature.ClobHandling));
        // Rule is not among the Oracle provider's capabilities.
        Assert.False(caps.Supports(DbFeature.Rule));
    }
}
