using System.Globalization;
using System.Text;

namespace MelraFen.Providers.MySql;

/// <summary>
/// Pure parsing and scope-match helpers for MySQL <c>SHOW GRANTS</c> output. No I/O and no
/// driver dependency, so the privilege logic is unit-testable without a database.
/// </summary>
/// <remarks>
/// <para>
/// A MySQL account's effective privileges are the sum of the lines of a single
/// <c>SHOW GRANTS</c> call for that account. Composite grants such as
/// <c>INSERT, UPDATE, DELETE</c> live inside one line, so each line is parsed whole.
/// </para>
/// <para>
/// <c>USAGE</c>, <c>PROXY</c> and <c>GRANT OPTION</c> are not reported as privileges.
/// </para>
/// </remarks>
public static class MySqlGrantParser
{
    /// <summary>The privilege name MySQL prints for a <c>GRANT ALL [PRIVILEGES]</c> grant.</summary>
    public const string AllPrivileges = "ALL PRIVILEGES";

    /// <summary>
    /// Parses every line of a <c>SHOW GRANTS</c> call into the account's collective privilege
    /// set. Blank lines are ignored.
    /// </summary>
    public static MySqlGrantSet Parse(IEnumerable<string> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);

        List<MySqlGrant> grants = [];
        bool hasRoleGrants = false;
        bool hasUnreadableLines = false;

        foreach (string raw in lines)
        {
            if (string.IsNullOrWhiteSpace(raw)) { continue; }

            switch (ParseLine(raw.Trim(), out MySqlGrant? grant))
            {
                case LineKind.Grant:
                    grants.Add(grant!);
                    break;
                // Role grants are not expanded; they only set a flag so callers know the account
                // may hold more than the parsed grants show.
                case LineKind.RoleGrant:
                    hasRoleGrants = true;
                    break;
                case LineKind.Ignorable:
                    break;
                // Lines not starting with GRANT, missing TO, or with an object that cannot be
                // split land here and mark the result as incomplete instead of failing the whole
                // parse.
                default:
                    hasUnreadableLines = true;
                    break;
            }
        }

        return new MySqlGrantSet(grants, hasRoleGrants, hasUnreadableLines);
    }

    /// <summary>
    /// <c>ON</c> sits in the middle of the line while <c>TO …</c> follows the object, so each
    /// anchor is searched with a quote-aware scanner that skips any <c>ON</c> or <c>TO</c>
    /// inside quoted names.
    /// </summary>
    private static LineKind ParseLine(string line, out MySqlGrant? grant)
    {
        grant = null;

        if (!line.StartsWith(GrantPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return LineKind.Unreadable;
        }

        string body = line[GrantPrefix.Length..];

        // The leading and trailing spaces in the token mean ON must stand as a separate word, so a
        // privilege or name merely containing the letters (for example CONNECTION) is not mistaken
        // for the anchor.
        int onIndex = FindOutsideQuotes(body, OnToken, from: 0);
        if (onIndex < 0)
        {
            // No ON clause: this is a role grant ("GRANT `role` TO `account`"). Roles are not
            // expanded, but the account may still hold the privilege through one, so the
            // result is flagged as incomplete.
            return LineKind.RoleGrant;
        }

        string privilegeText = body[..onIndex];
        string afterOn = body[(onIndex + OnToken.Length)..];

        int toIndex = FindOutsideQuotes(afterOn, ToToken, from: 0);
        if (toIndex < 0)
        {
            return LineKind.Unreadable;
        }

        string objectText = afterOn[..toIndex].Trim();
        (List<string> global, List<string> columnScoped) = SplitPrivileges(privilegeText);

        // A line whose only tokens are non-privileges names no real privilege, so it is skipped
        // without being counted as unreadable.
        if (global.Count == 0 && columnScoped.Count == 0)
        {
            // Only non-privilege tokens (USAGE, PROXY, GRANT OPTION): the account holds no
            // privilege here and there is nothing to report.
            return LineKind.Ignorable;
        }

        if (!SplitObject(objectText, out string database, out string objectName))
        {
            return LineKind.Unreadable;
        }

        grant = new MySqlGrant(global, columnScoped, database, objectName);
        return LineKind.Grant;
    }

    /// <summary>
    /// Splits the privilege list at top-level commas. Column-scoped entries such as
    /// <c>SELECT (password)</c> are kept on a separate track and are normalised to the bare
    /// privilege.
    /// </summary>
    private static (List<string> Global, List<string> ColumnScoped) SplitPrivileges(string text)
    {
        List<string> global = [];
        List<string> columnScoped = [];

        foreach (string part in SplitTopLevelCommas(text))
        {
            string trimmed = part.Trim();
            if (trimmed.Length == 0) { continue; }

            int paren = trimmed.IndexOf('(');
            if (paren >= 0)
            {
                // Only the text before the parenthesis names the privilege, so "select (a, b)"
                // becomes "SELECT"; the column list itself is discarded.
                string privilege = Normalize(trimmed[..paren]);
                if (privilege.Length > 0 && !NotAPrivilege.Contains(privilege))
                {
                    columnScoped.Add(privilege);
                }
                continue;
            }

            string bare = Normalize(trimmed);
            if (bare.Length == 0 || NotAPrivilege.Contains(bare)) { continue; }

            // A bare ALL is mapped to the same name MySQL prints for GRANT ALL PRIVILEGES, so both
            // spellings are recognised by CoversPrivilege.
            global.Add(bare == "ALL" ? AllPrivileges : bare);
        }

        return (global, columnScoped);
    }

    private static string Normalize(string s)
    {
        StringBuilder sb = new(s.Length);
        // Starting as true drops leading whitespace; runs of whitespace collapse to one space, so
        // "GRANT   option" becomes "GRANT OPTION" and matches the set.
        bool previousWasSpace = true;
        foreach (char c in s)
        {
            if (char.IsWhiteSpace(c))
            {
                if (!previousWasSpace) { sb.Append(' '); }
                previousWasSpace = true;
            }
            else
            {
                sb.Append(char.ToUpperInvariant(c));
                previousWasSpace = false;
            }
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Yields segments split at commas that are not nested inside parentheses or inside quoted
    /// text, so a quoted column or table name such as <c>`a,b`</c> stays intact.
    /// </summary>
    private static IEnumerable<string> SplitTopLevelCommas(string text)
    {
        int depth = 0;
        int segmentStart = 0;
        char quote = '\0';

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];

            if (quote != '\0')
            {
                // Inside single or double quotes a backslash escapes the next character, so that
                // character is skipped and cannot close the quote; backticks take no backslash
                // escapes.
                if (c == '\\' && quote != MySqlGrantParser.backtick) { i++; }
                else if (c == quote)
                {
                    // A doubled quote character is an escaped quote inside the name, not its end,
                    // so both are consumed and the quote stays open.
                    if (i + 1 < text.Length && text[i + 1] == quote) { i++; }
                    else { quote = '\0'; }
                }
                continue;
            }

            switch (c)
            {
                case '`':
                case '"':
                case '\'':
                    quote = c;
                    break;
                case '(':
                    depth++;
                    break;
                case ')':
                    if (depth > 0) { depth--; }
                    break;
                case ',' when depth == 0:
                    yield return text[segmentStart..i];
                    segmentStart = i + 1;
                    break;
            }
        }

        // The final segment is always yielded, so input without commas yields itself once and an
        // empty string yields one empty segment, which the caller skips.
        yield return text[segmentStart..];
    }

    /// <summary>
    /// Detaches an object-type marker such as <c>PROCEDURE</c>, then splits
    /// <c>db.table</c> at the first dot outside quotes. MySQL allows dots inside a quoted name,
    /// so a naive split would mis-attribute the object.
    /// </summary>
    private static bool SplitObject(string text, out string database, out string objectName)
    {
        database = string.Empty;
        objectName = string.Empty;

        foreach (string prefix in ObjectTypePrefixes)
        {
            // Only the first matching prefix is stripped; the trailing space in each prefix keeps
            // a table whose name merely begins with, say, TABLE from being cut.
            if (text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                text = text[prefix.Length..].TrimStart();
                break;
            }
        }

        int dot = FindOutsideQuotes(text, ".", from: 0);
        // A dot at position 0 or at the end leaves an empty database or object part, which is
        // rejected as unreadable.
        if (dot <= 0 || dot == text.Length - 1) { return false; }

        database = Unquote(text[..dot]);
        objectName = Unquote(text[(dot + 1)..]);
        return database.Length > 0 && objectName.Length > 0;
    }

    private static string Unquote(string s)
    {
        s = s.Trim();
        if (s.Length >= 2 && s[0] == '`' && s[^1] == '`')
        {
            // Doubled backticks inside a quoted name stand for one literal backtick.
            return s[1..^1].Replace("``", "`", StringComparison.Ordinal);
        }
        return s;
    }

    /// <summary>
    /// Whether this grant's database/object scope overlaps the queried item. The database
    /// scope is matched as a <c>LIKE</c> pattern and the object name case-insensitively. A
    /// <c>null</c> <paramref name="schema"/> matches only a global <c>*.*</c> grant.
    /// </summary>
    public static bool CoversScope(this MySqlGrant grant, string schema, string? table)
    {
        ArgumentNullException.ThrowIfNull(grant);

        bool dbWildcard = grant.Database == "*";

        if (schema == null)
        {
            // With no schema given, only a grant on *.* can apply, since a grant on a particular
            // database says nothing about the server as a whole.
            return dbWildcard && grant.Object == "*";
        }

        // A database scope of "*" matches every schema; any other scope is treated as a LIKE
        // pattern, so "app_%" covers "app_x" and also "appyz" because _ matches any single
        // character.
        if (!dbWildcard && !LikeMatch(grant.Database, schema)) { return false; }

        if (grant.Object == "*") { return true; }
        // A table-level grant needs a table in the query; a null table only matches grants whose
        // object part is "*".
        return table != null && string.Equals(grant.Object, table, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether the grant holds <paramref name="privilege"/>, honouring the
    /// <c>GRANT ALL</c> wildcard. Column-scoped privileges do not count — use
    /// <see cref="CoversPrivilegePartially"/> for those.
    /// </summary>
    public static bool CoversPrivilege(this MySqlGrant grant, string privilege)
    {
        ArgumentNullException.ThrowIfNull(grant);
        // USAGE, PROXY and GRANT OPTION are never stored as privileges, so asking for them always
        // answers false instead of being matched through ALL PRIVILEGES.
        if (string.IsNullOrWhiteSpace(privilege) || NotAPrivilege.Contains(privilege.Trim())) { return false; }

        // Normalising the query the same way as the parsed names makes "select" and "  Select "
        // match the stored "SELECT".
        string wanted = Normalize(privilege);
        foreach (string held in grant.Privileges)
        {
            // ALL PRIVILEGES satisfies every request, including one for a privilege name this
            // parser does not know.
            if (held == AllPrivileges) { return true; }
            if (string.Equals(held, wanted, StringComparison.Ordinal)) { return true; }
        }
        return false;
    }

    /// <summary>
    /// Whether the privilege is held only over a column subset, i.e. it appears among the
    /// grant's column-scoped privileges.
    /// </summary>
    public static bool CoversPrivilegePartially(this MySqlGrant grant, string privilege)
    {
        ArgumentNullException.ThrowIfNull(grant);
        if (string.IsNullOrWhiteSpace(privilege)) { return false; }

        string wanted = Normalize(privilege);
        foreach (string scoped in grant.ColumnScopedPrivileges)
        {
            if (string.Equals(scoped, wanted, StringComparison.Ordinal)) { return true; }
        }
        return false;
    }

    /// <summary>
    /// SQL <c>LIKE</c> matching as MySQL applies it to a database scope: <c>%</c> matches any
    /// sequence and <c>_</c> matches one character, case-insensitively.
    /// </summary>
    internal static bool LikeMatch(string pattern, string value)
    {
        return Match(pattern, 0, value, 0);

        static bool Match(string p, int pi, string v, int vi)
        {
            while (true)
            {
                if (pi == p.Length) { return vi == v.Length; }

                char c = p[pi];
                // A trailing lone backslash has no following character, so it falls through and is
                // compared as a literal backslash.
                if (c == '\\' && pi + 1 < p.Length)
                {
                    // An escaped wildcard is a literal in MySQL LIKE (backslash is the default
                    // escape character).
                    if (vi == v.Length || !SameChar(p[pi + 1], v[vi])) { return false; }
                    pi += 2;
                    vi++;
                    continue;
                }

                if (c == '%')
                {
                    // Tries every possible length for the % match, from empty up to the rest of
                    // the value; skip may equal v.Length so a trailing % can match nothing.
                    for (int skip = vi; skip <= v.Length; skip++)
                    {
                        if (Match(p, pi + 1, v, skip)) { return true; }
                    }
                    return false;
                }

                if (c == '_')
                {
                    if (vi == v.Length) { return false; }
                    pi++;
                    vi++;
                    continue;
                }

                if (vi == v.Length || !SameChar(c, v[vi])) { return false; }
                pi++;
                vi++;
            }
        }

        static bool SameChar(char a, char b)
        {
            // Both upper and lower invariant forms are compared because some characters fold
            // differently depending on direction.
            return char.ToUpperInvariant(a) == char.ToUpperInvariant(b)
                || char.ToLower(a, CultureInfo.InvariantCulture) == char.ToLower(b, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Index of the first occurrence of <paramref name="token"/> that lies outside any quoted
    /// text, or <c>-1</c>. Keeps <c>ON</c> and <c>TO</c> detectable when a quoted
    /// account name or table name happens to contain the same characters.
    /// </summary>
    private static int FindOutsideQuotes(string s, string token, int from)
    {
        char quote = '\0';
        for (int i = from; i < s.Length; i++)
        {
            char c = s[i];

            if (quote != '\0')
            {
                // Same escape rules as the comma splitter: backslash escapes only inside single or
                // double quotes, and a doubled quote stays inside the quoted text.
                if (c == '\\' && quote != MySqlGrantParser.backtick) { i++; }
                else if (c == quote)
                {
                    if (i + 1 < s.Length && s[i + 1] == quote) { i++; }
                    else { quote = '\0'; }
                }
                continue;
            }

            if (c is '`' or '"' or '\'')
            {
                quote = c;
                continue;
            }

            if (i + token.Length <= s.Length
                && string.Compare(s, i, token, 0, token.Length, StringComparison.OrdinalIgnoreCase) == 0)
            {
                return i;
            }
        }
        return -1;
    }

    // --- internal types -------------------------------------------------

    private enum LineKind
    {
        Grant,
        RoleGrant,
        Ignorable,
        Unreadable,
    }

    // --- fields & constants --------------------------------------------

    private const char backtick = '`';
    private const string GrantPrefix = "GRANT ";
    private const string OnToken = " ON ";
    private const string ToToken = " TO ";

    /// <summary>
    /// Tokens in the privilege list that do not name a privilege.
    /// </summary>
    private static readonly HashSet<string> NotAPrivilege = new(StringComparer.OrdinalIgnoreCase)
    {
        "USAGE",
        "PROXY",
        "GRANT OPTION",
    };

    /// <summary>
    /// Object-type markers MySQL prints between <c>ON</c> and the object name.
    /// </summary>
    private static readonly string[] ObjectTypePrefixes = ["TABLE ", "FUNCTION ", "PROCEDURE "];
}
