namespace MelraFen.Core.Report;

/// <summary>
/// 최근 리포트 한 건 — 언제·어떤 연결에서 만들었는지·무엇(항목 이름)·어떤 파일·어느 폴더인지. 클라이언트에게 최근 리포트 목록을 보여 준다
/// (Windows 서비스에서 작업한 것도 포함). 화면은 전용 파일에서 최신 N건
/// (<see cref="RecentReportLog.RecentLimit"/>)만 읽고, 나머지는 파일에 남는다.
/// </summary>
/// <remarks>
/// CreatedUtc는 공통 형식(UTC, DateTime.Kind=Utc)으로 보관한다 — 시간대를 붙이는 자리는 표시 레이어의 TimestampFormatter 하나뿐이다.
/// </remarks>
public sealed record RecentReportEntry
{
    public DateTime CreatedUtc { get; init; }
    /// <summary>
    /// The defaults are empty strings and empty arrays, never null, so an entry with missing fields
    /// can still be listed without null checks.
    /// </summary>
    public string Kind { get; init; } = string.Empty;
    public string ConnectionKey { get; init; } = string.Empty;
    public string ConnectionLabel { get; init; } = string.Empty;
    /// <summary>대상 계정 이름들.</summary>
    public IReadOnlyList<string> Targets { get; init; } = System.Array.Empty<string>();
    /// <summary>항목 이름들.</summary>
    public IReadOnlyList<string> Items { get; init; } = System.Array.Empty<string>();
    public IReadOnlyList<string> Files { get; init; } = System.Array.Empty<string>();
    public string Folder { get; init; } = string.Empty;
}
