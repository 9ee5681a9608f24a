using System.Data.Common;
using MelraFen.Abstractions;
using MelraFen.Core.Providers;
using Microsoft.Data.SqlClient;

namespace MelraFen.Providers.MSSql;

/// <summary>
/// SQL Server(SQL Server 2012~) 공급자.
/// 지금은 접속 문자열과 세션(SQL 실행 경계)만 제공해요. 메타데이터 저장소와 오류 번역기는 아직 없어요.
/// </summary>
public sealed class MsSqlDbProvider : DbProviderBase
{
    public static MsSqlDbProvider Instance { get; } = new();

    public override DbProviderId Id => DbProviderId.SqlServer;
    public override string DisplayName => "SQL Server";
    /// <summary>
    /// 1433 is SQL Server's standard TCP port.
    /// </summary>
    public override int DefaultPort => 1433;
    public override string LocalizationPrefix => "MsSql";
    public override ISqlDialect Dialect => MsSqlSqlDialect.Instance;
    public override IProviderCapabilities Capabilities => MsSqlProviderCapabilities.Instance;

    protected override string BuildVendorConnectionString(DbConnectionInfo info, int port)
    {
        if (info.Mode != DbConnectionMode.Normal)
        {
            // 관리형 모드는 Oracle AS SYSDBA/SYSOPER 에서 왔어요. MSSQL 에는 이에 해당하는 접속 모드가 없어요 —
            // SQL Server 의 sysadmin 은 세션을 여는 방법이 아니라 로그인에 부여된 서버 역할이에요.
            // 조용히 일반 접속으로 바꾸면, 사용자가 관리자로 붙어 있다고 믿는 채로 권한이 다른 세션이 남아요.
            throw new NotSupportedException(
                $"SQL Server 에는 {info.Mode} 접속 모드가 없어요 (SYSDBA·SYSOPER 는 Oracle 축이에요). "
                + "MSSQL 의 sysadmin 은 접속 옵션이 아니라 로그인에 부여된 서버 역할이라 여기서 고르는 것이 아니에요. "
                + "조용히 일반 접속으로 바꾸면, 관리자로 붙었다고 믿는 채 권한이 다른 세션이 열려요.");
        }

        // SQL Server puts the port after a comma, not a colon: host "db1" with port 1433 gives the
        // data source "db1,1433". ConnectTimeout is in seconds. With pooling off, every open is a
        // new physical login and every close really disconnects.
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = $"{info.Host},{port}",
            UserID = info.UserId,
            Password = info.Password,
            ConnectTimeout = 10,
            Pooling = false,
        };

        // A blank or whitespace-only database leaves InitialCatalog unset, so the server picks the
        // login's default database.
        if (!string.IsNullOrWhiteSpace(info.Database))
        {
            builder.InitialCatalog = info.Database;
        }

        // Extra is applied last, so its keys override everything set above, including timeout,
        // pooling and catalog. A keyword the builder does not know makes it throw.
        foreach (var (key, value) in info.Extra)
        {
            builder[key] = value;
        }

        return builder.ConnectionString;
    }

    public override IDbSession CreateSession(DbConnectionInfo info)
    {
        // Rejects null here rather than later inside the session.
        ArgumentNullException.ThrowIfNull(info);
        return new MsSqlSession(info);
    }

    public override IMetadataRepository CreateMetadataRepository(IDbSession session)
        => throw new NotSupportedException(
            "SQL Server 메타데이터 저장소(IMetadataRepository)는 아직 없어요. "
            + "지금 카탈로그 SQL 은 Oracle 전용으로 ObjectBrowserRepository 와 서비스들에 흩어져 있어요 (impl_c5 W1). "
            + "게다가 MSSQL 은 이름이 3단이라 트리가 한 단 더 깊어져요 — 빈 구현을 돌려주면 화면이 '테이블 0개' 로 보여요.");

    public override IErrorTranslator CreateErrorTranslator()
        => throw new NotSupportedException(
            "SQL Server 오류 번역기(IErrorTranslator)는 아직 없어요. 지금 쓰는 것은 이 어셈블리의 MsSqlErrorClassifier 예요 (번호 → DbFailureKind 분류표).");
}
