namespace MelraFen.UI.ViewModels;

/// <summary>
/// 왼쪽 도구 드로어의 "전용 도구"(DBA 스크립트 등) 창을 편집 창(SQL/대본) 과
/// <b>같은 형제 문서 탭</b> 으로 여는 탭. <see cref="EditorTabItem"/> 계약을 따라
/// 탭바·프로젝트 그룹·검색·드래그·닫기 확인이 그대로 동작하고, Panel 에 도구의 기존
/// 컨트롤러·공유 상태를 담은 창 컨트롤을 넣는다 — 창을 새로 만들거나 재호스팅하지
/// 않아 기존 도구 동작·우측 스냅 정책을 바꾸지 않는다.
/// </summary>
public sealed class ToolTab : EditorTabItem
{
    public ToolTab(object panel, string title, string toolKey)
    {
        // All three are stored as given, without null checks. Panel and ToolKey are get-only, so a
        // tab keeps the same control and reuse key for its whole life.
        Panel = panel;
        Title = title;
        ToolKey = toolKey;
    }

    /// <summary>호스팅할 도구 창 컨트롤(예: DbaScriptWindowControl). 쉘 코드비하인드가 만든다.</summary>
    public object Panel { get; }

    /// <summary>도구 식별자(예: "dbaScript"). 탭 재사용 키로 쓴다.</summary>
    public string ToolKey { get; }

    /// <summary>도구 문서 탭임을 수명 정책에 알린다 — 닫힘 시 컨트롤을 분리하고 내부
    /// 리스너(공유 구독자 등)를 끊어, 창을 여닫을 때 누수·이중 호출이 없게 한다.</summary>
    public override bool IsToolTab => true;
}
