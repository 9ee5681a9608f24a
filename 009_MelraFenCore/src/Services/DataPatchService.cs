/*
 * Turns a row-level diff into paired apply and rollback SQL scripts, and can run the apply script
 * one statement at a time. For each added, deleted or modified row, GeneratePatch writes one
 * statement plus its inverse. An insert is undone by a delete on the key columns, a delete by
 * re-inserting the source values, and an update by an update back to the old values. Values become
 * literals through Lit, while table and column names are inserted as given. ApplyPatchAsync keeps
 * going after a failed statement, counting successes and collecting error messages.
 */
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

public class DataPatchService : IDataPatchService
{
    public PatchScript GeneratePatch(DataDiffResult diff, string targetTable)
    {
        var apply    = new List<string>();
        var rollback = new List<string>();
        int ins = 0, upd = 0, del = 0;

        // A row whose kind is none of the three cases adds no statement and is not counted.
        foreach (var row in diff.Rows)
        {
            switch (row.Kind)
            {
                case DiffRowKind.Added:
                    // The insert uses the row's target-side values, and its rollback deletes the
                    // same row by its key columns.
                    apply.Add(BuildInsert(targetTable, row.TargetValues));
                    rollback.Add(BuildDelete(targetTable, diff.KeyColumns, row.TargetValues));
                    ins++;
                    break;

                case DiffRowKind.Deleted:
                    apply.Add(BuildDelete(targetTable, diff.KeyColumns, row.SourceValues));
                    rollback.Add(BuildInsert(targetTable, row.SourceValues));
                    del++;
                    break;

                case DiffRowKind.Modified:
                    // The SET clause takes the target values and the WHERE clause the source key
                    // values; the rollback swaps the two dictionaries.
                    apply.Add(BuildUpdate(targetTable, diff.KeyColumns,
                        row.SourceValues, row.TargetValues));
                    rollback.Add(BuildUpdate(targetTable, diff.KeyColumns,
                        row.TargetValues, row.SourceValues));
                    upd++;
                    break;
            }
        }

        // Rollback statements are listed in the same order as the apply statements.
        return new PatchScript(apply.AsReadOnly(), rollback.AsReadOnly(), ins, upd, del);
    }

    public async Task<(bool success, int applied, IReadOnlyList<string> errors)> ApplyPatchAsync(
        PatchScript patch,
        IOracleSession session,
        CancellationToken ct = default)
    {
        int applied = 0;
        var errors  = new List<string>();

        foreach (var sql in patch.ApplySqls)
        {
            // Cancellation is checked before each statement; statements that already ran stay
            // applied when the exception is thrown.
            ct.ThrowIfCancellationRequested();
            var r = await session.ExecuteAsync(sql, ct);
            if (r.IsSuccess) applied++;
            else errors.Add($"SQL 실패: {r.ErrorMessage}\n  → {sql[..Math.Min(80, sql.Length)]}");
        }
        // Success means every statement ran; applied counts only the ones that succeeded.
        return (errors.Count == 0, applied, errors.AsReadOnly());
    }

    private static string BuildInsert(string table, Dictionary<string, string> vals)
    {
        // Keys and values come from the same dictionary enumeration, so each column lines up with
        // its value.
        var cols = string.Join(", ", vals.Keys);
        var vs   = string.Join(", ", vals.Values.Select(Lit));
        return $"INSERT INTO {table} ({cols}) VALUES ({vs});";
    }

    private static string BuildDelete(string table, IReadOnlyList<string> keys, Dictionary<string, string> vals)
    {
        // A key column missing from vals is looked up as null, and Lit writes it as the literal
        // NULL.
        var where = string.Join(" AND ", keys.Select(k => $"{k} = {Lit(vals.GetValueOrDefault(k))}"));
        return $"DELETE FROM {table} WHERE {where};";
    }

    private static string BuildUpdate(string table, IReadOnlyList<string> keys,
        Dictionary<string, string> oldVals, Dictionary<string, string> newVals)
    {
        // Key columns, compared case-insensitively, are left out of SET, so the update only
        // changes non-key values.
        var nonKeyVals = newVals.Where(kv => !keys.Contains(kv.Key, StringComparer.OrdinalIgnoreCase));
        var assigns    = string.Join(", ", nonKeyVals.Select(kv => $"{kv.Key} = {Lit(kv.Value)}"));
        var where      = string.Join(" AND ", keys.Select(k => $"{k} = {Lit(oldVals.GetValueOrDefault(k))}"));
        return $"UPDATE {table}\nSET {assigns}\nWHERE {where};";
    }

    /// <summary>SQL 리터럴로 변환 (숫자는 그대로, 문자열은 '…' 감싸기)</summary>
    private static string Lit(string? v)
    {
        // Besides a real null, the text "(NULL)" is read as a null marker.
        if (v == null || v == "(NULL)") return "NULL";
        // Only a whole number written as long writes it goes unquoted: "42" stays 42, while "007",
        // "3.5" and "O'Neil" become '007', '3.5' and 'O''Neil'.
        if (long.TryParse(v, out var n) && n.ToString(System.Globalization.CultureInfo.InvariantCulture) == v) return v;
        return "'" + v.Replace("'", "''") + "'";
    }
}
