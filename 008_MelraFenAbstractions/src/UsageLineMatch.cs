namespace MelraFen.Abstractions;

/// <summary>
/// 결과 행 하나가 맞춰진 위치다. 같은 객체의 PACKAGE·PACKAGE BODY처럼 본문이 여럿으로
/// 나뉘어 들어 있으면 결과 행은 하나로 합쳐지므로, 행 하나에 맞춰진 줄이 여럿일 수 있다.
/// </summary>
/// <param name="Line">매칭된 줄 번호다. 1부터 센다.</param>
/// <param name="MatchedTerm">그 줄에서 일치한 검색어다.</param>
/// <param name="LineText">그 줄의 원문이다.</param>
public sealed record UsageLineMatch(int Line, string? MatchedTerm, string LineText);
