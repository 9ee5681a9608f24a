/*
 * Builds Oracle connection settings from a DbConnectionInfo in two forms. One is a vendor
 * connection string, either a TCP descriptor or a TNS alias. The other is the older ConnectionInfo
 * model that OracleSession is built from. CreateSession validates and converts the info, then
 * wraps the OracleSession in a DbSessionAdapter together with the Oracle dialect, capabilities and
 * an error classifier. The provider also supplies a catalog-backed metadata repository and an
 * error translator for Oracle exceptions.
 */
using System.Text;
using MelraFen.Abstractions;
using MelraFen.Core.Capabilities.Oracle;
using MelraFen.Core.Connection;
using MelraFen.Core.Diagnostics;
using MelraFen.Core.Providers;

namespace MelraFen.Providers.Oracle;

public sealed class OracleDbProvider : DbProviderBase
{
    /// <summary>
    /// One shared instance serves all callers, since no member reads per-instance state.
    /// </summary>
    public static OracleDbProvider Instance { get; } = new();

    public override DbProviderId Id => DbProviderId.Oracle;
    public override string DisplayName => "Oracle";
    public override int DefaultPort => 1521;
    public override string LocalizationPrefix => "Oracle";
    public override ISqlDialect Dialect => OracleSqlDialect.Instance;
    public override IProviderCapabilities Capabilities => OracleProviderCapabilities.Instance;

    protected override string BuildVendorConnectionString(DbConnectionInfo info, int port)
    {
        // The alias path ignores host, port and service name entirely.
        if (info.InputMethod == ConnectionInputMethod.TnsAlias)
            return BuildTnsAliasConnectionString(info);

        // With host db1, port 1521 and Database ORCL, this gives Data
        // Source=(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST=db1)(PORT=1521))(CONNECT_DATA=(SERVICE_NAME=ORCL)));.
        // The port uses the invariant culture, so its digits never pick up local formatting.
        var builder = new StringBuilder(224)
            .Append("Data Source=(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST=")
            .Append(info.Host)
            .Append(")(PORT=")
            .Append(port.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Append("))(CONNECT_DATA=(SERVICE_NAME=")
            .Append(info.Database)
            .Append(")));");

        builder.Append("User Id=").Append(QuoteValueIfNeeded(info.UserId)).Append(';');
        builder.Append("Password=").Append(QuoteValueIfNeeded(info.Password)).Append(';');
        // The timeout is fixed at 10 seconds and pooling is off in both builders.
        builder.Append("Connection Timeout=10;Pooling=false;");
        // Sysdba and Sysoper add a privilege clause. Normal adds none.
        if (info.Mode == DbConnectionMode.Sysdba)
            builder.Append("DBA Privilege=SYSDBA;");
        else if (info.Mode == DbConnectionMode.Sysoper)
            builder.Append("DBA Privilege=SYSOPER;");
        return builder.ToString();
    }

    private static string BuildTnsAliasConnectionString(DbConnectionInfo info)
    {
        var builder = new StringBuilder(160)
            .Append("Data Source=").Append(QuoteValueIfNeeded(info.TnsAlias ?? string.Empty)).Append(';');

        builder.Append("User Id=").Append(QuoteValueIfNeeded(info.UserId)).Append(';');
        builder.Append("Password=").Append(QuoteValueIfNeeded(info.Password)).Append(';');
        builder.Append("Connection Timeout=10;Pooling=false;");
        // Only the alias string carries TNS_ADMIN, and only when it is not blank.
        if (!string.IsNullOrWhiteSpace(info.TnsAdmin))
            builder.Append("TNS_ADMIN=").Append(QuoteValueIfNeeded(info.TnsAdmin)).Append(';');
        if (info.Mode == DbConnectionMode.Sysdba)
            builder.Append("DBA Privilege=SYSDBA;");
        else if (info.Mode == DbConnectionMode.Sysoper)
            builder.Append("DBA Privilege=SYSOPER;");
        return builder.ToString();
    }

    public override IDbSession CreateSession(DbConnectionInfo info)
    {
        // The check must come first, because ToLegacy reads info right away.
        ArgumentNullException.ThrowIfNull(info);
        // The session is built from the older model, so every rule in ToLegacy applies before any
        // connection is tried.
        var core = new OracleSession(ToLegacy(info));
        return new DbSessionAdapter(core, Dialect, Capabilities,
            new global::MelraFen.Core.Capabilities.Oracle.OracleErrorClassifier(), true);
    }

    private global::MelraFen.Core.Models.ConnectionInfo ToLegacy(DbConnectionInfo info)
    {
        // Unknown is accepted, so info with no provider set still passes this check.
        if (info.Provider != DbProviderId.Oracle && info.Provider != DbProviderId.Unknown)
            throw new ArgumentException(
                $"Oracle 프로바이더에 {info.Provider} 접속 정보를 넣었어요. " +
                "여기서 그대로 세션을 만들면 Oracle 드라이버가 남의 접속 정보를 들고 붙으러 가요.",
                nameof(info));

        // 빈 문자열이나 공백만 있는 Raw 는 접속 문자열로 넘기지 않아요.
        string? raw = null;
        // A null or blank raw string stays null. A non-blank one is kept only when the input
        // method is Raw, and any other method throws.
        if (!string.IsNullOrWhiteSpace(info.RawConnectionString))
        {
            // 입력방식이 Raw 가 아닌데 Raw 값이 있으면 어느 쪽으로 붙어야 할지 모호해서,
            // 조용히 버리는 대신 막아요.
            if (info.InputMethod != ConnectionInputMethod.Raw)
                throw new NotSupportedException(
                    $"직접 입력한 접속 문자열(RawConnectionString)은 입력방식을 '{ConnectionInputMethod.Raw}' 로 " +
                    "고른 접속에서만 써요. 입력방식과 어긋나면 어느 쪽으로 붙어야 할지 모호해서, " +
                    "조용히 한쪽을 버리는 대신 막아요.");
            raw = info.RawConnectionString;
        }
        // TNS_ADMIN 은 DbConnectionInfo 의 자체 필드(TnsAdmin)를 먼저 쓰고, 비어 있으면
        // Extra 의 TNS_ADMIN 값을 써요. 다른 추가 옵션은 옛 세션에 전달할 경로가 없어서
        // 조용히 버리는 대신 명시적으로 막아요.
        string? tnsAdmin = info.TnsAdmin;
        // A TNS_ADMIN key, matched in any case, fills tnsAdmin only while it is still blank. A
        // blank Extra value leaves room for a later one to fill it. Any other key throws, even one
        // that comes after a valid TNS_ADMIN.
        foreach (var kv in info.Extra)
        {
            if (string.Equals(kv.Key, "TNS_ADMIN", StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(tnsAdmin)) tnsAdmin = kv.Value;
            }
            else
            {
                throw new NotSupportedException(
                    $"추가 접속 옵션(Extra '{kv.Key}')은 아직 세션에 전달되지 않아요. " +
                    "조용히 버리면 사용자가 지정한 옵션이 무시된 채로 붙어요.");
            }
        }
        return new global::MelraFen.Core.Models.ConnectionInfo
        {
            Name = info.Name,
            Host = info.Host,
            Port = info.Port > 0 ? info.Port : DefaultPort,
            ServiceName = info.Database,
            UserId = info.UserId,
            Password = info.Password,
            Mode = ToLegacyMode(info.Mode),
            InputMethod = info.InputMethod,
            TnsAlias = info.TnsAlias,
            TnsAdmin = tnsAdmin,
            RawConnectionString = raw,
        };
    }

    /// <summary>
    /// Any mode outside these three throws instead of mapping to a default.
    /// </summary>
    private static global::MelraFen.Core.Models.ConnectionMode ToLegacyMode(DbConnectionMode mode) => mode switch
    {
        DbConnectionMode.Normal => global::MelraFen.Core.Models.ConnectionMode.Normal,
        DbConnectionMode.Sysdba => global::MelraFen.Core.Models.ConnectionMode.Sysdba,
        DbConnectionMode.Sysoper => global::MelraFen.Core.Models.ConnectionMode.Sysoper,
        _ => throw new ArgumentOutOfRangeException(nameof(mode),
            mode,
            "옛 모델에 대응하는 접속 모드가 없어요."),
    };

    /// <summary>
    /// Objects and schemas come from the catalog reader; the repository answers Unknown for the
    /// members no reader covers yet.
    /// </summary>
    public override IMetadataRepository CreateMetadataRepository(IDbSession session)
        => new ReaderBackedMetadataRepository(new OracleObjectCatalogReader(session));

    public override IErrorTranslator CreateErrorTranslator() => new OracleErrorTranslator();
}
