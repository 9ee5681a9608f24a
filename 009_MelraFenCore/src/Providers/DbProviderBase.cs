using MelraFen.Abstractions;

namespace MelraFen.Core.Providers;

/// <summary>
/// 벤더별 프로바이더가 얹히는 공통 베이스.
///
/// 방언·능력치를 인스턴스 필드가 아닌 추상 프로퍼티로 두는 이유는 <see cref="DbProviderRegistry"/> 가 프로바이더를 공유하기 때문이다.
/// 베이스가 상태를 품으면 모든 호출이 같은 상태를 보게 된다.
///
/// 접속 문자열 조립의 공통 절차(원본 문자열 우선, 벤더 확인, 기본 포트)는 여기에 두고,
/// 벤더별 형식은 <see cref="BuildVendorConnectionString"/> 에서 만든다.
/// </summary>
public abstract class DbProviderBase : IDbProvider
{
    public abstract DbProviderId Id { get; }
    public abstract string DisplayName { get; }
    public abstract int DefaultPort { get; }
    public abstract string LocalizationPrefix { get; }

    public abstract ISqlDialect Dialect { get; }
    public abstract IProviderCapabilities Capabilities { get; }

    public string BuildConnectionString(DbConnectionInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);

        // A non-blank raw string is returned untouched and ahead of the vendor check, so a
        // mismatched Provider never throws while a raw string is set.
        if (!string.IsNullOrWhiteSpace(info.RawConnectionString))
            return info.RawConnectionString;

        // 프로바이더 인스턴스는 있고 Info.Provider 가 다르면, 벤더 전용 키를 잘못된 드라이버에 실어 보내게 된다.
        if (info.Provider != DbProviderId.Unknown && info.Provider != Id)
        {
            throw new ArgumentException(
                $"{Id} 프로바이더에 {info.Provider} 접속 정보를 넣었어요. " +
                "접속 문자열 형식이 벤더마다 달라서 그대로 조립하면 붙지 않아요.",
                nameof(info));
        }

        // 포트 0/음수 == 벤더 기본 포트 쓰기.
        var port = info.Port > 0 ? info.Port : DefaultPort;

        // Reached only with Provider equal to Id or Unknown; Unknown is built in this provider's
        // format. Port -1 or 0 becomes DefaultPort, and 1522 stays 1522.
        return BuildVendorConnectionString(info, port);
    }

    /// <summary>접속 문자열 값에 따옴표가 필요하면 씌우는 유틸.</summary>
    protected static string QuoteValueIfNeeded(string value)
    {
        // Null and empty come back as given, which also keeps value[0] and value[^1] below in
        // range.
        if (string.IsNullOrEmpty(value))
            return value;

        // 구분자가 들어 있거나, 값 앞뒤가 따옴표·공백이면 커넥션 스트링 파서가 값을 잘못 읽는다.
        var needsQuote = value.Contains(';', StringComparison.Ordinal)
                         || value[0] == '"'
                         || value[0] == '\''
                         || char.IsWhiteSpace(value[0])
                         || char.IsWhiteSpace(value[^1]);

        if (!needsQuote)
            return value;

        // 값 안에 없는 쪽 따옴표를 고른다. 둘 다 있으면 겹따옴표로 이스케이프.
        if (!value.Contains('"', StringComparison.Ordinal))
            return $"\"{value}\"";
        // Single quotes are used only when the value already holds double quotes, e.g. a"b;
        // becomes 'a"b;'.
        if (!value.Contains('\'', StringComparison.Ordinal))
            return $"'{value}'";

        // Both quote kinds present: only double quotes are doubled, so a"b'c; becomes "a""b'c;".
        // The extra 8 is just a starting capacity.
        var sb = new System.Text.StringBuilder(value.Length + 8);
        sb.Append('"');
        foreach (var ch in value)
        {
            if (ch == '"')
                sb.Append('"');
            sb.Append(ch);
        }
        sb.Append('"');
        return sb.ToString();
    }

    protected abstract string BuildVendorConnectionString(DbConnectionInfo info, int port);

    public abstract IDbSession CreateSession(DbConnectionInfo info);
    public abstract IMetadataRepository CreateMetadataRepository(IDbSession session);
    public abstract IErrorTranslator CreateErrorTranslator();
}
