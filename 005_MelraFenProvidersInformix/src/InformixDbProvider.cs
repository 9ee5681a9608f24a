using MelraFen.Abstractions;
using MelraFen.Core.Providers;
using System.Text;

namespace MelraFen.Providers.Informix;

/// <summary>
/// Informix 공급자.
///
/// 드라이버가 없어서 세션은 만들지 않아요(<see cref="InformixDriverGap"/>). 접속 문자열·방언·능력표는 드라이버 없이도 쓸 수 있어요.
/// 바인딩은 위치 방식(<c>?</c>)이에요 = <see cref="InformixSqlDialect.RewriteParameters"/>.
/// </summary>
public sealed class InformixDbProvider : DbProviderBase
{
    /// <summary>인스턴스는 무상태·스레드 안전이에요(다른 공급자들과 같은 규칙).</summary>
    public static InformixDbProvider Instance { get; } = new();

    /// <summary>Driver key that names the Informix server instance (INFORMIXSERVER).</summary>
    internal const string ServerKey = "Server";

    public override DbProviderId Id => DbProviderId.Informix;
    public override string DisplayName => "Informix";
    /// <summary>
    /// 9088 is the usual onsoctcp listener port.
    /// </summary>
    public override int DefaultPort => 9088;
    public override string LocalizationPrefix => "Informix";
    public override ISqlDialect Dialect => InformixSqlDialect.Instance;
    public override IProviderCapabilities Capabilities => InformixProviderCapabilities.Instance;

    /// <summary>
    /// 연결 문자열은 <c>Host=;Service=port;Server=;Protocol=onsoctcp;[Database=;]UID=;PWD=</c> 예요.
    /// 서버 이름(INFORMIXSERVER)은 접속 정보에 자리가 없어서 Extra 의 <c>Server</c> 키로 받아요.
    /// </summary>
    protected override string BuildVendorConnectionString(DbConnectionInfo info, int port)
    {
        // The mode check runs first, as in Db2, so a non-Normal mode is reported even when the
        // server name is also missing.
        if (info.Mode != DbConnectionMode.Normal)
        {
            throw new NotSupportedException(
                $"Informix 에는 {info.Mode} 접속 모드가 없어요 (SYSDBA·SYSOPER 는 Oracle 축이에요). "
                + "Informix 의 DBA 는 접속 옵션이 아니라 데이터베이스에 부여된 권한이라 여기서 고르는 것이 아니에요. "
                + "조용히 일반 접속으로 바꾸면, 관리자로 붙었다고 믿는 채 권한이 다른 세션이 열려요.");
        }

        // Extra compares keys ignoring case, so "server" finds it too.
        info.Extra.TryGetValue(ServerKey, out var server);

        // The driver needs Server in every case: without it, it ignores the rest of the string and
        // falls back to environment settings, which would connect somewhere the user never named.
        if (string.IsNullOrWhiteSpace(server))
        {
            throw new ArgumentException(
                "Informix 는 서버 이름(INFORMIXSERVER)이 필수예요 — 접속 정보의 추가 옵션에 Server=<서버 이름> 을 넣어 주세요. "
                + "비워 두면 드라이버가 나머지 값을 무시하고 환경 변수의 서버로 붙으러 가요.", nameof(info));
        }

        // Example: host "ifx1", port 9088, server "ol_informix" and database "stores" give
        // "Host=ifx1;Service=9088;Server=ol_informix;Protocol=onsoctcp;Database=stores;UID=…;PWD=…".
        var b = new StringBuilder(160);
        b.Append("Host=").Append(QuoteValueIfNeeded(info.Host)).Append(';');
        b.Append("Service=").Append(port.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(';');
        b.Append("Server=").Append(QuoteValueIfNeeded(server)).Append(';');
        b.Append("Protocol=onsoctcp;");
        // Without a database the driver opens a server-only connection, so a blank name is left
        // out rather than refused.
        if (!string.IsNullOrWhiteSpace(info.Database))
        {
            b.Append("Database=").Append(QuoteValueIfNeeded(info.Database)).Append(';');
        }
        b.Append("UID=").Append(QuoteValueIfNeeded(info.UserId)).Append(';');
        b.Append("PWD=").Append(QuoteValueIfNeeded(info.Password));

        // Extra 는 드라이버 키 그대로 붙여요(Client_Locale 같은 것) — 이름을 번역하면 안 돼요. Server 는 위에서 이미 썼어요.
        foreach (var (key, value) in info.Extra)
        {
            if (string.Equals(key, ServerKey, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            b.Append(';').Append(key).Append('=').Append(QuoteValueIfNeeded(value));
        }
        return b.ToString();
    }

    /// <inheritdoc />
    public override IDbSession CreateSession(DbConnectionInfo info)
    {
        // The null check comes first, so a null info raises ArgumentNullException rather than
        // NotSupportedException.
        ArgumentNullException.ThrowIfNull(info);
        throw new NotSupportedException(InformixDriverGap.Reason);
    }

    /// <inheritdoc />
    public override IMetadataRepository CreateMetadataRepository(IDbSession session)
    {
        throw new NotSupportedException(
            "Informix 메타데이터 저장소(IMetadataRepository)는 아직 없어요 — 세션을 만들 드라이버부터 없어요. "
            + "Informix 는 데이터베이스마다 systables·syscolumns 같은 자체 카탈로그를 써요 — "
            + "표준 INFORMATION_SCHEMA 가 없어서 MySQL 경로를 재활용할 수 없어요. "
            + "빈 구현을 돌려주면 화면이 '테이블 0개' 로 보여요.");
    }

    /// <inheritdoc />
    public override IErrorTranslator CreateErrorTranslator()
    {
        throw new NotSupportedException(
            "Informix 오류 번역기(IErrorTranslator)는 아직 없어요 — 번역할 오류를 낼 드라이버부터 없어요.");
    }
}
