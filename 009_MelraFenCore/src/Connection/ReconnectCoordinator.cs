namespace MelraFen.Core.Connection;

/// <summary>
/// 옛 세션 스키마 캐시를 폐기하고 각 holder를 새 세션에 결속하는 코디네이터.
/// 스키마 캐시의 갱신 출처는 <see cref="SetSchemas"/> 하나뿐이다.
/// </summary>
public class ReconnectCoordinator
{
    private readonly System.Collections.Generic.List<string> _schemas = new();

    /// <summary>자동완성·스키마 선택 콤보가 보는 스키마 개요. 외부 쓰기를 막기 위해 읽기 전용 노출.</summary>
    public System.Collections.Generic.IReadOnlyList<string> Schemas => _schemas;

    /// <summary>관찰용 — 마지막 <see cref="Reconnect"/>이 결속한 세션.</summary>
    public System.Guid? CurrentSessionId { get; private set; }

    /// <summary>스키마 캐시를 비워 다음 질의 때 다시 로딩하도록 신호한다.</summary>
    public void Invalidate() => _schemas.Clear();

    /// <summary>로그인 성공 시 호출 — 옛 캐시 폐기 + 각 holder를 새 세션에 결속.</summary>
    public void Reconnect(IOracleSession newSession, System.Collections.Generic.IReadOnlyList<ISessionBound> holders)
    {
        // The cache is cleared first so no holder sees the old session's schemas. It stays empty
        // until SetSchemas runs.
        Invalidate();
        CurrentSessionId = newSession.Id;
        foreach (var holder in holders)
        {
            // If one holder throws, later holders stay bound to the old session, while
            // CurrentSessionId already names the new one.
            holder.RebindSession(newSession);
        }
    }

    /// <summary>스키마 개요를 새 값으로 바꾼다 — 로딩의 유일한 출구.</summary>
    public void SetSchemas(System.Collections.Generic.IEnumerable<string> schemas)
    {
        _schemas.Clear();
        _schemas.AddRange(schemas);
    }
}
