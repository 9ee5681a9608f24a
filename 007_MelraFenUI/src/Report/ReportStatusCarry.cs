namespace MelraFen.UI.Report;

/// <summary>
/// 상태란의 이어쓰기 — 「저장했습니다」 다음에 「목차를 읽지 못해…」가 올라오면 저장 했다는 사실이 사라진다.
/// 붙잡아 둔 알림을 새로 적힌 줄보다 먼저 보인다.
/// </summary>
public sealed class ReportStatusCarry
{
    /// <summary>
    /// Once set, this is only ever replaced by another non-blank message and is never cleared, so
    /// it wins over every later refreshed line.
    /// </summary>
    private string? _message;

    /// <summary>줄을 지우기 전에, 이번에 적힌 것은 붙잡아 둔다.</summary>
    public void Keep(string? message)
    {
        // 비어 있으면 아무것도 바꾸지 않는다 — 빈 줄이 붙잡아 둔 알림을 덮지 않게.
        if (!string.IsNullOrWhiteSpace(message)) _message = message;
    }

    /// <summary>둘레가 적은 줄보다 붙잡아 둔 알림이 먼저다.</summary>
    public string? After(string? refreshedLine) => _message ?? refreshedLine;
}
