namespace MelraFen.Core.Services;

using System.Data;
using System.Diagnostics;
using System.Text.RegularExpressions;
using MelraFen.Core.Connection;
using MelraFen.Core.Security;

/// <summary>
/// ISensitiveShieldService 의 Oracle 구현 — 스키마의 테이블마다 최대 maxSampleRows 행을 읽어
/// 값의 모양(정규식·카드 번호 검사)과 컬럼 이름으로 민감 컬럼을 찾는다.
/// </summary>
public class SensitiveShieldService : ISensitiveShieldService
{
    /// <summary>Columns scoring below this are not reported.</summary>
    private const double ReportThreshold = 0.5;

    /// <summary>How many matching values a finding keeps as samples.</summary>
    private const int SampleKeep = 3;

    private static readonly Regex SsnRegex     = new(@"^\d{6}-?[1-8]\d{6}$", RegexOptions.Compiled);
    private static readonly Regex CardRegex    = new(@"^\d{4}[- ]?\d{4}[- ]?\d{4}[- ]?\d{1,7}$", RegexOptions.Compiled);
    private static readonly Regex EmailRegex   = new(@"^[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}$", RegexOptions.Compiled);
    private static readonly Regex PhoneRegex   = new(@"^(\+82-?|0)\d{1,2}-?\d{3,4}-?\d{4}$", RegexOptions.Compiled);
    private static readonly Regex IpRegex      = new(@"^((25[0-5]|2[0-4]\d|1?\d?\d)\.){3}(25[0-5]|2[0-4]\d|1?\d?\d)$", RegexOptions.Compiled);
    private static readonly Regex AccountRegex = new(@"^\d{2,6}-\d{2,6}-\d{2,8}(-\d{1,4})?$", RegexOptions.Compiled);
    private static readonly Regex DateRegex    = new(@"^(19|20)\d{2}[-./]?(0[1-9]|1[0-2])[-./]?(0[1-9]|[12]\d|3[01])$", RegexOptions.Compiled);

    /// <summary>Column-name fragments (upper case) that point at each kind.</summary>
    private static readonly Dictionary<DetectedKind, string[]> NameHints = new()
    {
        [DetectedKind.SSN]           = ["JUMIN", "RRN", "SSN", "RESIDENT", "REG_NO_PSN", "주민"],
        [DetectedKind.CardNumber]    = ["CARD", "카드"],
        [DetectedKind.Email]         = ["EMAIL", "MAIL", "메일"],
        [DetectedKind.Phone]         = ["PHONE", "TEL", "MOBILE", "CELL", "HP", "전화", "휴대"],
        [DetectedKind.BirthDate]     = ["BIRTH", "BRTH", "BIRTHDAY", "BDAY", "생년", "생일"],
        [DetectedKind.IPAddress]     = ["IP_ADDR", "IPADDR", "CLIENT_IP", "REMOTE_IP", "IP"],
        [DetectedKind.AccountNumber] = ["ACCOUNT", "ACCT", "ACNT", "BANK_NO", "계좌"],
    };

    public async Task<ScanResult> ScanAsync(string owner, IOracleSession session, int maxSampleRows = 100,
        IProgress<(int done, int total, string msg)>? progress = null, CancellationToken ct = default)
    {
        SqlIdentifierGuard.ValidateQualified(owner);
        var ownerUp = owner.ToUpperInvariant();
        var sampleRows = Math.Max(1, maxSampleRows);
        var sw = Stopwatch.StartNew();

        // Only tables (not views) and only types whose text can hold personal data are sampled.
        // LOB and binary columns are left out to keep the sample query cheap.
        const string colSql =
            "SELECT c.TABLE_NAME, c.COLUMN_NAME, c.DATA_TYPE FROM ALL_TAB_COLUMNS c " +
            "JOIN ALL_TABLES t ON t.OWNER = c.OWNER AND t.TABLE_NAME = c.TABLE_NAME " +
            "WHERE c.OWNER = :owner " +
            "AND (c.DATA_TYPE IN ('VARCHAR2','NVARCHAR2','CHAR','NCHAR','NUMBER','DATE') OR c.DATA_TYPE LIKE 'TIMESTAMP%') " +
            "ORDER BY c.TABLE_NAME, c.COLUMN_ID";
        var colTable = QueryFailureGuard.RequireTable(
            await session.ExecuteAsync(colSql, new Dictionary<string, object> { ["owner"] = ownerUp }, ct),
            $"{ownerUp} 컬럼 목록(ALL_TAB_COLUMNS)");

        var tables = colTable.Rows.Cast<DataRow>()
            .Select(r => (Table: r["TABLE_NAME"]?.ToString() ?? "", Column: r["COLUMN_NAME"]?.ToString() ?? "", Type: r["DATA_TYPE"]?.ToString() ?? ""))
            .Where(x => x.Table.Length > 0 && x.Column.Length > 0)
            .GroupBy(x => x.Table)
            .ToList();

        var found = new List<SensitiveColumn>();
        int scanned = 0;
        for (int i = 0; i < tables.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var group = tables[i];
            progress?.Report((i, tables.Count, group.Key));

            var cols = group.ToList();
            var select = string.Join(", ", cols.Select(c => OracleIdentifierQuoter.Quote(c.Column)));
            var sql = $"SELECT {select} FROM {OracleIdentifierQuoter.QuoteQualified(ownerUp, group.Key)} WHERE ROWNUM <= :maxRows";
            var result = await session.ExecuteAsync(sql, new Dictionary<string, object> { ["maxRows"] = sampleRows }, ct);
            // A table that cannot be read (privilege, invalid object) is skipped and not counted as
            // scanned, so TablesScanned tells how many tables were really looked at.
            if (!result.IsSuccess || result.Data is null) continue;
            scanned++;

            var data = result.Data;
            for (int c = 0; c < cols.Count && c < data.Columns.Count; c++)
            {
                var values = data.Rows.Cast<DataRow>()
                    .Select(r => r[c])
                    .Where(v => v is not null && v != DBNull.Value)
                    .Select(v => v is DateTime d ? d.ToString("yyyy-MM-dd") : v!.ToString()!.Trim())
                    .Where(v => v.Length > 0)
                    .ToList();
                var hit = Classify(cols[c].Column, values);
                if (hit is { } h)
                    found.Add(new SensitiveColumn(group.Key, cols[c].Column, cols[c].Type, h.Kind, h.Confidence, h.Samples));
            }
        }
        progress?.Report((tables.Count, tables.Count, "완료"));

        sw.Stop();
        return new ScanResult(found.AsReadOnly(), scanned, sw.Elapsed);
    }

    /// <summary>
    /// Scores every kind and keeps the best. The value score is the share of non-empty sampled
    /// values that match; a matching column name lifts it (0.4 + 0.6 × score). Birth dates are only
    /// considered with a name hint, because any date column would otherwise match.
    /// </summary>
    private static (DetectedKind Kind, double Confidence, IReadOnlyList<string> Samples)? Classify(
        string columnName, IReadOnlyList<string> values)
    {
        var nameUp = columnName.ToUpperInvariant();
        (DetectedKind Kind, double Confidence, IReadOnlyList<string> Samples)? best = null;

        foreach (var kind in NameHints.Keys)
        {
            var hinted = NameHints[kind].Any(k => nameUp.Contains(k, StringComparison.Ordinal));
            if (kind == DetectedKind.BirthDate && !hinted) continue;

            var matches = values.Where(v => Matches(kind, v)).ToList();
            double score = values.Count == 0 ? 0 : (double)matches.Count / values.Count;
            double confidence = hinted ? Math.Min(1.0, 0.4 + 0.6 * score) : score;
            // A name hint alone, with no matching value, is not reported.
            if (matches.Count == 0 || confidence < ReportThreshold) continue;
            // Ties keep the earlier kind in DetectedKind order.
            if (best is null || confidence > best.Value.Confidence)
                best = (kind, Math.Round(confidence, 3), matches.Take(SampleKeep).ToList().AsReadOnly());
        }
        return best;
    }

    private static bool Matches(DetectedKind kind, string v) => kind switch
    {
        DetectedKind.SSN           => SsnRegex.IsMatch(v),
        DetectedKind.CardNumber    => CardRegex.IsMatch(v) && LuhnValid(v),
        DetectedKind.Email         => EmailRegex.IsMatch(v),
        DetectedKind.Phone         => PhoneRegex.IsMatch(v),
        DetectedKind.BirthDate     => DateRegex.IsMatch(v),
        DetectedKind.IPAddress     => IpRegex.IsMatch(v),
        DetectedKind.AccountNumber => AccountRegex.IsMatch(v),
        _                          => false,
    };

    /// <summary>Luhn check over the digits only, 13 to 19 of them, as card numbers have.</summary>
    private static bool LuhnValid(string v)
    {
        var digits = v.Where(char.IsAsciiDigit).Select(ch => ch - '0').ToList();
        if (digits.Count is < 13 or > 19) return false;
        int sum = 0;
        for (int i = 0; i < digits.Count; i++)
        {
            int d = digits[digits.Count - 1 - i];
            if (i % 2 == 1) { d *= 2; if (d > 9) d -= 9; }
            sum += d;
        }
        return sum % 10 == 0;
    }
}
