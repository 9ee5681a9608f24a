namespace MelraFen.UI.ViewModels
{
    /// <summary>
    /// SQL 실행 오류(메시지, 오류 코드, 라인·열, 실행한 SQL, 행 제한 래핑 여부).
    /// </summary>
    public record ExecError(string Message, int? ErrorCode, int? Line, int? Position, string? Sql = null, bool WrappedByRowLimit = false);
}
