namespace MelraFen.Providers.Db2;

/// <summary>
/// 위치 바인딩으로 바꾼 SQL 과, 그 표식에 쓰인 이름의 <b>등장 순서</b>예요.
/// 같은 이름이 두 번 나오면 목록에도 두 번 들어가요.
/// </summary>
public sealed record Db2PositionalSql(string Sql, IReadOnlyList<string> OrderedNames);
