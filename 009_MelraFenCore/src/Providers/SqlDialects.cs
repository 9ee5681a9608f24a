using MelraFen.Abstractions;

namespace MelraFen.Core.Providers;

/// <summary>
/// 방언 조회 지점. 방언은 등록된 프로바이더가 들고 있는 인스턴스를 그대로 쓴다.
/// "지원하지 않는 DB" 기본값은 아예 없다 — 여기서 Oracle 을 돌려주면 다른 DB 접속이 자기도 모르게 Oracle 문법을 내보낸다.
/// </summary>
public static class SqlDialects
{
    public static ISqlDialect For(DbProviderId id)
    {
        // Reads only the static default list. Providers added through an instance's Register are
        // not seen here.
        if (DbProviderRegistry.TryGetDefault(id, out var provider))
            return provider.Dialect;

        if (id == DbProviderId.Unknown)
        {
            throw new NotSupportedException(
                $"어느 DB 제품인지 정해지지 않았어요(DbProviderId.Unknown). " +
                $"여기서 Oracle 방언을 대신 돌려주면, 저장된 접속 정보에 벤더 칸이 비어 있는 것만으로 MySQL 접속에 Oracle 문법이 나가요.");
        }

        throw new NotSupportedException(
            $"{id} 방언(ISqlDialect)은 아직 없어요 — 그 벤더의 프로바이더가 등록되지 않았어요. " +
            $"여기서 Oracle 문법을 대신 돌려주면 연결은 되는데 문법이 어긋난 SQL 이 조용히 나가요.");
    }

    /// <summary>
    /// Same lookup as For; Unknown always gives false.
    /// </summary>
    public static bool IsImplemented(DbProviderId id)
        => DbProviderRegistry.TryGetDefault(id, out _);
}
