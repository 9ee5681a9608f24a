using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using MelraFen.Core.Connection;

namespace MelraFen.Core.Tuning;

/// <summary>
/// SQL 한 문장을 실행해 결과의 지문(행 수, 순서 포함 해시, 순서 무시 해시, 샘플 행)을 만든다.
/// 값은 열 순서대로만 비교한다 — 열 이름(별칭)이 달라도 같은 값이면 같은 결과다.
/// 보낸 SQL 은 고치지 않는다. 시간 한도를 넘기면 실패로 돌려준다(호출자의 취소는 그대로 던진다).
/// </summary>
public sealed class SqlResultFingerprintService : ISqlResultFingerprintService
{
    public async Task<SqlFingerprintResult> ComputeAsync(
        IOracleSession session, string sql, FingerprintOptions options, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(options);
        if (string.IsNullOrWhiteSpace(sql))
            return new SqlFingerprintResult { Executed = false, Succeeded = false, ErrorMessage = "SQL 이 비어 있어요." };

        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(options.Timeout);

        DataTable? table;
        try
        {
            var result = await session.ExecuteAsync(sql, limit.Token).ConfigureAwait(false);
            if (!result.IsSuccess)
                return Failed(result.ErrorMessage ?? "실행에 실패했어요.");
            table = result.Data;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return Failed($"시간 한도({options.Timeout.TotalSeconds:0}초)를 넘겼어요.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Failed(ex.Message);
        }

        if (table is null)
            return Failed("결과 표가 없어요 — 조회(SELECT) 결과만 비교할 수 있어요.");

        int rowCount = table.Rows.Count;
        int keep = Math.Max(0, options.KeepRowsMax);
        int hashed = Math.Min(rowCount, keep);
        int columns = table.Columns.Count;

        // Ordered hash: the column count, then each kept row in the order the database returned it.
        using var ordered = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        ordered.AppendData(Encoding.UTF8.GetBytes("cols:" + columns.ToString(CultureInfo.InvariantCulture) + "\n"));
        var rowHashes = new List<string>(hashed);
        for (int r = 0; r < hashed; r++)
        {
            var rowBytes = Encoding.UTF8.GetBytes(CanonicalRow(table.Rows[r], columns));
            ordered.AppendData(rowBytes);
            rowHashes.Add(Convert.ToHexString(SHA256.HashData(rowBytes)));
        }
        var orderedHash = Convert.ToHexString(ordered.GetHashAndReset());

        // Unordered hash: the sorted multiset of row hashes. It only means something when every
        // row took part; a prefix of a differently ordered result is a different subset.
        bool unorderedAvailable = rowCount <= keep;
        string? unorderedHash = null;
        if (unorderedAvailable)
        {
            rowHashes.Sort(StringComparer.Ordinal);
            var joined = "cols:" + columns.ToString(CultureInfo.InvariantCulture) + "\n" + string.Join("\n", rowHashes);
            unorderedHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(joined)));
        }

        return new SqlFingerprintResult
        {
            Executed = true,
            Succeeded = true,
            OrderedHash = orderedHash,
            UnorderedAvailable = unorderedAvailable,
            UnorderedHash = unorderedHash,
            UnorderedSkippedReason = unorderedAvailable
                ? null
                : $"행이 {rowCount:N0}건으로 비교 한도({keep:N0}건)를 넘어 순서 무시 비교를 할 수 없어요.",
            RowCount = rowCount,
            SampleRows = Sample(table, Math.Max(0, options.DiffSampleRows)),
        };
    }

    private static SqlFingerprintResult Failed(string message)
        => new() { Executed = true, Succeeded = false, ErrorMessage = message };

    /// <summary>
    /// 한 행의 표준 표기: 값마다 형식 태그와 불변 문화권 문자열, 구분은 U+001F, 끝은 줄바꿈.
    /// 숫자는 끝의 0 을 떼서 1.0 과 1.00 이 같게 본다.
    /// </summary>
    private static string CanonicalRow(DataRow row, int columns)
    {
        var sb = new StringBuilder();
        for (int c = 0; c < columns; c++)
        {
            if (c > 0) sb.Append('\u001F');
            sb.Append(CanonicalValue(row[c]));
        }
        return sb.Append('\n').ToString();
    }

    private static string CanonicalValue(object? value) => value switch
    {
        null or DBNull => "\u2400",
        string s => "s:" + s,
        decimal d => "n:" + TrimNumber(d.ToString(CultureInfo.InvariantCulture)),
        double d => "n:" + TrimNumber(d.ToString("R", CultureInfo.InvariantCulture)),
        float f => "n:" + TrimNumber(f.ToString("R", CultureInfo.InvariantCulture)),
        byte or sbyte or short or ushort or int or uint or long or ulong
            => "n:" + Convert.ToString(value, CultureInfo.InvariantCulture),
        DateTime dt => "t:" + dt.ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture),
        DateTimeOffset dto => "t:" + dto.ToString("o", CultureInfo.InvariantCulture),
        TimeSpan ts => "i:" + ts.ToString("c", CultureInfo.InvariantCulture),
        byte[] bytes => "b:" + Convert.ToHexString(bytes),
        bool b => b ? "n:1" : "n:0",
        _ => "o:" + Convert.ToString(value, CultureInfo.InvariantCulture),
    };

    private static string TrimNumber(string s)
    {
        if (s.Contains('E') || s.Contains('e') || !s.Contains('.')) return s;
        s = s.TrimEnd('0');
        return s.EndsWith('.') ? s[..^1] : s;
    }

    private static IReadOnlyList<IReadOnlyDictionary<string, object?>> Sample(DataTable table, int max)
    {
        var rows = new List<IReadOnlyDictionary<string, object?>>(Math.Min(max, table.Rows.Count));
        for (int r = 0; r < table.Rows.Count && r < max; r++)
        {
            var dict = new Dictionary<string, object?>(table.Columns.Count, StringComparer.Ordinal);
            foreach (DataColumn col in table.Columns)
            {
                var v = table.Rows[r][col];
                // Duplicate column names (SELECT a.x, b.x) keep the first value under the name.
                dict.TryAdd(col.ColumnName, v is DBNull ? null : v);
            }
            rows.Add(dict);
        }
        return rows;
    }
}
