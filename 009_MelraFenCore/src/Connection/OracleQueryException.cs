namespace MelraFen.Core.Connection;

/// <summary>
/// 쿼리 실행 실패. <c>ErrorCode</c> 는 DB 가 실제로 준 번호이며, 번호를 받지 못했으면 null 이다.
/// </summary>
public class OracleQueryException : System.Exception
{
    public string? Sql { get; }

    public int? ErrorCode { get; }

    public OracleQueryException(string message, string? sql)
        : this(message, sql, null)
    {
    }

    public OracleQueryException(string message, string? sql, int? errorCode)
        : base(message)
    {
        Sql = sql;
        // Stays null when no number was received, so a null here never stands for a real database
        // code.
        ErrorCode = errorCode;
    }
}
