/*
 * Describes Db2 to the shared provider framework: a fixed id, display name, default port, dialect
 * and capability table, plus a builder that turns connection info into a driver connection string.
 * Creating a session, a metadata repository or an error translator each throws
 * NotSupportedException, so the caller fails at once instead of getting an object that breaks
 * later. Db2ProviderBootstrap places the single shared Instance into a registry, either the
 * default one or one passed in by the caller.
 */
using MelraFen.Abstractions;
using MelraFen.Core.Diagnostics;
using MelraFen.Core.Providers;
using System.Text;

namespace MelraFen.Providers.Db2;

/// <summary>
/// IBM Db2 공급자.
///
/// 이 클래스는 새 독립 공급자이지, 다른 공급자를 상속하지 않아요.
/// 바인딩은 위치 방식(<c>?</c>)이라 순서가 의미인 자리 = <see cref="Db2SqlDialect.RewriteParameters"/> 와 <see cref="Db2PositionalSql"/>.
/// </summary>
public sealed class Db2DbProvider : DbProviderBase
{
    /// <summary>인스턴스는 무상태·스레드 안전이에요(다른 공급자들과 같은 규칙).</summary>
    public static Db2DbProvider Instance { get; } = new();

    public override DbProviderId Id => DbProviderId.Db2;
    public override string DisplayName => "Db2";
    public override int DefaultPort => 50000;
    public override string LocalizationPrefix => "Db2";
    public override ISqlDialect Dialect => Db2SqlDialect.Instance;
    public override IProviderCapabilities Capabilities => Db2ProviderCapabilities.Instance;

    /// <summary>
    /// 연결 문자열은 <c>Server=host:port;Database=;UID=;PWD=;</c> 예요.
    /// </summary>
    protected override string BuildVendorConnectionString(DbConnectionInfo info, int port)
    {
        // Any mode other than Normal is rejected before anything is built, so an administrative
        // mode chosen elsewhere never quietly becomes an ordinary session.
        if (info.Mode != DbConnectionMode.Normal)
        {
            throw new NotSupportedException(
                $"Db2 에는 {info.Mode} 접속 모드가 없어요 (SYSDBA·SYSOPER 는 Oracle 축이에요). "
                + "Db2 의 SYSADM·DBADM 은 접속 옵션이 아니라 authid 에 부여된 권한이라 여기서 고르는 것이 아니에요. "
                + "조용히 일반 접속으로 바꾸면, 관리자로 붙었다고 믿는 채 권한이 다른 세션이 열려요.");
        }

        // This check runs before the string is assembled. Null, empty and whitespace-only names
        // all throw ArgumentException here instead of reaching the driver.
        if (string.IsNullOrWhiteSpace(info.Database))
        {
            throw new ArgumentException(
                "Db2 는 데이터베이스 이름이 필수예요 — 접속 하나가 데이터베이스 하나에 묶여 있어서 이름 없이는 붙을 곳이 없어요(SQL Server 처럼 '로그인의 기본 DB' 라는 것이 없어요). "
                + "비워 둔 채 보내면 드라이버가 알아보기 힘든 오류를 내니 여기서 먼저 막아요.", nameof(info));
        }

        // Keys are written in a fixed order (Server, Database, UID, PWD, Connect Timeout), and
        // each value passes through QuoteValueIfNeeded. Example: host db1, port 50000 and database
        // SAMPLE give "Server=db1:50000;Database=SAMPLE;UID=…;PWD=…;Connect Timeout=10" when no
        // value needs quoting.
        var b = new StringBuilder(160);
        // Host and port are joined before quoting, so any quoting applies to "host:port" as one
        // value.
        b.Append("Server=").Append(QuoteValueIfNeeded($"{info.Host}:{port}")).Append(';');
        b.Append("Database=").Append(QuoteValueIfNeeded(info.Database!)).Append(';');
        b.Append("UID=").Append(QuoteValueIfNeeded(info.UserId)).Append(';');
        b.Append("PWD=").Append(QuoteValueIfNeeded(info.Password)).Append(';');
        // No ';' follows this entry. Each Extra pair adds its own leading separator, so the string
        // never ends with an empty entry.
        b.Append("Connect Timeout=10");

        // Extra 는 드라이버 키 그대로 붙여요(Security=SSL 같은 것) — 이름을 번역하면 안 돼요.
        foreach (var (key, value) in info.Extra)
        {
            // Extra keys are appended unquoted and unchanged; only their values are quoted.
            b.Append(';').Append(key).Append('=').Append(QuoteValueIfNeeded(value));
        }
        return b.ToString();
    }

    /// <inheritdoc />
    public override IDbSession CreateSession(DbConnectionInfo info)
    {
        // The null check still runs first, so a null argument reports ArgumentNullException and
        // not the not-supported message.
        ArgumentNullException.ThrowIfNull(info);
        throw new NotSupportedException(
            "Db2 세션은 아직 만들 수 없어요 — 이 어셈블리에 Db2 드라이버가 없어요(P3 가 일부러 넣지 않았어요). "
            + "근거 셋 전부 실측이에요: ① Net.IBM.Data.Db2 10.x 는 lib/net10.0 하나뿐인데 NuGet 은 '모든 프레임워크와 호환' 이라고 답해요 — "
            + "복원도 빌드도 통과하고 using IBM.Data.Db2; 에서만 CS0246 이 나요. "
            + "② 라이선스가 MIT 가 아니라 IBM IPLA(독점) 이고 requireLicenseAcceptance=true 라, 패키지를 참조에 넣는 것이 발주자를 대신해 IBM 약관에 동의하는 일이 돼요. "
            + "③ 패키지가 111MB(네이티브 clidriver) 라 설치본이 그만큼 커져요. "
            + "그리고 Db2 서버가 없어서 드라이버를 넣어도 증명되는 것은 '컴파일된다' 까지예요. "
            + "여기서 빈 세션을 돌려주면 화면에는 붙은 것처럼 보이다가 첫 조회에서 죽어요 — 그래서 던져요. "
            + "넣기로 결정되면 csproj 에 <PackageReference Include=\"Net.IBM.Data.Db2\" Version=\"9.0.0.400\" /> 를 추가하고(⛔ 버전 고정 필수) "
            + "이 자리에 Db2Session 을 끼우면 돼요 — Core 도 Abstractions 도 안 고쳐요.");
    }

    /// <inheritdoc />
    public override IMetadataRepository CreateMetadataRepository(IDbSession session)
    {
        throw new NotSupportedException(
            "Db2 메타데이터 저장소(IMetadataRepository)는 아직 없어요. 지금 카탈로그 SQL 은 Oracle 전용으로 "
            + "ObjectBrowserRepository 와 서비스들에 흩어져 있어요 (impl_c5 W1). Db2 는 SYSCAT.* 를 써요 — "
            + "표준 INFORMATION_SCHEMA 가 없어서 MySQL 경로를 재활용할 수 없고, 컬럼 이름도 TABSCHEMA/TABNAME 으로 전부 달라요. "
            + "빈 구현을 돌려주면 화면이 '테이블 0개' 로 보여요.");
    }

    /// <inheritdoc />
    public override IErrorTranslator CreateErrorTranslator()
    {
        throw new NotSupportedException(
            "Db2 오류 번역기(IErrorTranslator)는 아직 없어요. 지금 쓰는 것은 이 어셈블리의 Db2ErrorClassifier 예요 (SQLCODE → DbFailureKind 분류표). "
            + "⚠ Db2 는 SQLSTATE 가 1급 시민인데 지금 계약(Classify(int?))에는 그걸 넘길 자리가 없어요 — 보고서 §설계 제안에 계약 확장안을 적어 뒀어요.");
    }
}

/// <summary>런처가 부트스트랩에서 한 번 부르는 자리.</summary>
public static class Db2ProviderBootstrap
{
    /// <summary>
    /// 이 공급자를 <see cref="DbProviderRegistry.Default"/> 에 넣어요.
    /// ⚠️ 등록해도 지금 드라이버가 없어서 세션은 여전히 만들 수 없어요(<see cref="Db2DbProvider.CreateSession"/> 참고).
    /// </summary>
    public static bool Register() => DbProviderRegistry.RegisterDefault(Db2DbProvider.Instance);

    /// <summary>
    /// Registers the same shared instance as Register, but into a registry the caller supplies. A
    /// null registry throws before anything is registered.
    /// </summary>
    public static void RegisterInto(IDbProviderRegistry registry)
    {
        ArgumentNullException.ThrowIfNull(registry);
        registry.Register(Db2DbProvider.Instance);
    }
}
