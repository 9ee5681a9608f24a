/*
 * Fetches the stored PL/SQL source of one named object through an IOracleSession and returns
 * either its text or an error message. GetSourceAsync checks both identifiers, runs a bound query
 * on ALL_SOURCE ordered by LINE, and joins the TEXT column of every row into one string.
 * SourceTypeFor maps an object type to the ALL_SOURCE type that holds its implementation.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MelraFen.Core.Connection;
using MelraFen.Core.Security;

namespace MelraFen.Core.Optimization.PlSql
{
    public sealed class PlSqlSourceResult
    {
        public string Text { get; init; } = string.Empty;
        public string? Error { get; init; }
        public int LineCount { get; init; }
        /// <summary>
        /// False both when an error was returned and when rows were read but every TEXT value is
        /// blank.
        /// </summary>
        public bool HasSource => !string.IsNullOrWhiteSpace(Text);
    }

    /// <summary>
    /// ALL_SOURCE에서 프로시저/함수/패키지 소스를 읽는다(LINE 순).
    /// </summary>
    public sealed class PlSqlSourceService
    {
        public async System.Threading.Tasks.Task<PlSqlSourceResult> GetSourceAsync(
            IOracleSession session, string owner, string name, string objectType,
            System.Threading.CancellationToken ct = default)
        {
            try
            {
                // If either check throws, the general catch below turns its message into an Error
                // result instead of running the query.
                SqlIdentifierGuard.ValidateQualified(owner, 128);
                SqlIdentifierGuard.ValidateQualified(name, 128);

                // Owner, name and type are upper-cased before binding, so mixed-case input matches
                // the upper-case names stored in ALL_SOURCE.
                var result = await session.ExecuteAsync(
                    "SELECT LINE, TEXT FROM ALL_SOURCE " +
                    "WHERE OWNER = :owner AND NAME = :name AND TYPE = :type " +
                    "ORDER BY LINE",
                    new Dictionary<string, object>
                    {
                        ["owner"] = owner.ToUpperInvariant(),
                        ["name"] = name.ToUpperInvariant(),
                        ["type"] = objectType.ToUpperInvariant(),
                    },
                    ct);

                var table = QueryFailureGuard.RequireTable(result, $"{owner}.{name} 소스(ALL_SOURCE)");
                var lines = table.Rows.Cast<DataRow>()
                    .Select(r => r["TEXT"]?.ToString() ?? string.Empty)
                    .ToList();
                // Rows are joined with no separator, so any line breaks in the result come from
                // the TEXT values themselves; LineCount is the number of rows read.
                return new PlSqlSourceResult
                {
                    Text = string.Concat(lines),
                    LineCount = lines.Count,
                };
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { return new PlSqlSourceResult { Error = ex.Message }; }
        }

        /// <summary>
        /// PACKAGE, in any letter case, maps to PACKAGE BODY, where the member bodies live; every
        /// other type is returned unchanged, so FUNCTION stays FUNCTION.
        /// </summary>
        public static string SourceTypeFor(string objectType)
            => objectType.Equals("PACKAGE", StringComparison.OrdinalIgnoreCase)
                ? "PACKAGE BODY" : objectType;
    }
}
