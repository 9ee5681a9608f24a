namespace MelraFen.Core.Connection;

/// <summary>
/// 실행 직전 확인 ON 이, 운영 연결일 때만 확인을 요구하게 하는 규칙.
/// </summary>
public static class ProductionExecutionGuard
{
    /// <summary>
    /// 운영 연결 + 확인 옵션 ON — 그때만 확인한다.
    /// 운영 연결이어도 확인을 끄면 묻지 않는다. 운영이 아닌 연결은 옵션이 켜져 있어도 한 번도 묻지 않는다.
    /// </summary>
    public static bool RequiresConfirmation(bool isProductionConnection, bool confirmOptionEnabled)
    {
        // Both flags must hold, so a non-production connection never prompts, even with the option
        // on.
        return isProductionConnection && confirmOptionEnabled;
    }
}
