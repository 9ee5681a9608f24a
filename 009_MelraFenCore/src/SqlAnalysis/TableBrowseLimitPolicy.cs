namespace MelraFen.Core.SqlAnalysis;

/// <summary>
/// 테이블 탐색의 건수 경계를 결정하는 순수 정책(WPF/DB 의존 0).
///
/// 건수 경계를 <b>모드로 분기</b>한다. 테이블 탐색 경로만 이 정책을 쓴다.
/// </summary>
public enum TableBrowseLimitMode
{
    /// <summary>기존 동작: effective = min(콤보, 200) — 오타는 첫 화면에서 막는다.</summary>
    Guarded,
    /// <summary>콤보 값을 그대로 따른다 — 결과집합 전체를 다음 화면으로 넘기는 흐름.</summary>
    FollowCombo,
    /// <summary>콤보 값을 따르되 "제한 없음"일 때만 확인을 요청한다 — 기본값.</summary>
    WarnThenProceed
}

/// <summary>Resolve 한 번의 결과 — 참조형 대신 값형으로 전후를 비교하기 쉽게 둔다.</summary>
public readonly record struct TableBrowseLimitDecision(int EffectiveLimit, bool NeedsConfirm, bool Capped);

/// <summary>
/// This is a stateless mapping. For Guarded: combo 50 gives 50 and not Capped; 200 gives 200 and
/// not Capped; 1000 gives 200 and Capped. Zero or negative combo values pass through unchanged in
/// every mode.
/// </summary>
public static class TableBrowseLimitPolicy
{
    /// <summary>브라우저 기본 개수 200.</summary>
    public const int BrowseCap = 200;

    /// <summary>기본 모드는 WarnThenProceed 이다.</summary>
    public const TableBrowseLimitMode DefaultMode = TableBrowseLimitMode.WarnThenProceed;

    /// <summary>
    /// 모드 원문(설정 문자열)을 해석한다. 대소문자 무시.
    /// 빈값·미지값은 예외로 죽이지 않고 <paramref name="known"/> 을 false 로 돌려 조용히 완화한다.
    /// 미지값일 때도 반환값은 DefaultMode.
    /// </summary>
    public static TableBrowseLimitMode ParseMode(string? raw, out bool known)
    {
        // known is set true first, so each matching branch below returns with it already true.
        known = true;
        // Names come from nameof, so ModeName and ParseMode stay in step. Renaming an enum member
        // still turns previously saved strings into unknown values.
        if (string.Equals(raw, nameof(TableBrowseLimitMode.Guarded), StringComparison.OrdinalIgnoreCase))
            return TableBrowseLimitMode.Guarded;
        if (string.Equals(raw, nameof(TableBrowseLimitMode.FollowCombo), StringComparison.OrdinalIgnoreCase))
            return TableBrowseLimitMode.FollowCombo;
        if (string.Equals(raw, nameof(TableBrowseLimitMode.WarnThenProceed), StringComparison.OrdinalIgnoreCase))
            return TableBrowseLimitMode.WarnThenProceed;
        // 미지·빈값: DefaultMode 로 밀고 known=false 로 알려 준다.
        known = false;
        // A null or unknown string falls back to WarnThenProceed, whereas an out-of-range enum in
        // ModeName and Resolve falls back to Guarded.
        return DefaultMode;
    }

    /// <summary>
    /// 모드 이름 단일 출처 — 설정에 저장/로드하는 문자열이며 ParseMode 와 라운드트립한다.
    /// </summary>
    public static string ModeName(TableBrowseLimitMode mode) => mode switch
    {
        TableBrowseLimitMode.Guarded => nameof(TableBrowseLimitMode.Guarded),
        TableBrowseLimitMode.FollowCombo => nameof(TableBrowseLimitMode.FollowCombo),
        TableBrowseLimitMode.WarnThenProceed => nameof(TableBrowseLimitMode.WarnThenProceed),
        _ => nameof(TableBrowseLimitMode.Guarded),
    };

    /// <summary>
    /// 모드 + 툴바 콤보 상수로 실제 효과 건수를 계산한다.
    /// </summary>
    public static TableBrowseLimitDecision Resolve(TableBrowseLimitMode mode, int comboLimit)
        => mode switch
        {
            // 기존 동작 그대로 — 실제로 잘렸는지는 Capped 플래그로 구분한다.
            TableBrowseLimitMode.Guarded => new((comboLimit < BrowseCap ? comboLimit : BrowseCap),
                                                NeedsConfirm: false,
                                                Capped: (comboLimit < BrowseCap ? comboLimit : BrowseCap) < comboLimit),
            TableBrowseLimitMode.FollowCombo => new(comboLimit, NeedsConfirm: false, Capped: false),
            // 콤보 값을 그대로 쓰고, "제한 없음"(int.MaxValue)을 고를 때만 확인 대상으로 삼는다.
            TableBrowseLimitMode.WarnThenProceed => new(comboLimit, NeedsConfirm: comboLimit == int.MaxValue, Capped: false),
            _ => Resolve(TableBrowseLimitMode.Guarded, comboLimit),
        };
}
