using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using MelraFen.Abstractions;

namespace MelraFen.Core.SqlBuilder;

/// <summary>
/// WHERE 전용 IN 절 생성. 숫자는 무인용, bool은 1/0, 날짜는 TO_DATE, 그 외는 '...' + 작은따옴표 이스케이프.
/// NULL은 IN 목록에서 제외하며 건수로 보고한다(IN (NULL) 오해 방지). 동일 리터럴 문자열은 하나만 남긴다.
/// </summary>
public sealed record InClauseResult(
    string Sql,
    int ValueCount,
    int NullCount,
    int DuplicateCount,
    bool ExceedsOracleLimit)
{
    /// <summary>초과 시 경고에 쓰는 한계. 방언이 없는 호출은 오라클 기존 1,000을 쓴다.</summary>
    public int MaxItems { get; init; }
}

public static class InClauseBuilder
{
    /// <summary>Oracle 방언의 IN 항목 한도. GUI 생성 경로는 <see cref="Build(ISqlDialect,string,IEnumerable{object},int)"/>를 쓴다.</summary>
    public const int OracleInLimit = 1000;

    /// <summary>방언 능력을 따른 진입점</summary>
    public static InClauseResult Build(ISqlDialect dialect, string columnName, IEnumerable<object> values, int valuesPerLine = 10)
    {
        ArgumentNullException.ThrowIfNull(dialect);
        return BuildCore(columnName, values, valuesPerLine, dialect.MaxInListItems);
    }

    /// <summary>방언을 특정하지 않는 경우의 Oracle 입력 한도 호출</summary>
    public static InClauseResult Build(string columnName, IEnumerable<object> values, int valuesPerLine = 10)
    {
        return BuildCore(columnName, values, valuesPerLine, OracleInLimit);
    }

    private static InClauseResult BuildCore(string columnName, IEnumerable<object> values, int valuesPerLine, int maxInListItems)
    {
        // A blank name falls back to the placeholder COLUMN_NAME.
        var column = string.IsNullOrWhiteSpace(columnName) ? "COLUMN_NAME" : columnName.Trim();
        int nullCount = 0, duplicateCount = 0;
        // Duplicates are judged on the literal text. Bool true and int 1 both become "1" and count
        // as duplicates, while int 1 and string "1" become 1 and '1' and stay distinct.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var literals = new List<string>();

        foreach (var raw in values ?? Enumerable.Empty<object>())
        {
            if (raw is null || raw is DBNull) { nullCount++; continue; }   // IN에서는 NULL 제외(`= NULL` 오류 방지)
            var literal = ToLiteral(raw);
            if (literal.Length == 0) { nullCount++; continue; }            // 빈 문자열 방어
            if (!seen.Add(literal)) { duplicateCount++; continue; }        // 값 기준 중복 제거(출력 순서 유지)
            literals.Add(literal);
        }

        // If every value is null or a duplicate, Sql is empty and no limit warning is raised.
        if (literals.Count == 0)
            return new InClauseResult(string.Empty, 0, nullCount, duplicateCount, false) { MaxItems = maxInListItems };

        var sb = new StringBuilder();
        sb.Append(column).Append(" IN (");
        // For example, 25 literals with 10 per line give lines of 10, 10 and 5, with a trailing
        // comma on the first two.
        if (literals.Count <= valuesPerLine)
        {
            sb.Append(string.Join(", ", literals));
            sb.Append(')');
        }
        else
        {
            sb.AppendLine();
            for (int i = 0; i < literals.Count; i += valuesPerLine)
            {
                var chunk = literals.Skip(i).Take(valuesPerLine);
                sb.Append("    ").Append(string.Join(", ", chunk));
                if (i + valuesPerLine < literals.Count) sb.Append(',');
                sb.AppendLine();
            }
            sb.Append(')');
        }
        // The limit counts distinct literals only. For example, 1,001 values with one duplicate
        // give 1,000 and no warning.
        return new InClauseResult(sb.ToString(), literals.Count, nullCount, duplicateCount, literals.Count > maxInListItems)
        { MaxItems = maxInListItems };
    }

    private static string ToLiteral(object value)
    {
        return value switch
        {
            bool b => b ? "1" : "0",
            byte or sbyte or short or ushort or int or uint or long or ulong => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "0",
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            double d => d.ToString("R", CultureInfo.InvariantCulture),
            decimal m => m.ToString(CultureInfo.InvariantCulture),
            DateTime dt => dt.TimeOfDay == TimeSpan.Zero
                ? $"TO_DATE('{dt:yyyy-MM-dd}', 'YYYY-MM-DD')"
                : $"TO_DATE('{dt:yyyy-MM-dd HH:mm:ss}', 'YYYY-MM-DD HH24:MI:SS')",
            _ => Quote(value.ToString() ?? string.Empty)
        };
    }

    private static string Quote(string text)
        => "'" + text.Replace("'", "''") + "'";   // 이중 작은따옴표 이스케이프 필수
}
