using MelraFen.Core.Models;

namespace MelraFen.Core.Services;

/// <summary>워크스페이스(중앙 자리) 저장소를 뷰모델로부터 숨긴다.</summary>
public interface IWorkspaceService
{
    /// <summary>트리 전체를 읽는다. SQL 본문은 들어 있지 않다(지연 적재).</summary>
    Task<IReadOnlyList<WorkspaceNode>> LoadTreeAsync(CancellationToken ct = default);

    /// <summary>트리 전체를 원자적으로 덮어쓴다. SQL 본문에는 손대지 않는다.</summary>
    Task SaveTreeAsync(IReadOnlyList<WorkspaceNode> roots, CancellationToken ct = default);

    /// <summary>활성 문장의 SQL 본문. 비어 있으면 파일을 만들지 않고 "" 를 돌려준다.</summary>
    Task<string> ReadSqlAsync(string workId, CancellationToken ct = default);

    /// <summary>빈 문장은 파일로 만들지 않고, 기존 파일도 지운다(고아 파일 방지).</summary>
    Task WriteSqlAsync(string workId, string sql, CancellationToken ct = default);

    /// <summary>없어도 성공한다 — 창고칸 삭제·빈 폴더 제거가 실패하면 안 된다.</summary>
    Task DeleteSqlAsync(string workId, CancellationToken ct = default);
}
