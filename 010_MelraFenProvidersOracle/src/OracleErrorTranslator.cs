/*
 * Turns Oracle failures into DbError values. Each one gets a failure kind from
 * OracleErrorClassifier plus a description and fix from OracleErrorCatalog. Exceptions that are
 * not OracleException carry only their message and kind Unknown.
 */
using MelraFen.Abstractions;
using MelraFen.Core.Capabilities.Oracle;
using MelraFen.Core.Diagnostics;
using MelraFen.Core.Diagnostics.Oracle;
using OraException = Oracle.ManagedDataAccess.Client.OracleException;

namespace MelraFen.Providers.Oracle;

public sealed class OracleErrorTranslator : IErrorTranslator
{
    private readonly OracleErrorClassifier _classifier = new();

    public DbError Translate(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        if (exception is OraException ora)
            return Build(ora.Number, ora.Message);
        return new DbError(DbFailureKind.Unknown, null, null, exception.Message, null, null);
    }

    /// <summary>
    /// A null message becomes an empty string before lookup.
    /// </summary>
    public DbError Translate(int? errorCode, string rawMessage) => Build(errorCode, rawMessage ?? string.Empty);

    private DbError Build(int? code, string rawMessage)
    {
        // The kind depends only on the numeric code, never on the message.
        var kind = _classifier.Classify(code);

        // 원본 메시지에서 근본원인 코드를 먼저 찾고, 없으면 오류 코드로 ORA- 코드를 만들어
        // 오류 코드 사전(OracleErrorCatalog)에서 설명과 조치를 찾아요.
        string? rootCode = OracleErrorCatalog.MatchRootCauseCode(rawMessage)
                           ?? (code.HasValue ? $"ORA-{code.Value:D5}" : null);
        // If the message has no match, code 942 becomes ORA-00942 through the D5 padding. No code
        // and no match skips the lookup.
        var entry = rootCode is null ? null : OracleErrorCatalog.Find(rootCode);
        string? desc = entry?.DescFallbackKo;
        // An empty fix becomes null, while desc is passed on as found.
        string? fix = string.IsNullOrEmpty(entry?.FixFallbackKo) ? null : entry!.FixFallbackKo;
        return new DbError(kind, code, rootCode, rawMessage, desc, fix);
    }
}
