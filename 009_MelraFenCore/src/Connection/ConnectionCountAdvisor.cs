namespace MelraFen.Core.Connection;

/// <summary>
/// 축 D — 열린 접속 수가 부담될 때 경고할지 판정한다. 소프트 경고 임계점을 넘으면 경고한다.
/// </summary>
public static class ConnectionCountAdvisor
{
    public const int SoftWarnThreshold = 8;

    /// <summary>
    /// The test is strictly greater: 8 connections do not warn, 9 do.
    /// </summary>
    public static bool ShouldWarn(int openConnectionCount)
        => openConnectionCount > SoftWarnThreshold;
}
