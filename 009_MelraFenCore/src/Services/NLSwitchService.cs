/*
 * Reads and changes Oracle session NLS settings and the current schema through the caller's
 * IOracleSession. GetCurrentAsync packs four single-value lookups into NlsSettings. The setters
 * build ALTER SESSION text by interpolation, so each value must pass a regex or identifier check
 * first.
 */
using System.Text.RegularExpressions;
using MelraFen.Core.Connection;
using MelraFen.Core.Security;

namespace MelraFen.Core.Services;

public sealed class NLSwitchService : INLSwitchService
{
    /// <summary>
    /// The four lookups run one after another on the same session, and a lookup that finds no row
    /// yields an empty string, not null.
    /// </summary>
    public async Task<NlsSettings> GetCurrentAsync(IOracleSession session, CancellationToken ct = default)
    {
        var dateFormat = await QuerySingleAsync(session,
            "SELECT VALUE FROM NLS_SESSION_PARAMETERS WHERE PARAMETER = 'NLS_DATE_FORMAT'", ct);
        var dateLang = await QuerySingleAsync(session,
            "SELECT VALUE FROM NLS_SESSION_PARAMETERS WHERE PARAMETER = 'NLS_DATE_LANGUAGE'", ct);
        var numericChars = await QuerySingleAsync(session,
            "SELECT VALUE FROM NLS_SESSION_PARAMETERS WHERE PARAMETER = 'NLS_NUMERIC_CHARACTERS'", ct);
        var schema = await QuerySingleAsync(session,
            "SELECT SYS_CONTEXT('USERENV','CURRENT_SCHEMA') FROM DUAL", ct);

        return new NlsSettings(dateFormat, dateLang, numericChars, schema);
    }

    public async Task SetDateFormatAsync(string format, IOracleSession session, CancellationToken ct = default)
    {
        // ALTER SESSION은 바인드 변수를 쓸 수 없으므로 단일 인용 부호와
        // 세미콜론 등을 화이트리스트로 차단한다.
        if (!Regex.IsMatch(format, @"^[A-Za-z0-9/:. -]+$"))
            throw new ArgumentException($"허용되지 않은 문자가 포함된 날짜 형식입니다: {format}");
        await session.ExecuteAsync($"ALTER SESSION SET NLS_DATE_FORMAT = '{format}'", ct);
    }

    public async Task SetSchemaAsync(string schema, IOracleSession session, CancellationToken ct = default)
    {
        // CURRENT_SCHEMA 값은 바인드 변수를 쓸 수 없어 식별자 검증 후 이중따옴표로 감싼다.
        SqlIdentifierGuard.ValidateQualified(schema, 128);
        await session.ExecuteAsync($"ALTER SESSION SET CURRENT_SCHEMA = \"{schema}\"", ct);
    }

    /// <summary>
    /// Sends three statements in order: date format, date language, then numeric characters. Each
    /// value is checked just before its own statement, so a bad numeric value throws after the
    /// first two are already applied. The settings' schema is not applied here.
    /// </summary>
    public async Task SetNlsAsync(NlsSettings settings, IOracleSession session, CancellationToken ct = default)
    {
        await SetDateFormatAsync(settings.DateFormat, session, ct);
        if (!Regex.IsMatch(settings.DateLanguage, @"^[A-Za-z ]+$"))
            throw new ArgumentException($"허용되지 않은 문자가 포함된 날짜 언어입니다: {settings.DateLanguage}");
        await session.ExecuteAsync($"ALTER SESSION SET NLS_DATE_LANGUAGE = '{settings.DateLanguage}'", ct);
        // Needs exactly two characters, each a period or comma, so ".," or ",." passes and ". ,"
        // fails.
        if (!Regex.IsMatch(settings.NumericCharacters, @"^[.,]{2}$"))
            throw new ArgumentException($"NLS_NUMERIC_CHARACTERS는 2자(예: '.,')이어야 합니다: {settings.NumericCharacters}");
        await session.ExecuteAsync(
            $"ALTER SESSION SET NLS_NUMERIC_CHARACTERS = '{settings.NumericCharacters}'", ct);
    }

    /// <summary>
    /// A null table, zero rows or a null cell all give an empty string.
    /// </summary>
    private static async Task<string> QuerySingleAsync(IOracleSession session, string sql, CancellationToken ct)
    {
        var result = await session.ExecuteAsync(sql, ct);
        return result.Data?.Rows.Count > 0 ? result.Data.Rows[0][0]?.ToString() ?? string.Empty : string.Empty;
    }
}
