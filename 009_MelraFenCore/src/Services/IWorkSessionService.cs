namespace MelraFen.Core.Services;

/// <summary>
/// 작업환경 저장/불러오기 서비스.
/// </summary>
public interface IWorkSessionService
{
    /// <summary>현재 탭 상태를 작업환경 이름으로 저장.</summary>
    Task SaveAsync(string name, IReadOnlyList<TabState> tabs, CancellationToken ct = default);

    /// <summary>저장된 작업환경 목록 반환.</summary>
    Task<IReadOnlyList<WorkSession>> ListAsync(CancellationToken ct = default);

    /// <summary>특정 작업환경 불러오기</summary>
    Task<WorkSession> LoadAsync(string name, CancellationToken ct = default);

    /// <summary>작업환경 삭제</summary>
    Task DeleteAsync(string name, CancellationToken ct = default);
}
