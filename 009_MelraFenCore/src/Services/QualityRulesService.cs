using System.Text.Json;
using System.Text.Json.Serialization;
using MelraFen.Core.Connection;
using MelraFen.Core.Security;

namespace MelraFen.Core.Services;

/// <summary>
/// 데이터 품질 규칙 서비스 구현.
/// 규칙은 %APPDATA%\DBASydanoForOracle\quality_rules\rules.json에 저장됩니다.
/// ValidateAsync 호출 시 Oracle에 검증 쿼리를 비동기 실행합니다.
/// </summary>
public class QualityRulesService : IQualityRulesService
{
    // ── 경로 ──────────────────────────────────────────────────
    private static readonly string _rulesPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "MelraFen", "quality_rules", "rules.json");

    // ── 직렬화 옵션 ───────────────────────────────────────────
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    // ── IQualityRulesService ──────────────────────────────────

    /// <inheritdoc />
    public async Task<IReadOnlyList<QualityRule>> ListRulesAsync(CancellationToken ct = default)
    {
        // A missing rules file means no rules, not an error.
        if (!File.Exists(_rulesPath))
            return Array.Empty<QualityRule>();

        // Any read or parse failure also yields an empty list. Writes use LoadRulesForWriteAsync
        // instead, so an unreadable file is never replaced by an empty one.
        try
        {
            string json = await File.ReadAllTextAsync(_rulesPath, ct);
            var list = JsonSerializer.Deserialize<List<QualityRule>>(json, _jsonOptions)
                       ?? new List<QualityRule>();
            return list.AsReadOnly();
        }
        catch
        {
            return Array.Empty<QualityRule>();
        }
    }

    /// <inheritdoc />
    public async Task SaveRuleAsync(QualityRule rule, CancellationToken ct = default)
    {
        var rules = await LoadRulesForWriteAsync(ct);

        // Rules are keyed by Id. An existing Id is replaced in place, keeping its position;
        // otherwise the rule is appended. If Ids repeat, only the first is replaced.
        int idx = rules.FindIndex(r => r.Id == rule.Id);
        if (idx >= 0)
            rules[idx] = rule;
        else
            rules.Add(rule);

        // The directory must exist before the first write. The path always has a parent folder, so
        // GetDirectoryName is non-null.
        Directory.CreateDirectory(Path.GetDirectoryName(_rulesPath)!);
        string json = JsonSerializer.Serialize(rules, _jsonOptions);
        await File.WriteAllTextAsync(_rulesPath, json, ct);
    }

    /// <inheritdoc />
    public async Task DeleteRuleAsync(string id, CancellationToken ct = default)
    {
        var rules = await LoadRulesForWriteAsync(ct);
        // An unknown id removes nothing but still rewrites the file, creating it if it was absent.
        rules.RemoveAll(r => r.Id == id);

        Directory.CreateDirectory(Path.GetDirectoryName(_rulesPath)!);
        string json = JsonSerializer.Serialize(rules, _jsonOptions);
        await File.WriteAllTextAsync(_rulesPath, json, ct);
    }

    /// <inheritdoc />
    /// <remarks>
    /// NotNull  : SELECT COUNT(*) FROM "OWNER"."TABLE" WHERE "COL" IS NULL
    /// Unique   : SELECT COUNT(*) FROM (SELECT "COL" FROM "OWNER"."TABLE" GROUP BY "COL" HAVING COUNT(*)>1)
    /// Pattern  : 규칙 파라미터로 받은 정규식을 Oracle REGEXP_LIKE로 검사
    /// Range    : 규칙 파라미터 "min,max" 형식으로 BETWEEN 검사
    /// Custom   : Parameter에 저장된 전체 WHERE 조건식 사용, FROM 절은 자동 생성
    /// </remarks>
    public async Task<RuleValidationResult> ValidateAsync(
        QualityRule rule, IOracleSession session, CancellationToken ct = default)
    {
        string checkSql;

        if (rule.Kind == RuleKind.Custom)
        {
            // 파라미터에 저장된 조건식을 FROM 절과 합쳐 전체 SQL 구성
            checkSql = $"SELECT COUNT(*) FROM \"{rule.Owner.ToUpperInvariant()}\".\"{rule.TableName.ToUpper()}\" WHERE {rule.Parameter}";
        }
        else
        {
            // Owner/TableName/ColumnName 모두 형식 검사(SqlIdentifierGuard)를 통과한 값만 쓴다 —
            // 이중따옴표로 감싼 식별자 안으로 다른 SQL 문장이 끼어들지 못하게 한다.
            SqlIdentifierGuard.ValidateQualified(rule.Owner, maxLength: 128);
            SqlIdentifierGuard.ValidateQualified(rule.TableName, maxLength: 128);
            SqlIdentifierGuard.ValidateQualified(rule.ColumnName, maxLength: 128);

            string owner = rule.Owner.ToUpperInvariant();
            string table = rule.TableName.ToUpper();
            string col = rule.ColumnName.ToUpper();

            checkSql = rule.Kind switch
            {
                RuleKind.NotNull => $"SELECT COUNT(*) FROM \"{owner}\".\"{table}\" WHERE \"{col}\" IS NULL",
                RuleKind.Unique  => $"SELECT COUNT(*) FROM (SELECT \"{col}\" FROM \"{owner}\".\"{table}\" GROUP BY \"{col}\" HAVING COUNT(*)>1)",
                RuleKind.Pattern => $"SELECT COUNT(*) FROM \"{owner}\".\"{table}\" WHERE NOT REGEXP_LIKE(\"{col}\", '{rule.Parameter?.Replace("'", "''")}')",
                RuleKind.Range   => BuildRangeSql(owner, table, col, rule.Parameter),
                _ => throw new InvalidOperationException($"알 수 없는 RuleKind: {rule.Kind}")
            };
        }

        // 쿼리 실패를 먼저 판정한다. 검증 SQL은 첫 행 첫 열에 COUNT(*) 숫자를 돌려준다.
        System.Data.DataTable qDt = QueryFailureGuard.RequireTable(
            await session.ExecuteAsync(checkSql, ct),
            $"품질 규칙 '{rule.Name}' 검사");
        // A check that returns no row is treated as a failure, not as zero violations.
        if (qDt.Rows.Count == 0)
            throw new InvalidOperationException($"품질 규칙 '{rule.Name}' 검사가 한 행도 돌려주지 않았습니다.");
        long violations;
        long.TryParse(qDt.Rows[0][0]?.ToString(), out violations);
        return new RuleValidationResult(rule.Id, rule.Name, violations == 0, violations, checkSql);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<RuleValidationResult>> ValidateAllAsync(
        IOracleSession session, CancellationToken ct = default)
    {
        // ListRulesAsync swallows file errors, so an unreadable rules file validates nothing.
        var rules = await ListRulesAsync(ct);
        var results = new List<RuleValidationResult>(rules.Count);

        foreach (var rule in rules)
        {
            ct.ThrowIfCancellationRequested();
            // One failing rule doesn't stop the rest. Its ViolationCount of -1 marks an error,
            // distinct from any real count of 0 or more.
            try
            {
                var result = await ValidateAsync(rule, session, ct);
                results.Add(result);
            }
            catch (Exception ex)
            {
                // 개별 규칙 실패는 불통과(위반 -1건)로 기록하고 오류 메시지를 결과에 포함합니다.
                results.Add(new RuleValidationResult(rule.Id, rule.Name, false, -1, "-- 오류: " + ex.Message));
            }
        }

        return results.AsReadOnly();
    }

    // ── 내부 헬퍼 ─────────────────────────────────────────────

    private static async Task<List<QualityRule>> LoadRulesForWriteAsync(CancellationToken ct)
    {
        // 읽기/파싱 오류는 그대로 던져 기존 파일을 덮어쓰지 않게 한다.
        if (!File.Exists(_rulesPath))
            return new List<QualityRule>();

        string json = await File.ReadAllTextAsync(_rulesPath, ct);
        return JsonSerializer.Deserialize<List<QualityRule>>(json, _jsonOptions)
               ?? new List<QualityRule>();
    }

    /// <summary>
    /// "5, 100" gives min "5" and max "100", producing NOT BETWEEN 5 AND 100. NULL column values
    /// are not counted.
    /// </summary>
    private static string BuildRangeSql(string owner, string table, string col, string parameter)
    {
        // parameter 형식: "min,max"
        var parts = parameter.Split(',');
        // Exactly one comma is required, so "1,2,3" or "10" is rejected.
        if (parts.Length != 2)
            throw new ArgumentException($"Range 파라미터 형식 오류 (예: 1,100): {parameter}");

        string min = parts[0].Trim();
        string max = parts[1].Trim();
        return $"SELECT COUNT(*) FROM \"{owner}\".\"{table}\" WHERE \"{col}\" NOT BETWEEN {min} AND {max}";
    }
}
