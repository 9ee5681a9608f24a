/*
 * Reads Oracle compile errors from ALL_ERRORS and stored source lines from ALL_SOURCE, turning
 * rows into CompileError records or one concatenated string. Each method first checks the
 * identifiers with SqlIdentifierGuard, then binds upper-cased values as named parameters and runs
 * the query. QueryFailureGuard.RequireTable then checks the result before any rows are read.
 * GetErrorsAsync uses the session injected in the constructor, while the other two methods use the
 * session passed in by the caller.
 */
using System.Data;
using MelraFen.Core.Connection;
using MelraFen.Core.Models;
using MelraFen.Core.Security;

namespace MelraFen.Core.Services;

/// <summary>
/// DB 컴파일 오류 조회 서비스.
/// Oracle: ALL_ERRORS 뷰 — OWNER/NAME/TYPE/LINE/POSITION/TEXT/ATTRIBUTE.
/// </summary>
public class ErrorJumperService : IErrorJumperService
{
    /// <summary>
    /// Only GetErrorsAsync uses this session; the per-object methods ignore it in favour of their
    /// session argument.
    /// </summary>
    private readonly IOracleSession _session;

    /// <summary>
    /// ErrorJumperService 생성자.
    /// </summary>
    public ErrorJumperService(IOracleSession session)
    {
        _session = session;
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<CompileError>> GetErrorsAsync(
        string? owner = null, string? objectName = null, CancellationToken ct = default)
    {
        // Null or empty filters skip both validation and the WHERE condition, so either filter may
        // be left out on its own.
        if (!string.IsNullOrEmpty(owner)) SqlIdentifierGuard.ValidateQualified(owner, 128);
        if (!string.IsNullOrEmpty(objectName)) SqlIdentifierGuard.ValidateQualified(objectName, 128);

        var where   = new List<string>();
        var parameters = new Dictionary<string, object>();

        if (!string.IsNullOrEmpty(owner))
        {
            where.Add("OWNER = :owner");
            // Oracle keeps unquoted identifiers in upper case in its dictionary views, so the
            // plain equality match only works on the upper-cased value, e.g. "scott" becomes
            // "SCOTT".
            parameters["owner"] = owner.ToUpper();
        }
        if (!string.IsNullOrEmpty(objectName))
        {
            where.Add("NAME = :name");
            parameters["name"] = objectName.ToUpper();
        }

        // With no filters the clause is empty and the query returns every error row the session
        // can see. With only an owner given, it becomes " WHERE OWNER = :owner".
        var whereClause = where.Any()
            ? " WHERE " + string.Join(" AND ", where)
            : "";

        var sql = "SELECT OWNER, NAME, TYPE, LINE, POSITION, TEXT, ATTRIBUTE FROM ALL_ERRORS"
                + whereClause + " ORDER BY OWNER, NAME, LINE";

        var result = await _session.ExecuteAsync(sql, parameters, ct);
        // A null LINE or POSITION gives DBNull, whose text is empty, so TryParse fails and the
        // value falls back to 0 rather than throwing.
        return QueryFailureGuard.RequireTable(result, "컴파일 오류 목록(ALL_ERRORS)").Rows.Cast<DataRow>().Select(r => new CompileError(
            Owner:      r["OWNER"]     ?.ToString() ?? "",
            Name:       r["NAME"]      ?.ToString() ?? "",
            ObjectType: r["TYPE"]      ?.ToString() ?? "",
            Line:       int.TryParse(r["LINE"]?.ToString(), out var ln) ? ln : 0,
            Position:   int.TryParse(r["POSITION"]?.ToString(), out var pos) ? pos : 0,
            Text:       r["TEXT"]      ?.ToString() ?? "",
            Attribute:  r["ATTRIBUTE"] ?.ToString() ?? ""
        )).ToList().AsReadOnly();
    }

    /// <summary>지정한 오브젝트의 컴파일 오류를 라인 순으로 반환한다.</summary>
    public async Task<IReadOnlyList<CompileError>> GetErrorsForObjectAsync(
        string owner, string name, string objectType,
        IOracleSession session, CancellationToken ct = default)
    {
        SqlIdentifierGuard.ValidateQualified(owner, 128);
        SqlIdentifierGuard.ValidateQualified(name, 128);
        // Spaces are swapped for underscores only for this check, so "PACKAGE BODY" passes as
        // "PACKAGE_BODY". The bound :type value keeps the space, because that is how ALL_ERRORS
        // stores the type.
        SqlIdentifierGuard.ValidateQualified(objectType.Replace(' ', '_'), 128);
        const string sql =
            "SELECT OWNER, NAME, TYPE, LINE, POSITION, TEXT, ATTRIBUTE " +
            "FROM ALL_ERRORS WHERE OWNER = :owner AND NAME = :name AND TYPE = :type ORDER BY LINE";
        var r = await session.ExecuteAsync(sql, new Dictionary<string, object>
        {
            ["owner"] = owner.ToUpper(), ["name"] = name.ToUpper(), ["type"] = objectType.ToUpper()
        }, ct);
        return QueryFailureGuard.RequireTable(r, $"{owner}.{name} 컴파일 오류(ALL_ERRORS)").Rows.Cast<DataRow>()
            .Select(row => new CompileError(
                Owner:      row["OWNER"]    ?.ToString() ?? "",
                Name:       row["NAME"]     ?.ToString() ?? "",
                ObjectType: row["TYPE"]     ?.ToString() ?? "",
                Line:       int.TryParse(row["LINE"]    ?.ToString(), out int l) ? l : 0,
                Position:   int.TryParse(row["POSITION"]?.ToString(), out int p) ? p : 0,
                Text:       row["TEXT"]     ?.ToString() ?? "",
                Attribute:  row["ATTRIBUTE"]?.ToString() ?? ""
            )).ToList().AsReadOnly();
    }

    /// <summary>프로시저/함수/패키지의 소스를 라인 순으로 조합해 반환한다.</summary>
    public async Task<string> GetObjectSourceAsync(
        string owner, string name, string objectType,
        IOracleSession session, CancellationToken ct = default)
    {
        SqlIdentifierGuard.ValidateQualified(owner, 128);
        SqlIdentifierGuard.ValidateQualified(name, 128);
        SqlIdentifierGuard.ValidateQualified(objectType.Replace(' ', '_'), 128);
        const string sql =
            "SELECT LINE, TEXT FROM ALL_SOURCE WHERE OWNER = :owner AND NAME = :name AND TYPE = :type ORDER BY LINE";
        QueryResult r = await session.ExecuteAsync(sql, new Dictionary<string, object>
        {
            ["owner"] = owner.ToUpper(), ["name"] = name.ToUpper(), ["type"] = objectType.ToUpper()
        }, ct);
        // Lines are joined with no separator, so any line breaks come only from the TEXT values
        // themselves. An object with no source rows yields an empty string.
        return string.Join("", QueryFailureGuard
            .RequireTable(r, $"{owner}.{name} 소스(ALL_SOURCE)")
            .Rows.Cast<DataRow>()
            .Select(row => row["TEXT"]?.ToString() ?? ""));
    }
}

/// <summary>ALL_ERRORS 1행에 대응하는 컴파일 오류.</summary>
public record CompileError(
    string Owner,
    string Name,
    string ObjectType,
    int    Line,
    int    Position,
    string Text,
    string Attribute);
