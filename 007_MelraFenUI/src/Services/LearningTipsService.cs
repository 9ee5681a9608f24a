using System;
using System.Collections.Generic;
using System.Windows.Threading;
using MelraFen.UI.Input;
using MelraFen.UI.Themes;

namespace MelraFen.UI.Services;

/// <summary>
/// 학습 팁 막대 — 팁 한 줄을 바로 보이고, 일정 간격으로 다음 팁으로 넘긴다(끝나면 처음부터).
/// 단축키는 지금 쓰는 단축키(사용자 재지정 반영)로 적는다. UI 스레드에서 Start/Stop 한다.
/// </summary>
public sealed class LearningTipsService
{
    /// <summary>팁이 바뀌는 간격.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(25);

    private DispatcherTimer? _timer;
    private IReadOnlyList<string> _tips = Array.Empty<string>();
    private int _index;

    /// <summary>
    /// Shows the first tip at once and then a new one every <see cref="Interval"/>. A second Start
    /// restarts the rotation with the new callback.
    /// </summary>
    public void Start(Action<string> showTip)
    {
        ArgumentNullException.ThrowIfNull(showTip);
        Stop();
        _tips = BuildTips();
        if (_tips.Count == 0) return;
        // A random first tip, so the same tip does not greet every start.
        _index = Random.Shared.Next(_tips.Count);
        showTip(_tips[_index]);

        _timer = new DispatcherTimer { Interval = Interval };
        _timer.Tick += (_, _) =>
        {
            _index = (_index + 1) % _tips.Count;
            showTip(_tips[_index]);
        };
        _timer.Start();
    }

    /// <summary>Stops the rotation; the last tip stays where it was shown.</summary>
    public void Stop()
    {
        _timer?.Stop();
        _timer = null;
    }

    private static IReadOnlyList<string> BuildTips()
    {
        // Gestures are read from the effective shortcut map, so a remapped key shows as remapped;
        // an unbound command falls back to its menu wording.
        var keys = new ShortcutRegistry();
        string Key(string commandId, string menuFallback)
        {
            var g = keys.GestureText(commandId);
            return string.IsNullOrEmpty(g) ? menuFallback : g;
        }

        return new[]
        {
            L.F("Tip_Execute", "{0} 로 SQL 을 실행하고, 일부만 골라 {1} 로 선택 영역만 실행할 수 있어요.",
                Key("Run.Execute", "실행"), Key("Run.ExecuteSel", "선택 영역 실행")),
            L.F("Tip_ExplainPlan", "{0} 로 실행계획을 보면 관계대수 패널에 같은 SQL 의 관계대수 식도 나와요.",
                Key("Run.ExplainPlan", "실행계획")),
            L.F("Tip_Format", "{0} 로 SQL 을 보기 좋게 정리할 수 있어요.", Key("Edit.Format", "SQL 정리")),
            L.F("Tip_Favorites", "자주 쓰는 SQL 은 {0} 로 즐겨찾기에 넣어 두세요.", Key("Fav.Add", "즐겨찾기 추가")),
            L.F("Tip_QuickSearch", "{0} 로 테이블·뷰·프로시저를 이름으로 빠르게 찾을 수 있어요.",
                Key("Fav.QuickSearch", "빠른 오브젝트 검색")),
            L.F("Tip_Tutorial", "처음이라면 {0} 로 튜토리얼을 켜 보세요. 화면 곳곳을 하나씩 짚어 줘요.",
                Key("Help.TutorialToggle", "튜토리얼")),
            L.F("Tip_Save", "{0} 로 저장하면 사용자 작업이나 파일 중 원하는 곳에 남길 수 있어요.",
                Key("File.Save", "저장")),
            L.T("Tip_NullCell", "결과 그리드의 (NULL) 은 값이 없는 칸이고, (EMPTY) 는 빈 문자열이에요."),
            L.T("Tip_CellLens", "긴 값이나 줄바꿈이 있는 셀은 셀 상세보기로 전체 내용을 볼 수 있어요."),
            L.T("Tip_RowLimit", "결과가 많을 때는 행수 제한을 두면 빠르게 앞부분만 볼 수 있어요. 「전체」를 고르면 모두 가져와요."),
            L.T("Tip_ErrorHelp", "오류가 나면 오류 번호에 맞는 쉬운 설명과 해결 방법이 함께 나와요."),
        };
    }
}
