namespace MelraFen.Diagrams.MiniSpec;

/// <summary>
/// 틀 전용 토큰을 값으로 들고 있어요. 값의 원격지는
/// 이 파일이 아니라서, 어긋나면 하네스가 두 군데를 대조해서 잡아요.
/// 재정의 규칙: 접두어 없음=위임 · <c>--:명사:용도</c>=위임 재정의 · <c>--ext:명사:용도</c>=확장.
/// 이 문서는 이 개념을 모릅니다 — 본문 어디에도 접두어가 박히지 않아요.
/// 본문은 값 대신 <see cref="Var"/>(이름)만 씁니다.
/// </summary>
public static class MiniSpecTokens
{
    /// <summary>⛔ 클라이언트 배율 → CSS 배율. 몸음 11pt 중 어느 것에도 기대지 않고 **제도 pt 로 직접** 정해요.</summary>
    public static string FontScaleValue(MiniSpecFontScale scale) => scale switch
    {
        MiniSpecFontScale.Small => "0.91",
        MiniSpecFontScale.Large => "1.14",
        _ => "1"
    };

    /// <summary>이름 → 값. 모르는 이름은 **빈 문자열**을 돌려줘요(지어내지 않아요).</summary>
    public static string Value(string name)
    {
        // Inherited entries are checked first, so if a name appears in both lists the inherited
        // value wins. The comparison is exact and case-sensitive.
        foreach (var (n, v) in Inherited) if (n == name) return v;
        foreach (var (n, v) in Extended) if (n == name) return v;
        // An unknown name gives empty text, which then flows into theme JSON or a classDef
        // unchanged, so callers must use names that exist in the lists.
        return string.Empty;
    }

    /// <summary>밀도 조각용 :root 블록 문자열.</summary>
    public static string RootBlock()
    {
        // Inherited entries come before extended ones; in CSS a later duplicate declaration wins,
        // which is the opposite order from Value.
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(":root{");
        foreach (var (n, v) in Inherited) sb.AppendLine($"  {n}:{v};");
        foreach (var (n, v) in Extended) sb.AppendLine($"  {n}:{v};");
        sb.AppendLine("}");
        return sb.ToString();
    }

    // ===================================================================================
    // Mermaid 주제 — 그림 전용 토큰.
    //
    //   ⛔ 이전에는 다크를 〈화면 위에 씌운 필터 한 겹〉으로 흉내 냈어요. 뿌연 회색 면 위에 밝은
    //   남색 선은 **두 이유로** 안 보였어요 — 바탕이 짙은 색이 아니어서 대비가 모자랐고(AA 2.70),
    //   필터가 **표 한 칸도 다시 칠해서** 제도표의 표 자체가 검어졌어요.
    //
    //   바른 방법은 Mermaid 를 **다크 주제로 다시 그리는** 거예요 — 한 장을 그림이 그릴 때 정하고,
    //   캐시가 주제 이름으로 토막나니 밖 주제를 써도 정확한 그림이 와요.
    //   그림이 다크 바탕으로 **완성돼서** 나오니 같은 화면에서도 대비가 지켜지고, 표에는 손이 안 닿아요.
    // ===================================================================================

    /// <summary>주제 변수 한 벌 — <c>themeVariables</c> 에 그대로 넣어요.</summary>
    public static string MermaidThemeVariablesJson(bool dark)
    {
        // 다크 값은 다크 바탕 #1e1e2e 에 맞춘 값이에요.
        var bg = dark ? "#1e1e2e" : Value("--page");
        // Only the light branch reads tokens; dark colours are written here directly and do not
        // follow any change to the token lists.
        var fg = dark ? "#cdd6f4" : Value("--dg-node-ink");
        var node = dark ? "#252535" : Value("--dg-node-bg");
        var bdr = dark ? "#414155" : Value("--dg-node-bdr");
        var edge = dark ? "#9099b0" : Value("--dg-edge");
        var band = dark ? "#22223a" : Value("--dg-lane-bg");
        var bandLine = dark ? "#414155" : Value("--dg-lane-bdr");
        // The accent comes from the tokens in both themes, so the title colour is the same in
        // light and dark.
        var accent = Value("--accent");
        // This is written as a JS object literal with single-quoted strings, not strict JSON, so a
        // JSON parser would reject it.
        return "{"
            + $"background:'{bg}',"
            + $"primaryColor:'{node}',primaryTextColor:'{fg}',primaryBorderColor:'{bdr}',"
            + $"secondaryColor:'{band}',tertiaryColor:'{band}',"
            + $"lineColor:'{edge}',textColor:'{fg}',"
            + $"nodeBorder:'{bdr}',clusterBkg:'{band}',clusterBorder:'{bandLine}',"
            + $"edgeLabelBackground:'{bg}',titleColor:'{accent}',"
            + $"darkMode:{(dark ? "true" : "false")},"
            + "fontFamily:\"'Malgun Gothic','Noto Sans KR','Yu Gothic','Meiryo','Segoe UI',system-ui,sans-serif\","
            + "fontSize:'14px'"
            + "}";
    }

    /// <summary>
    /// classDef 줄들 — 토큰을 읽는 앵커(DiagramStyler 규약)라서 각각 <c>--token</c> 이름이 붙어요.
    /// 값은 주제에서 와요(같은 밸류가 그림·문서·배지 셋 모두).
    /// </summary>
    public static string MermaidClassDefs(bool dark)
    {
        // These dark hex values repeat the ones in MermaidThemeVariablesJson and have to be edited
        // together with them.
        var node = dark ? "#252535" : Value("--dg-node-bg");
        var fg = dark ? "#cdd6f4" : Value("--dg-node-ink");
        var nodeBdr = dark ? "#414155" : Value("--dg-node-bdr");
        var store = dark ? "#1f2d3d" : Value("--dg-store-bg");
        var actor = dark ? "#2e2a22" : Value("--dg-actor-bg");
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"    classDef dgNode fill:{node},stroke:{nodeBdr},color:{fg}");
        // Only the fills switch between light and dark; stroke and accent colours always come from
        // the light token list.
        sb.AppendLine($"    classDef dgStore fill:{store},stroke:{Value("--dg-store-bdr")},color:{fg}");
        sb.AppendLine($"    classDef dgActor fill:{actor},stroke:{Value("--dg-actor-bdr")},color:{fg}");
        sb.AppendLine($"    classDef dgDecision fill:{node},stroke:{Value("--accent")},color:{fg}");
        sb.AppendLine($"    classDef dgLoop fill:{node},stroke:{Value("--dg-tx")},color:{fg},stroke-width:2px");
        sb.AppendLine($"    classDef dgTx fill:{node},stroke:{Value("--dg-tx")},color:{Value("--dg-tx")},stroke-width:3px");
        sb.AppendLine($"    classDef dgRollback fill:{node},stroke:{Value("--dg-cycle")},color:{Value("--dg-cycle")},stroke-width:3px");
        sb.AppendLine($"    classDef dgExc fill:{node},stroke:{Value("--dg-exception")},color:{Value("--dg-exception")},stroke-width:2px");
        sb.AppendLine($"    classDef dgDyn fill:{node},stroke:{Value("--dg-dynamic")},color:{Value("--dg-dynamic")},stroke-width:2px");
        // 모름 — 지어내지 않아요. 점선으로 〈미확인〉을 말하고, 본문의 라벨과 짝을 이뤄요.
        sb.AppendLine($"    classDef dgUnknown fill:{node},stroke:{Value("--muted")},color:{Value("--muted")},stroke-dasharray:4 3");
        // 진출(외부 객체 잎) — 한 줄짜리 잎이 어느 프로시저의 **호출이 아니라 도달**을 내놓았다는 표식.
        sb.Append($"    classDef dgTerm fill:{node},stroke:{Value("--muted")},color:{Value("--muted")}");
        // Each line is indented with four spaces so it can be pasted straight into a Mermaid
        // diagram body.
        return sb.ToString();
    }

    /// <summary>상속 토큰(--ext: 없음). 이름 → 값.</summary>
    public static readonly IReadOnlyList<(string Name, string Value)> Inherited = new List<(string, string)>
    {
        // 색·글꼴
        ("--page", "#ffffff"), ("--surface", "#fbfbfc"), ("--surface-2", "#f0f2f4"),
        ("--ink", "#1e1e1e"), ("--muted", "#5f6b7a"), ("--accent", "#0067c0"),
        ("--accent-ink", "#ffffff"), ("--hair", "#d7dbe0"), ("--divider", "#e3e6ea"),
        ("--note-bg", "#fff8e6"), ("--note-bar", "#c98a00"),
        ("--note-ink", "#8a5a00"), ("--danger", "#b3261e"),
        ("--font-body", "'Malgun Gothic','Noto Sans KR','Yu Gothic','Meiryo','Segoe UI',system-ui,sans-serif"),
        ("--font-code", "'Cascadia Code','Consolas','D2Coding',monospace"),
        // 여백(의도는 고리가 적음 — 코드가 따름)
        ("--space-1", "4pt"), ("--space-2", "8pt"), ("--space-3", "12pt"), ("--space-4", "16pt"),
        ("--space-5", "24pt"), ("--space-6", "32pt"), ("--space-8", "48pt"),
        // 모양
        ("--radius-1", "3px"), ("--radius-2", "4px"), ("--radius-bar", "2px"),
        // 기본 테두리 섞기: border 의 기본값은 쓰지 않아요(색이 안 정해지면 보이지 않아요).
        ("--border-hair", "1px solid var(--hair)"),
    };

    /// <summary>확장 토큰(--ext:). 이름 → 값.</summary>
    public static readonly IReadOnlyList<(string Name, string Value)> Extended = new List<(string, string)>
    {
        // 기하학
        ("--doc-w", "200mm"), ("--measure", "150mm"), ("--fig-maxh", "180mm"), ("--fig-bleed", "0mm"),
        ("--rail", "4px"), ("--rail-gap", "10px"),
        ("--scrim", "rgba(20,22,26,.72)"),
        ("--lb-shadow", "0 8px 40px rgba(0,0,0,.45)"),
        // 표
        ("--table-head-bg", "#f0f2f4"),
        ("--table-zebra", "#fafbfc"),
        ("--table-cell-bdr", "#e3e6ea"),
        ("--crud-c-ink", "#8a2f2f"), ("--crud-c-bg", "#fdeceb"),
        ("--crud-r-ink", "#1f5d8c"), ("--crud-r-bg", "#e8f2fa"),
        ("--crud-u-ink", "#7a5300"), ("--crud-u-bg", "#fdf3e0"),
        ("--crud-d-ink", "#8a2020"), ("--crud-d-bg", "#fbeaea"),
        ("--crud-dyn-ink", "#5b3fa0"), ("--crud-dyn-bg", "#f1ecfb"),
        ("--crud-empty", "#c9ced6"),
        ("--dg-node-bg", "#ffffff"), ("--dg-node-bdr", "#b7c0ce"), ("--dg-node-ink", "#1e1e1e"),
        ("--dg-store-bg", "#eef4fa"), ("--dg-store-bdr", "#7fa8cc"),
        ("--dg-actor-bg", "#f4f1ea"), ("--dg-actor-bdr", "#b8a882"),
        ("--dg-edge", "#5f6b7a"),
        ("--dg-cycle", "#b3261e"), ("--dg-exception", "#c25e00"), ("--dg-tx", "#0067c0"), ("--dg-dynamic", "#5b3fa0"),
        ("--dg-lane-bg", "#fbfbfc"), ("--dg-lane-bdr", "#d7dbe0"),
        ("--sev-high-ink", "#8a2020"), ("--sev-high-bg", "#fbeaea"),
        ("--sev-mid-ink", "#7a5300"), ("--sev-mid-bg", "#fdf3e0"),
        ("--sev-low-ink", "#3f5464"), ("--sev-low-bg", "#eef1f4"),
        // 글자 크기 배율·하한
        ("--fs-scale", "1"), ("--fs-media", "1"), ("--fs-floor", "9pt"),

        // 글자 크기(제도 pt).
        ("--fs-title", "24pt"),
        ("--fs-objname", "16pt"),
        ("--fs-kpi-num", "18pt"),
        ("--fs-h2", "15pt"),
        ("--fs-h3", "12.5pt"),
        ("--fs-body", "11pt"),
        ("--fs-meta", "10pt"),
        ("--fs-th", "10pt"),
        ("--fs-td", "10pt"),
        ("--fs-code", "10pt"),
        ("--fs-warn", "10pt"),
        ("--fs-kpi-cap", "9.5pt"),
        ("--fs-crud", "9.5pt"),
        ("--fs-badge", "9.5pt"),
        ("--fs-sev", "9.5pt"),
        ("--fs-caption", "9.5pt"),
        ("--fs-legend", "9.5pt"),
        ("--fs-copy", "9.5pt"),
        // 표의 안 여백 — fs-td 와 같은 층(등급이 같아요).
        ("--pad-cell", "5pt"),
    };
}
