/*
 * Builds an INSERT script of generated test rows for one table, choosing each value from the
 * column's name and data type. Generate drops binary-typed columns, writes one INSERT per row with
 * the same column list, and ends with COMMIT. MakeValue checks name keywords first, in a fixed
 * order where the first match wins, then falls back to data-type rules and finally to the quoted
 * row number. All randomness comes from one shared static Random, so repeated calls give different
 * values.
 */
using System.Text;
using MelraFen.Core.Models;

namespace MelraFen.Core.TestData;

/// <summary>
/// 스키마 분석테스트데이터 한글 이름, 메일, 전화, 날짜, 상태, 랜덤 숫자 등을
/// 컬럼 이름과 타입으로 자동 판별해서 넣어주는 생성기.
/// </summary>
public class TestDataGenerator
{
    private static readonly Random Rng = new();

    private static readonly string[] LastNames = { "김","이","박","최","정","강","조","윤","장","임" };
    private static readonly string[] FirstNames = { "민준","서연","지훈","수아","현우","지은","민서","예원","준혁","소연" };
    private static readonly string[] Domains = { "gmail.com","naver.com","kakao.com","daum.net" };
    private static readonly string[] Statuses = { "ACTIVE","INACTIVE","PENDING","DELETED" };
    private static readonly string[] Districts = { "강남구","서초구","마포구","영등포구","송파구","종로구","용산구" };
    private static readonly string[] Companies = { "(주)한국","㈜서울","대한엔터프라이즈","미래시스템","글로벌코퍼레이션" };

    public string Generate(string tableName, List<ColumnInfo> columns, int rowCount)
    {
        // BLOB, RAW, LONG RAW and BFILE columns are left out of both the column list and the
        // values, so the two always line up.
        var cols = columns.Where(c => !IsSkip(c.DataType)).ToList();
        var colNames = string.Join(", ", cols.Select(c => c.ColumnName));
        var sb = new StringBuilder();
        sb.AppendLine($"-- {tableName} 테스트 데이터 {rowCount}건 (자동 생성)");
        for (var row = 1; row <= rowCount; row++)
        {
            var values = string.Join(", ", cols.Select(c => MakeValue(c, row)));
            // tableName and column names go in as given, while text values are quoted through Str.
            sb.AppendLine($"INSERT INTO {tableName} ({colNames}) VALUES ({values});");
        }
        sb.AppendLine("COMMIT;");
        return sb.ToString();
    }

    /// <summary>
    /// This draws from the same shared Random, so it can differ from what Generate writes for the
    /// same row.
    /// </summary>
    public string PreviewValue(ColumnInfo col, int row) => MakeValue(col, row);

    private static bool IsSkip(string dataType)
    {
        var dt = dataType.ToUpper();
        return dt is "BLOB" or "RAW" or "LONG RAW" or "BFILE";
    }

    private string MakeValue(ColumnInfo col, int row)
    {
        var colName = col.ColumnName.ToUpper();
        var dt = col.DataType.ToUpper();

        // A nullable column becomes NULL about 6% of the time, before any keyword rule is checked.
        if (col.Nullable && Rng.NextDouble() < 0.06) return "NULL";

        // Keywords match as substrings, so order decides the result: a NUMBER column named
        // PAID_AMT contains ID and gets the row number, not an amount.
        if (Has(colName, "ID", "SEQ") && Has(dt, "NUMBER", "INT"))
            return row.ToString();
        // The exclusion keeps columns such as USER_NAME or DOMAIN_NM out of the person-name rule.
        if (Has(colName, "NAME", "NM") && !Has(colName, "DOMAIN", "USER"))
            return Str(RandName());
        if (Has(colName, "EMAIL", "MAIL"))
            return Str($"user{row:D4}@{Pick(Domains)}");
        if (Has(colName, "PHONE", "TEL", "HP", "MOBILE"))
            return Str($"010-{Rng.Next(1000,9999)}-{Rng.Next(1000,9999)}");
        if (Has(colName, "ADDR", "ADDRESS"))
            return Str($"서울시 {Pick(Districts)} {row}번지");
        if (Has(colName, "COMP", "CORP", "COMPANY"))
            return Str(Pick(Companies));
        if (Has(colName, "STATUS", "STAT", "STATE") && !Has(colName, "ZIP", "POST"))
            return Str(Pick(Statuses));
        if (Has(colName, "YN", "FLAG"))
            return Rng.Next(2) == 0 ? "'Y'" : "'N'";
        if (Has(colName, "AGE"))
            return Rng.Next(20, 65).ToString();
        if (Has(colName, "ZIP", "POSTAL"))
            return Str($"{Rng.Next(10000,99999):D5}");
        // This gives multiples of 1000 from 1000 to 999000.
        if (Has(colName, "AMT", "AMOUNT", "PRICE", "COST", "PAY", "FEE"))
            return (Rng.Next(1, 1000) * 1000).ToString();
        if (Has(colName, "CNT", "COUNT", "QTY", "QUANTITY"))
            return Rng.Next(1, 100).ToString();
        if (Has(colName, "SCORE", "POINT", "RATE"))
            return Rng.Next(0, 100).ToString();
        if (Has(colName, "DESC", "MEMO", "NOTE", "REMARK", "CONTENT", "MSG"))
            return Str($"테스트 데이터 {row}");

        if (Has(dt, "DATE", "TIMESTAMP"))
            return $"SYSDATE - {Rng.Next(0, 730)}";
        if (Has(dt, "NUMBER", "INT", "FLOAT", "BINARY_FLOAT", "BINARY_DOUBLE"))
        {
            // For NUMBER(7,2) the scale branch gives 0 to 100000 with two decimals, since 7-2 is
            // capped at 5 digits; NUMBER(3) gives 1 to 999.
            int prec = col.DataPrecision ?? 10, scale = col.DataScale ?? 0;
            return scale > 0
                ? Math.Round(Rng.NextDouble() * Math.Pow(10, Math.Min(prec - scale, 5)), scale).ToString()
                : Rng.Next(1, (int)Math.Pow(10, Math.Min(prec, 6))).ToString();
        }
        if (Has(dt, "VARCHAR", "CHAR", "NVAR"))
            return Str($"데이터{row:D3}");
        if (Has(dt, "CLOB", "NCLOB"))
            return Str($"CLOB 데이터 {row}");

        return Str(row.ToString());
    }

    private string RandName() => Pick(LastNames) + Pick(FirstNames);

    /// <summary>
    /// Doubles embedded quotes, so O'Neil becomes 'O''Neil'.
    /// </summary>
    private static string Str(string v) => "'" + v.Replace("'", "''") + "'";
    private static string Pick(string[] arr) => arr[Rng.Next(arr.Length)];
    private static bool Has(string src, params string[] kw) => kw.Any(k => src.Contains(k));
}
