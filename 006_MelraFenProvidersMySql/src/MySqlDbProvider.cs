/*
 * Plugs MySQL into DbProviderBase by returning fixed identity values and singletons for the
 * dialect and capabilities, building MySqlConnector connection strings from DbConnectionInfo, and
 * opening MySqlSession objects. The metadata-repository and error-translator factories throw
 * NotSupportedException on every call.
 */
namespace MelraFen.Providers.MySql;

using System.Data.Common;
using MelraFen.Abstractions;
using MelraFen.Core.Providers;

/// <summary>
/// MySQL 축 DB 제공자. 연결·방언·권한 판독기는 완성했고,
/// 카탈로그 저장소와 오류 번역기는 아직 없어요 — 그때까지
/// 만들기 메서드는 빈 화면 대신 왜 비었는지 말하는 예외를 던져요.
/// </summary>
public sealed class MySqlDbProvider : DbProviderBase
{
    public static MySqlDbProvider Instance { get; } = new();

    public override DbProviderId Id => DbProviderId.MySql;

    public override string DisplayName => "MySQL";

    public override int DefaultPort => 3306;

    public override string LocalizationPrefix => "MySql";

    public override ISqlDialect Dialect => MySqlSqlDialect.Instance;

    public override IProviderCapabilities Capabilities => MySqlProviderCapabilities.Instance;

    protected override string BuildVendorConnectionString(
        DbConnectionInfo info, int port)
    {
        if (info.Mode != DbConnectionMode.Normal)
        {
            throw new NotSupportedException(
                $"MySQL 에는 {info.Mode} 접속 모드가 없어요 (SYSDBA·SYSOPER 는 Oracle 축이에요). "
                + "조용히 일반 접속으로 바꾸면, 관리자로 붙었다고 믿는 채 권한이 다른 세션이 열려요.");
        }

        // Pooling is off, so each session opens its own physical connection, and a connect attempt
        // times out after 10 seconds; AllowUserVariables lets SQL containing @variables run
        // without those names being treated as missing parameters.
        var builder = new MySqlConnector.MySqlConnectionStringBuilder
        {
            Server = info.Host,
            Port = (uint)port,
            UserID = info.UserId,
            Password = info.Password,
            ConnectionTimeout = 10,
            Pooling = false,
            AllowUserVariables = true,
        };
        // A blank or whitespace database name leaves Database unset, so the connection opens with
        // no default schema.
        if (!string.IsNullOrWhiteSpace(info.Database))
        {
            builder.Database = info.Database;
        }
        // Extra entries are applied last, so a key such as Pooling or Port set there overrides the
        // values assigned above.
        foreach (var (key, value) in info.Extra)
        {
            // MySQL 전용 매개변수(SSL Mode 등)를 그대로 실어요.
            builder[key] = value;
        }
        return builder.ConnectionString;
    }

    public override IDbSession CreateSession(DbConnectionInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);
        return new MySqlSession(info);
    }

    public override IMetadataRepository CreateMetadataRepository(IDbSession session)
        => throw new NotSupportedException(
            "MySQL 메타데이터 저장소(IMetadataRepository)는 아직 없어요. 지금 카탈로그 SQL 은 Oracle 전용으로 ObjectBrowserRepository 와 서비스 67개에 흩어져 있어요 (impl_c5 W1). 빈 구현을 돌려주면 화면이 '테이블 0개' 로 보여요.");

    public override IErrorTranslator CreateErrorTranslator()
        => throw new NotSupportedException(
            "MySQL 오류 번역기(IErrorTranslator)는 아직 없어요. 지금 쓰는 것은 이 어셈블리의 MySqlErrorClassifier 예요 (번호 → DbFailureKind 분류표).");
}
