namespace MelraFen.Core.Services;

/// <summary>
/// 單一資料表的基本 metadata。
/// </summary>
/// <param name="TableName">
/// DB 中的實際 table 名稱。
/// </param>
/// <param name="Comments">
/// 資料表的注釋。
/// </param>
/// <param name="Columns">
/// 欄位 metadata,具體 type 參考 <see cref="ColumnMeta"/>。
/// </param>
public record TableMeta(
    string TableName,
    string Comments,
    IReadOnlyList<ColumnMeta> Columns);

/// <summary>
/// 單一欄位的基本 metadata。
/// </summary>
/// <param name="ColumnName">欄位名稱。</param>
/// <param name="DataType">Oracle data type;例如 <c>VARCHAR2</c>、<c>NUMBER</c>、<c>DATE</c>、<c>CLOB</c>。</param>
/// <param name="DataLength">Oracle data length。</param>
/// <param name="Nullable">
/// Oracle nullable 欄位:<c>"Y"</c> 或 <c>"N"</c>。
/// </param>
/// <param name="DefaultValue">
/// 欄位的預設值,無定義時為 <c>null</c>。
/// </param>
/// <param name="Comments">
/// 欄位的注釋,無注釋時為 <c>null</c>。
/// </param>
/// <param name="IsPrimaryKey">
/// 是否為 Primary Key 欄位。
/// </param>
public record ColumnMeta(
    string ColumnName,
    string DataType,
    string DataLength,
    string Nullable,
    string? DefaultValue,
    string? Comments,
    bool IsPrimaryKey);
