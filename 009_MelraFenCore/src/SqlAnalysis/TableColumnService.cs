using MelraFen.Core.Connection;

namespace MelraFen.Core.SqlAnalysis;

/// <summary>
/// Oracle 테이블 컬럼 정보 제공 서비스
/// Oracle(ALL_TAB_COLUMNS) 조회 — IOracleSession 주입 경로로 실행
/// </summary>
public class TableColumnService
{
	private readonly IOracleSession _session;

	public TableColumnService(IOracleSession session)
	{
		_session = session;
	}

	/// <summary>
	/// 지정한 Oracle 테이블의 컬럼 목록 반환
	/// </summary>
	public async Task<List<ColumnInfo>> GetColumnsAsync(string tableName, string? owner = null)
	{
		(string? effOwner, string tbl) = ObjectBrowserRepository.SplitQualified(tableName, owner);
		// Only the fixed text ":owner" or USER is interpolated. The owner value itself is always
		// bound. Without an owner, USER limits the query to the current schema.
		var ownerFilter = effOwner != null ? ":owner" : "USER";
		// table_name is compared exactly as bound, so the name must match the stored dictionary
		// case.
		var parameters = new Dictionary<string, object?> { ["tableName"] = tbl };
		if (effOwner != null)
			parameters["owner"] = effOwner;

		// NVL turns NULL lengths into 0, because Convert.ToInt32 on DBNull throws. Rows are read
		// by position 0 to 6, so this select list order must stay fixed.
		var sql = $@"SELECT column_name,
       data_type,
       NVL(data_length, 0)     AS data_length,
       NVL(data_precision, 0)  AS data_precision,
       NVL(data_scale, 0)      AS data_scale,
       nullable,
       data_default
FROM   all_tab_columns
WHERE  table_name = :tableName
  AND  owner = {ownerFilter}
ORDER  BY column_id";

		var result = await _session.ExecuteAsync(sql, parameters);

		// 실패한 result 를 Rows 접근으로 넘기지 않는다.
		var rows = QueryFailureGuard.RequireTable(result, $"{(effOwner != null ? effOwner + "." : "")}{tbl} 컬럼 목록(ALL_TAB_COLUMNS)");

		var columns = new List<ColumnInfo>();
		// An unknown table yields zero rows and therefore an empty list, not an error.
		foreach (System.Data.DataRow row in rows.Rows)
		{
			// A NULL cell comes back as DBNull, whose ToString is empty, so the data type becomes
			// "".
			var dataType = row[1]?.ToString() ?? "";
			var dataLen = Convert.ToInt32(row[2]);
			var precision = Convert.ToInt32(row[3]);
			var scale = Convert.ToInt32(row[4]);

			columns.Add(new ColumnInfo
			{
				Name = row[0]?.ToString() ?? "",
				DataType = FormatType(dataType, dataLen, precision, scale),
				Nullable = (row[5]?.ToString() == "Y"),
				DataDefault = row[6]?.ToString() ?? ""
			});
		}
		return columns;
	}

	/// <summary>
	/// 여러 Oracle 테이블의 컬럼을 한 번에 조회하여 Dictionary로 반환
	/// Key: 테이블명, Value: 컬럼 목록
	/// </summary>
	public async Task<Dictionary<string, List<ColumnInfo>>> GetColumnsForTablesAsync(IEnumerable<string> tableNames, string? owner = null)
	{
		// Keys ignore case, and Distinct uses the same comparer. So "emp" and "EMP" are queried
		// once, keyed by the first spelling seen.
		var result = new Dictionary<string, List<ColumnInfo>>(StringComparer.OrdinalIgnoreCase);

		foreach (var tableName in tableNames.Distinct(StringComparer.OrdinalIgnoreCase))
		{
			// Tables are queried one after another. An exception for any table ends the whole
			// call, and the dictionary built so far is lost.
			result[tableName] = await GetColumnsAsync(tableName, owner);
		}

		return result;
	}

	/// <summary>
	/// Oracle 데이터 타입 문자열 포맷팅
	/// 예: VARCHAR2(100), NUMBER(10,2), DATE
	/// </summary>
	private static string FormatType(string dataType, int length, int precision, int scale)
	{
		// Examples: NUMBER with precision 10 and scale 2 gives NUMBER(10,2); precision 10 and
		// scale 0 or negative gives NUMBER(10); precision 0 (NULL via NVL) gives NUMBER. For
		// character types, length is data_length, a byte count. All other types pass through
		// unchanged.
		return dataType switch
		{
			"NUMBER" when precision > 0 && scale > 0 => $"NUMBER({precision},{scale})",
			"NUMBER" when precision > 0 => $"NUMBER({precision})",
			"NUMBER" => "NUMBER",
			"VARCHAR2" or "CHAR" or "NVARCHAR2" => $"{dataType}({length})",
			_ => dataType
		};
	}
}

/// <summary>
/// 테이블 컬럼 정보
/// </summary>
public class ColumnInfo
{
	public string Name { get; set; } = string.Empty;
	public string DataType { get; set; } = string.Empty;
	public bool Nullable { get; set; }
	public string DataDefault { get; set; } = string.Empty;
	public bool IsPk { get; set; }
	public string FkRefTable { get; set; } = string.Empty;
}
