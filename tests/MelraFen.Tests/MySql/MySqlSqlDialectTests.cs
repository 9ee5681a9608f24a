/*
 * Checks the MySQL dialect's text work without a server: parameter rewriting, paging wraps,
 * statement splitting, literals and identifier quoting.
 */
using MelraFen.Abstractions;
using MelraFen.Providers.MySql;

namespace MelraFen.Tests.MySql;

public class MySqlSqlDialectTests
{
    private static readonly MySqlSqlDialect Dialect = MySqlSqlDialect.Instance;

    [Fact]
    public void Rewrites_colon_markers_outside_strings_comments_and_names()
    {
        // Only :id and :name_2 in code become @ markers; colons inside quotes, backticks, the
        // three comment styles, := and :: casts stay as written.
        var sql = "SELECT ':a', `x:y`, @v := 1, b::int FROM t -- :c\nWHERE id = :id AND n = :name_2 /* :d */ # :e";

        Assert.Equal(
            "SELECT ':a', `x:y`, @v := 1, b::int FROM t -- :c\nWHERE id = @id AND n = @name_2 /* :d */ # :e",
            Dialect.RewriteParameters(sql, ["id", "name_2"]));
        // A marker not in the name list, here :1, is left alone.
        Assert.Equal("SELECT :1", Dialect.RewriteParameters("SELECT :1", []));
    }

    [Fact]
    public void Wraps_limits_and_strips_the_trailing_separator()
    {
        // The trailing semicolon and spaces are dropped before the text becomes a derived table;
        // an offset of 60 adds OFFSET after LIMIT.
        Assert.Equal("SELECT * FROM (SELECT 1) AS `soldalor_page` LIMIT 30",
            Dialect.ApplyLimit("SELECT 1 ;  ", 30));
        Assert.Equal("SELECT * FROM (SELECT 1) AS `soldalor_page` LIMIT 30 OFFSET 60",
            Dialect.ApplyLimit("SELECT 1", 30, 60));
        // A line comment on the last line must not swallow the closing parenthesis.
        Assert.Equal("SELECT * FROM (SELECT 1 -- one\n) AS `soldalor_page` LIMIT 30",
            Dialect.ApplyLimit("SELECT 1; -- one", 30));
        // A limit of zero or a negative offset is refused.
        Assert.Throws<ArgumentOutOfRangeException>(() => Dialect.ApplyLimit("SELECT 1", 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => Dialect.ApplyLimit("SELECT 1", 1, -1));
    }

    [Fact]
    public void Splits_statements_on_semicolons_in_code_only()
    {
        // Splits only on semicolons in code: the backslash escape keeps 'it\'s;' one string, the
        // empty statement between ; ; is dropped, and the line comment stays with its statement.
        var parts = Dialect.SplitStatements("SELECT ';'; SELECT `a;b` -- x;y\n; ; SELECT 'it\\'s;' ; SELECT 3");

        Assert.Equal(["SELECT ';'", "SELECT `a;b` -- x;y", "SELECT 'it\\'s;'", "SELECT 3"], parts);
    }

    [Fact]
    public void Literals_and_expressions_follow_mysql()
    {
        // Quotes are doubled and a backslash gets another backslash; the datetime literal drops
        // milliseconds, and Concat needs at least two parts.
        Assert.Equal(@"'it''s\\'", Dialect.StringLiteral(@"it's\"));
        Assert.Equal("'2024-01-31 13:05:09'", Dialect.DateLiteral(new DateTime(2024, 1, 31, 13, 5, 9, 500), includeTime: true));
        Assert.Equal("'2024-01-31'", Dialect.DateLiteral(new DateTime(2024, 1, 31, 13, 5, 9), includeTime: false));
        Assert.Equal("IFNULL(a, 0)", Dialect.NullSafe("a", "0"));
        Assert.Equal("CONCAT(a, b, c)", Dialect.Concat("a", "b", "c"));
        Assert.Throws<ArgumentException>(() => Dialect.Concat("a"));
    }

    [Fact]
    public void Quotes_names_with_backticks()
    {
        Assert.Equal("`shop`.`orders`", Dialect.Qualify(new ObjectName("shop", "orders")));
        Assert.Equal("`we``ird`", Dialect.QuoteIdentifier("we`ird"));
    }
}
