namespace MelraFen.Core.Services;

/// <summary>
/// 데이터 패치 스크립트. RollbackSqls[i] undoes ApplySqls[i]; the counts tell how many diff rows
/// of each kind the script covers.
/// </summary>
public record PatchScript(
    IReadOnlyList<string> ApplySqls,
    IReadOnlyList<string> RollbackSqls,
    int InsertCount,
    int UpdateCount,
    int DeleteCount);
