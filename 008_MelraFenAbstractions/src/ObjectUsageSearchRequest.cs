using System.Collections.Generic;

namespace MelraFen.Abstractions;

/// <summary>
/// 검색어를 날것 그대로 옮긴 요청이다. 매칭은 DB가 SQL로 하고, 여기에는 UI에서
/// 건네받은 필터만 실린다. <see cref="Terms"/>는 정제하지 않은 목록이며,
/// 다듬기는 <see cref="SearchTermSanitizer"/>의 몫이다.
/// </summary>
/// <param name="Terms">UI가 건네받은 검색어 목록이다. 정제되지 않은 채 보관한다.</param>
/// <param name="Mode">검색어를 결합하는 방식이다.</param>
/// <param name="TypeFilter">객체 종류를 제한한다. <see langword="null"/>이거나 비어 있으면 제한이 없다.</param>
/// <param name="SchemaFilter">스키마를 제한한다. <see langword="null"/>이거나 비어 있으면 제한이 없다.</param>
/// <param name="IncludeSystemSchemas">시스템 스키마도 검색할지 여부다.</param>
/// <param name="IncludeScheduledJobs">스케줄 작업을 결과에 포함할지 여부다. 기본값은 <see langword="true"/>다.</param>
/// <param name="CaseSensitive">대소문자를 구분할지 여부다.</param>
public sealed record ObjectUsageSearchRequest(
    IReadOnlyList<string> Terms,
    SearchTermMode Mode,
    IReadOnlyCollection<DbObjectType>? TypeFilter = null,
    IReadOnlyCollection<string>? SchemaFilter = null,
    bool IncludeSystemSchemas = false,
    bool IncludeScheduledJobs = true,
    bool CaseSensitive = false);
