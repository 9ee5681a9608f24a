namespace MelraFen.Core.Services;

/// <summary>디버거 중단점 정보.</summary>
public record DebugBreakpoint(
    string ObjectName,
    int    Line,
    bool   IsEnabled,
    string Condition);
