using MelraFen.Abstractions;

namespace MelraFen.Core.Report;

/// <summary>
/// 명세서 본문의 항목 하나 — 오브젝트 한 개의 명세. 종류마다 파생 레코드(<see cref="TableSpec"/>·
/// <see cref="ViewSpec"/>·<see cref="RoutineSpec"/> …)가 자기 절(<see cref="SpecSection{T}"/>)을 싣고,
/// 쓰는 쪽은 형식으로 가른다. 알지 못하는 파생은 이름과 종류만으로 적을 수 있다.
/// </summary>
/// <param name="Name">오브젝트의 완전한 이름.</param>
/// <param name="Type">오브젝트 종류.</param>
public abstract record SpecEntry(ObjectName Name, DbObjectType Type);
