/*
 * Builds SQL text skeletons for SELECT, INSERT, UPDATE and DELETE from a table name and column
 * names, putting each column on its own indented line and writing each bound value as a colon
 * placeholder named after its column.
 */
using System.Collections.Generic;
using System.Linq;

namespace MelraFen.Core.SqlBuilder;

/// <summary>
/// CRUD 기본 골격 생성(WinForms 미의존).
/// 접속 실행 없이 컬럼명 목록만으로 생성되며, 바인딩값은 형식상 :NAME 플레이스홀더로만 적는다.
/// </summary>
public static class CrudSqlTemplateBuilder
{
    public static string BuildSelect(string tbl, IReadOnlyList<string> cols)
    {
        var list = string.Join("\n     , ", cols);
        // WHERE 1=1 is always true, so conditions can be appended as AND lines.
        return $"SELECT {list}\nFROM   {tbl}\nWHERE  1=1\n-- ORDER BY ...";
    }

    public static string BuildInsert(string tbl, IReadOnlyList<string> cols)
    {
        var names = string.Join("\n     , ", cols);
        // For columns ID and NAME this yields ":ID" and ", :NAME" on separate lines.
        var binds = string.Join("\n     , ", cols.Select(c => ":" + c));
        return $"INSERT INTO {tbl}\n     ( {names}\n     )\nVALUES\n     ( {binds}\n     )";
    }

    public static string BuildUpdate(string tbl, IReadOnlyList<string> setCols, IReadOnlyList<string> whereCols)
    {
        var setList = string.Join("\n     , ", setCols.Select(c => c + " = :" + c));
        // An empty key list falls back to 1=1, so the UPDATE matches every row.
        var whereList = whereCols.Count > 0
            ? string.Join("\n   AND ", whereCols.Select(c => c + " = :" + c))
            : "1=1";
        return $"UPDATE {tbl}\n   SET {setList}\n WHERE {whereList}";
    }

    public static string BuildDelete(string tbl, IReadOnlyList<string> whereCols)
    {
        var where = string.Join("\n   AND ", whereCols.Select(c => c + " = :" + c));
        return "DELETE FROM " + tbl + "\n WHERE " + where;
    }
}
