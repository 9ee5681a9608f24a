namespace MelraFen.Core.Optimization.PlSql;

/// <summary>
/// 호출 그래프가 찾은 호출 자리 하나. 외부 패키지나 모르는 대상으로 가는 호출도 남는다.
/// </summary>
/// <param name="Caller">부르는 멤버 이름(대문자).</param>
/// <param name="Callee">불리는 이름 — 한정자가 있으면 "PKG.NAME" 꼴(대문자).</param>
/// <param name="Line">호출 문장의 시작 행(1부터).</param>
/// <param name="StatementIndex">호출 문장의 <see cref="PlSqlStatement.Index"/>.</param>
public sealed record PlSqlCallSite(string Caller, string Callee, int Line, int StatementIndex);
