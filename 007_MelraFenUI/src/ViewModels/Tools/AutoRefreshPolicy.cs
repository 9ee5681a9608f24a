using System;

namespace MelraFen.UI.ViewModels.Tools;

/// <summary>
/// 자동 새로고침 정책 — 주기(타이머)로 호출할 새로고침 대상 단일 정의.
/// <para>
/// 각 도구 패널(SQL 모니터/세션/락/메모리/스포트라이트)이 제각각이던 <c>CreateTimer</c>
/// 중복·도구별 주기 분기를 대체한다. 실시간 <c>V$</c> 뷰 조회는 부하 가능성이 있으므로
/// 기존과 동일하게 <b>기본은 <see cref="Off"/></b>, 사용자가 명시적으로 켤 때만
/// <see cref="Every(TimeSpan)"/> 로 연다(무한 루프 폴링 금지: 대상은 상한이 있는 1회
/// 새로고침 경로여야 한다).
/// </para>
/// </summary>
/// <param name="Enabled">켜짐 여부.</param>
/// <param name="Interval">주기. <see cref="Off"/> 면 <see cref="TimeSpan.Zero"/>.</param>
public sealed record AutoRefreshPolicy(bool Enabled, TimeSpan Interval)
{
    /// <summary>자동 새로고침 끔(기존 기본값과 동일).</summary>
    public static readonly AutoRefreshPolicy Off = new(false, TimeSpan.Zero);

    /// <summary>
    /// 지정 주기로 켜는 정책.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">주기가 0 이하면.</exception>
    public static AutoRefreshPolicy Every(TimeSpan interval)
    {
        // Zero and negative intervals are rejected. A policy from Every is therefore always
        // enabled with a positive period and never equals Off, and Zero stays reserved for Off.
        if (interval <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(interval), "새로고침 주기는 0보다 커야 해요.");
        return new AutoRefreshPolicy(true, interval);
    }
}
