/*
 * Renders the help catalog as one self-contained HTML page. `Build` appends into a single
 * StringBuilder, in document order, the head with the inline stylesheet, the cover, the table of
 * contents, the per-area sections, the lightbox with its script and the area-switch script. The
 * TOC and the body both take their groups from `GroupBySection` and their anchors from
 * `SectionId`/`TopicId`, which is why each link matches its target id. Every visible label goes
 * through `LangStrings`, which tries the language's XAML dictionary first, then `L.T` with the
 * inline fallback. Topic bodies are parsed by `HelpBodyMarkup` into blocks, and each block becomes
 * a paragraph, ordered list, code block or callout.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MelraFen.UI.Help;

/// <summary>도움말 카탈로그를 표지·목차·영역별 섹션·라이트박스를 갖춘 단일 HTML 문서로 렌더해요. 본문 마크업의 절차 목록은 <c>ol.help-steps</c>, 경고/주의/참고 문구는 <c>div.note</c>, 코드는 <c>pre.code</c> 로 내보낸다.</summary>
public static class HelpHtmlTemplate
{
    /// <summary><b>템플릿 버전</b> 단일 진실원. 대상: <c>Build()</c> HTML 생성.</summary>
    public const int TemplateVersion = 10;

    /// <summary>도움말 HTML 에 인라인으로 넣는 스타일시트(디자인 토큰·인쇄 규칙·목차·노트·라이트박스·코드블록).</summary>
    private const string Css = @"
:root {
  /* 배경/표면 (§1.1) */
  --page:      #ffffff;
  --surface:   #fbfbfc;
  --surface-2: #f0f2f4;
  /* 글자 */
  --ink:       #1e1e1e;
  --muted:     #5f6b7a;
  /* 강조/링크 */
  --accent:    #0067c0;
  --accent-ink:#ffffff;
  /* 선/경계 */
  --hair:      #d7dbe0;
  --divider:   #e3e6ea;
  /* 의미색(라이선스 게이트/주의) */
  --note-bg:   #fff8e6;
  --note-bar:  #c98a00;
  --note-ink:  #8a5a00;
  --danger:    #b3261e;

  /* 폰트 (§3 A안 — 시스템 폰트, 한/일 우선, 코드는 Cascadia 선두) */
  --font-body: 'Malgun Gothic','Noto Sans KR','Yu Gothic','Meiryo','Segoe UI',system-ui,sans-serif;
  --font-code: 'Cascadia Code','Consolas','D2Coding',monospace;

  /* 간격 — 8pt 그리드(§4). 스케일 밖 임의값 금지 */
  --space-1: 4pt;  --space-2: 8pt;  --space-3: 12pt;
  --space-4: 16pt; --space-5: 24pt; --space-6: 32pt; --space-8: 48pt;
  /* 반경 */
  --radius-1: 3px; --radius-2: 4px; --radius-bar: 2px;
  /* 보더 */
  --border-hair: 1px solid var(--hair);
}

/* §5.1 @page + 전역 인쇄 규칙 */
* { box-sizing: border-box; }
@page { size: A4; margin: 18mm 16mm; }   /* 유지 — max-height:210mm 계산이 이 여백에 의존 */
html, body { margin: 0; padding: 0; }
body {
  font-family: var(--font-body);
  color: var(--ink); font-size: 11pt; line-height: 1.75;
  -webkit-print-color-adjust: exact; print-color-adjust: exact;
}
a { color: inherit; text-decoration: none; }
p { orphans: 2; widows: 2; }                          /* 인쇄 홀줄 방지 */
.sec-title, .topic-title { break-after: avoid-page; } /* 고아 제목 방지 */

/* §5.2 표지 (Cover) — weight 700, 유일 장식은 제목 아래 짧은 accent 룰 */
.cover { display: flex; flex-direction: column; justify-content: center; align-items: center;
  min-height: 235mm; text-align: center; break-after: page; background: var(--page); }
.cover-brand { font-size: 13pt; font-weight: 700; letter-spacing: .12em; color: var(--accent); }
.cover-title { font-size: 28pt; font-weight: 700; line-height: 1.15; letter-spacing: -.01em;
  color: var(--ink); margin: var(--space-3) 0 0; }
.cover-title::after { content: ''; display: block; width: 48px; height: 3px; background: var(--accent);
  border-radius: var(--radius-bar); margin: var(--space-4) auto 0; }
.cover-meta { font-size: 10.5pt; color: var(--muted); margin-top: var(--space-5); }

/* §5.3 텍스트형 목차 — 박스·카드 없음, 위계는 들여쓰기+굵기.
   v6(발주자 결정): 링크가 링크로 보이게 accent 색을 준다(안 보이면 의미 없다).
   섹션 줄은 굵기로 위계 유지 + accent 색, 토픽 줄은 클릭 가능함이 드러나게 은은한 밑줄. */
.toc { break-after: page; }
.toc-h { font-size: 19pt; font-weight: 700; line-height: 1.25; margin: 0 0 var(--space-4); color: var(--ink); }
.toc a { color: var(--accent); text-decoration: none; }
.toc-sec { margin: var(--space-3) 0 var(--space-1); padding-left: 4px;
  font-weight: 700; font-size: 12pt; line-height: 1.5; }
.toc-sec a { color: var(--accent); }
.toc-topic { margin: 2pt 0; padding-left: 22px; font-weight: 400; font-size: 10.5pt;
  line-height: 1.5; }
.toc-topic a { color: var(--accent); text-decoration: underline;
  text-decoration-thickness: .5pt; text-underline-offset: 2px; }

/* §5.4 섹션 헤더 — 짧은 4px×40px accent 룰(절제) */
.help-section { break-before: page; }
.sec-bar { height: 4px; width: 40px; background: var(--accent); border-radius: var(--radius-bar);
  margin-bottom: var(--space-3); }
.sec-title { font-size: 17pt; font-weight: 700; line-height: 1.25; letter-spacing: -.01em;
  margin: 0 0 var(--space-4); color: var(--ink); }

/* §5.5 토픽 — 제목만 accent, 본문 measure 150mm */
.topic { break-inside: avoid; margin: 0 0 var(--space-5); }
.topic-title { font-size: 13pt; font-weight: 700; line-height: 1.3; margin: 0 0 var(--space-2);
  color: var(--accent); max-width: 150mm; }
.topic-body { font-size: 11pt; line-height: 1.75; margin: 0 0 var(--space-3);
  text-align: left; max-width: 150mm; }
.topic-body code { font-family: var(--font-code); font-size: .92em; background: var(--surface-2);
  border: var(--border-hair); border-radius: var(--radius-1); padding: 0 3px; }

/* §5.6 이미지 프레임 — hairline 1개 + 카드 배경 + padding(무테 경계감), 그림자 없음.
   두 페이지 분할 금지 유지(break-inside:avoid), 큰 그림은 max-height:210mm 로 한 페이지 축소. */
.shot { break-inside: avoid; page-break-inside: avoid;
  margin: var(--space-3) 0 var(--space-4); padding: var(--space-2);
  background: var(--surface); border-radius: var(--radius-2); text-align: left; }
.shot img { display: block; max-width: 100%; max-height: 210mm; width: auto; height: auto;
  object-fit: contain; margin: 0; border: var(--border-hair); border-radius: var(--radius-2); }
figcaption { margin-top: var(--space-2); font-size: 9.5pt; color: var(--muted);
  line-height: 1.4; text-align: left; }

/* §5.7 노트/주의 박스 — 라이선스 게이트 문구용(마크업은 CONTENT/i18n 레인이 감쌈) */
.note { background: var(--note-bg); border-left: 4px solid var(--note-bar); border-radius: var(--radius-2);
  padding: var(--space-3); margin: 0 0 var(--space-4); break-inside: avoid; max-width: 150mm; }
.note-label { color: var(--note-ink); font-size: 11pt; font-weight: 700; margin: 0 0 var(--space-1); }
.note-body { color: var(--ink); font-size: 11pt; line-height: 1.75; }
.note.info { background: var(--surface); border-left-color: var(--accent); }
.note.info .note-label { color: var(--accent); }
/* v10(R-H1): 경고(되돌릴 수 없는 손실 — 주의보다 센 단계). 새 토큰 없이 기존 --danger 재사용. */
.note.danger { background: var(--note-bg); border-left-color: var(--danger); }
.note.danger .note-label { color: var(--danger); }

/* v10(R-H1): 본문 줄 머리 1. 2. 절차 목록 — topic-body 와 같은 활자 크기·줄간격. */
.help-steps { margin: 0 0 var(--space-3); padding-left: 22px; max-width: 150mm; }
.help-steps li { font-size: 11pt; line-height: 1.75; margin: 0 0 4pt; }

/* -- BUG-5 라이트박스(화면 전용 오버레이) — 인라인 자기완결, 외부 의존 0 -- */
/* :root 에 오버레이 전용 토큰 2개 추가(§1.1 명명: 역할 이름) */
:root {
  --scrim:     rgba(20,22,26,.72);        /* 오버레이 반투명 배경(딤) */
  --lb-shadow: 0 8px 40px rgba(0,0,0,.45); /* 화면 전용 — PDF 아님이라 그림자 허용 */
}
/* 확대 가능 신호(요구: cursor zoom-in) */
.shot img { cursor: zoom-in; }
/* 오버레이 컨테이너: 뷰포트 고정, 딤 배경, 가운데 정렬 */
.lightbox { display: none; position: fixed; inset: 0; z-index: 1000;
  background: var(--scrim); align-items: center; justify-content: center;
  padding: var(--space-5); cursor: zoom-out; }
.lightbox.is-open { display: flex; }
/* 확대 이미지: 여백(92vw/92vh) · 흰 바탕 · 모서리(radius-2 토큰) · 그림자 */
.lightbox .lightbox-img { max-width: 92vw; max-height: 92vh; width: auto; height: auto;
  object-fit: contain; background: var(--page); border-radius: var(--radius-2);
  box-shadow: var(--lb-shadow); cursor: default; }
/* 닫기 버튼: 우상단 원형, 토큰 색, 포커스 링 accent */
.lightbox .lightbox-close { position: fixed; top: 16px; right: 20px;
  width: 44px; height: 44px; border: none; border-radius: 50%;
  background: var(--page); color: var(--ink); font-size: 24px; line-height: 1;
  cursor: pointer; box-shadow: var(--lb-shadow); }
.lightbox .lightbox-close:hover { background: var(--surface-2); }
.lightbox .lightbox-close:focus-visible { outline: 2px solid var(--accent); outline-offset: 2px; }
/* 본문 스크롤 잠금(오버레이 열림 동안) — 닫으면 자동 복원 */
html.lightbox-lock, html.lightbox-lock body { overflow: hidden; }
/* 모션 절제(design §7.3 <=120ms), reduced-motion 존중 */
@media (prefers-reduced-motion: no-preference) {
  .lightbox.is-open { animation: lb-fade .12s ease-out; }
  @keyframes lb-fade { from { opacity: 0 } to { opacity: 1 } }
}
/* 혹시 인쇄되면 오버레이 숨김(방어적 — PDF 경로는 폐기됐지만) */
@media print { .lightbox { display: none !important; } }

/* -- BUG-7 우측 설명 좌측 패딩 — 스크린 한정 -- */
/* @page margin 은 인쇄에만 적용되고 화면(WebView2)에는 무효라, body 가 좌측 뷰포트 끝에 붙었어요.
   스크린 한정으로만 좌우/상하 패딩을 줘요(인쇄 경로는 @page 여백 그대로 — 이중 여백 방지).
   목차는 별도 WPF TreeView, 라이트박스는 position:fixed 라 영향 없음. 8pt 그리드 토큰만 사용. */
@media screen {
  body { padding: var(--space-5) var(--space-6); }   /* 상하 24pt / 좌우 32pt */
}

/* -- BUG-8 강좌 코드블록(여러 줄 SQL) — 인쇄/화면 공통. 토큰만 사용(raw hex 금지) -- */
.code-block { margin: var(--space-3) 0; max-width: 150mm; break-inside: avoid; }
.code-cap { font-size: 9.5pt; font-weight: 700; color: var(--muted); margin: 0 0 var(--space-1); }
pre.code {
  font-family: var(--font-code); font-size: 9.5pt; line-height: 1.5;
  color: var(--ink); background: var(--surface-2);
  border: var(--border-hair); border-left: 3px solid var(--accent);
  border-radius: var(--radius-2);
  padding: var(--space-2) var(--space-3); margin: 0;
  white-space: pre; overflow-x: auto; tab-size: 2; }
pre.code code { font-family: inherit; background: none; border: 0; padding: 0; }
@media print { pre.code { white-space: pre-wrap; word-break: break-word; overflow-x: visible; } }

/* -- BUG-10 도움말 3영역 래퍼 — 화면에선 탭이 display 토글, 인쇄 시엔 전 영역 노출(방어적) -- */
.help-area { }
@media print { .help-area { display: block !important; } }
";

    /// <summary>본문 전체를 주의 박스(<c>note warn</c>)로 감쌀 도움말 토픽 식별자.</summary>
    private static readonly HashSet<string> WarnTopicIds = new(System.StringComparer.Ordinal)
    {
        "Capability", "TuneAwrNote",
    };

    /// <summary>도움말 본문을 HTML 문자열로 만들어요. 이미지는 원래 파일명 그대로 참조한다.</summary>
    public static string Build(string lang)
        => Build(lang, null);

    /// <summary>
    /// 도움말 본문을 HTML 문자열로 만들어요. <paramref name="resolvedImages"/> 는 원본 이미지 파일명 → 출력명 매핑이다.
    /// null 이거나 매핑이 없는 이미지는 <c>img/{이름 그대로}</c> 로 내보낸다.
    /// </summary>
    public static string Build(string lang, IReadOnlyDictionary<string, string>? resolvedImages)
    {
        // The normalized code is used three times: in the html lang attribute, in the resource
        // dictionary path and for the cover language label.
        var code = HelpPdfPaths.Normalize(lang);
        var strings = new LangStrings(code);

        // 64 * 1024 is only the starting capacity; the builder grows as the catalog needs.
        var sb = new StringBuilder(64 * 1024);
        sb.Append("<!DOCTYPE html>\n<html lang=\"").Append(code).Append("\">\n<head>\n");
        sb.Append("<meta charset=\"utf-8\">\n");
        sb.Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n");
        // The translated title is escaped because a translation may contain &, < or quotes.
        sb.Append("<title>").Append(Esc(strings.Get("Help_Viewer_Title", "MelraFen 도움말"))).Append("</title>\n");
        // Css is a constant and goes into the style element unescaped.
        sb.Append("<style>\n").Append(Css).Append("\n</style>\n");
        sb.Append("</head>\n<body>\n");

        // This order matters for print: the cover and the TOC each force a page break after
        // themselves, and every help-section forces one before itself. The lightbox div is written
        // before its script, which looks the div up by id and stops if it is not found.
        AppendCover(sb, strings, code);
        AppendToc(sb, strings);
        AppendSections(sb, strings, resolvedImages);
        AppendLightbox(sb, strings);
        AppendAreaToggle(sb);

        sb.Append("</body>\n</html>\n");
        return sb.ToString();
    }

    /// <summary>표지(Cover).</summary>
    private static void AppendCover(StringBuilder sb, LangStrings s, string code)
    {
        var title = Esc(s.Get("Help_Viewer_Title", "MelraFen 도움말"));
        // This is the local date at build time. InvariantCulture keeps the digits and separators
        // in yyyy-MM-dd regardless of the OS culture.
        var date = System.DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // Any code other than ja and en, including an unexpected one, gets the Korean label.
        var langLabel = code switch { "ja" => "日本語", "en" => "English", _ => "한국어" };

        sb.Append("<section class=\"cover\">\n");
        sb.Append("  <div class=\"cover-brand\">MelraFen</div>\n");
        sb.Append("  <h1 class=\"cover-title\">").Append(title).Append("</h1>\n");
        sb.Append("  <div class=\"cover-meta\">").Append(langLabel).Append(" &middot; ").Append(date).Append("</div>\n");
        sb.Append("</section>\n");
    }

    /// <summary>텍스트형 목차(Toc).</summary>
    private static void AppendToc(StringBuilder sb, LangStrings s)
    {
        sb.Append("<section class=\"toc\">\n");
        sb.Append("  <h1 class=\"toc-h\">").Append(Esc(s.Get("Help_Toc_Title", "목차"))).Append("</h1>\n");
        // The TOC lists every group in catalog order, across all three areas. The body instead
        // orders sections area by area, so the two orders can differ.
        foreach (var group in GroupBySection())
        {
            var secTitle = Esc(s.Get(group.SectionKey, group.SectionFallback));
            // The href uses the same `SectionId` that `AppendSectionGroup` writes as the section
            // id, so the link resolves to that section.
            sb.Append("  <p class=\"toc-sec\"><a href=\"#").Append(SectionId(group.SectionKey)).Append("\">")
              .Append(secTitle).Append("</a></p>\n");
            foreach (var t in group.Topics)
            {
                var topicTitle = Esc(s.Get(t.TitleKey, t.TitleFallback));
                // Topic links use `TopicId`, which must stay in step with the article id written
                // in `AppendSectionGroup`.
                sb.Append("  <p class=\"toc-topic\"><a href=\"#").Append(TopicId(t.Id)).Append("\">")
                  .Append(topicTitle).Append("</a></p>\n");
            }
        }
        sb.Append("</section>\n");
    }

    /// <summary>본문 — 섹션을 영역(general/tuning/plsql)별 래퍼로 나누고, 처음엔 general 만 보인다.</summary>
    /// <remarks>
    /// <paramref name="resolvedImages"/> 는 원본 파일명 → 출력명이다. 매핑이 있으면 출력명을, 없거나 null 이면 원본 이름을 <c>img/</c> 아래에서 참조한다.
    /// </remarks>
    private static void AppendSections(StringBuilder sb, LangStrings s, IReadOnlyDictionary<string, string>? resolvedImages)
    {
        // The groups are computed once and scanned once per area. Only groups whose `AreaOf`
        // result is one of the three listed areas are written anywhere.
        var groups = GroupBySection();
        (HelpArea Area, string Tag)[] areas =
        {
            (HelpArea.General, "general"),
            (HelpArea.Tuning, "tuning"),
            (HelpArea.Plsql, "plsql"),
        };
        foreach (var (area, tag) in areas)
        {
            // Non-general areas start with inline display:none. The print rule `.help-area {
            // display:block !important }` overrides it, so every area prints. `__helpShowArea`
            // later rewrites this inline style.
            var hidden = area == HelpArea.General ? "" : " style=\"display:none\"";
            // The `data-area` tag is what `__helpShowArea` compares against. The caller must
            // therefore pass exactly general, tuning or plsql.
            sb.Append("<div class=\"help-area\" data-area=\"").Append(tag).Append("\"").Append(hidden).Append(">\n");
            foreach (var group in groups)
            {
                if (HelpCatalog.AreaOf(group.SectionKey) != area) continue;
                AppendSectionGroup(sb, s, group, resolvedImages);
            }
            sb.Append("</div>\n");
        }
    }
    /// <summary>
    /// Writes one section and its topics in catalog order. Each topic article always holds, in this
    /// order, the parsed body, the topic's code blocks and then its screenshots.
    /// </summary>
    private static void AppendSectionGroup(StringBuilder sb, LangStrings s, SectionGroup group, IReadOnlyDictionary<string, string>? resolvedImages)
    {
        var secTitle = Esc(s.Get(group.SectionKey, group.SectionFallback));
        sb.Append("<section class=\"help-section\" id=\"").Append(SectionId(group.SectionKey)).Append("\">\n");
        sb.Append("  <div class=\"sec-bar\"></div>\n");
        sb.Append("  <h1 class=\"sec-title\">").Append(secTitle).Append("</h1>\n");

        // Each topic becomes an article whose id is `TopicId(t.Id)`, the target of its TOC link.
        foreach (var t in group.Topics)
        {
            var title = Esc(s.Get(t.TitleKey, t.TitleFallback));
            sb.Append("  <article class=\"topic\" id=\"").Append(TopicId(t.Id)).Append("\">\n");
            sb.Append("    <h2 class=\"topic-title\">").Append(title).Append("</h2>\n");
            AppendBody(sb, s, t);
            // The property pattern skips both a null `CodeBlocks` and an empty list.
            if (t.CodeBlocks is { Count: > 0 } blocks)
            {
                foreach (var cb in blocks)
                {
                    var cap = Esc(s.Get(cb.CaptionKey, cb.CaptionFallback));
                    sb.Append("    <div class=\"code-block\">\n");
                    // When the resolved caption is empty, the caption div is left out and only the
                    // pre element is written.
                    if (!string.IsNullOrEmpty(cap))
                        sb.Append("      <div class=\"code-cap\">").Append(cap).Append("</div>\n");
                    // SQL is only escaped, not passed through `InlineCode`, so any backticks stay
                    // literal. Line breaks survive because pre.code uses white-space: pre on
                    // screen and pre-wrap in print.
                    sb.Append("      <pre class=\"code\"><code>").Append(Esc(cb.Sql)).Append("</code></pre>\n");
                    sb.Append("    </div>\n");
                }
            }
            // `ImageFiles` is enumerated directly, so each topic must supply a non-null
            // collection, though it may be empty.
            foreach (var file in t.ImageFiles)
            {
                // 매핑된 출력명이 있으면 그 이름으로, 없으면 원래 파일명으로 참조한다.
                var outName = resolvedImages != null && resolvedImages.TryGetValue(file, out var mapped) ? mapped : file;
                // Example: file "a.png" with the mapping a.png→a_2.png gives src "img/a_2.png";
                // with no mapping or a null map it gives "img/a.png". The name is escaped so a
                // quote or & in it cannot break the attribute. alt stays empty, and the lightbox
                // copies that empty alt.
                sb.Append("    <figure class=\"shot\"><img src=\"")
                  .Append("img/").Append(Esc(outName)).Append("\" alt=\"\"></figure>\n");
            }
            // Every article is closed here, whether or not it had code blocks or images.
            sb.Append("  </article>\n");
        }
        sb.Append("</section>\n");
    }

    /// <summary>섹션 그룹 — 카탈로그 정의 순서를 보존하는 단순 묶음.</summary>
    internal sealed class SectionGroup
    {
        /// <summary>
        /// A group keeps the key and fallback title of the first topic that introduced its section;
        /// later topics' `SectionFallback` values are ignored.
        /// </summary>
        public SectionGroup(string key, string fallback) { SectionKey = key; SectionFallback = fallback; }
        public string SectionKey { get; }
        public string SectionFallback { get; }
        /// <summary>
        /// Topics are added in the order `GroupBySection` encounters them.
        /// </summary>
        public List<HelpTopic> Topics { get; } = new();
    }

    /// <summary>카탈로그를 섹션 단위로 묶어요(순서는 카탈로그 정의 순서 보존).</summary>
    internal static IReadOnlyList<SectionGroup> GroupBySection()
    {
        // `order` records section keys in first-seen order, and `map` holds one group per key
        // using the default ordinal, case-sensitive string comparison.
        var order = new List<string>();
        var map = new Dictionary<string, SectionGroup>();
        foreach (var t in HelpCatalog.Topics)
        {
            // Example: topics A(s1), B(s2), C(s1) give the groups s1:[A,C] and s2:[B]. A section
            // that reappears later is merged into its first position.
            if (!map.TryGetValue(t.SectionKey, out var g))
            {
                g = new SectionGroup(t.SectionKey, t.SectionFallback);
                map[t.SectionKey] = g;
                order.Add(t.SectionKey);
            }
            g.Topics.Add(t);
        }
        // The result is a new list on each call, so the TOC and the body each get their own
        // groups, built in the same order.
        return order.Select(k => map[k]).ToList();
    }

    /// <summary>
    /// The prefixes keep section and topic anchors apart even when a section key equals a topic id.
    /// </summary>
    private static string SectionId(string sectionKey) => "sec-" + SafeId(sectionKey);
    private static string TopicId(string id) => "topic-" + SafeId(id);
    /// <summary>
    /// Keeps ASCII letters and digits, '_' and '-', and turns every other character into '_'. For
    /// example, "Tune AWR/1" becomes "Tune_AWR_1". Different raw keys can yield the same id: "a b"
    /// and "a.b" both become "a_b".
    /// </summary>
    private static string SafeId(string raw)
    {
        var sb = new StringBuilder(raw.Length);
        foreach (var ch in raw)
            sb.Append(char.IsLetterOrDigit(ch) && ch < 128 || ch == '_' || ch == '-' ? ch : '_');
        return sb.ToString();
    }

    /// <summary>
    /// Escapes first, then treats each backtick as a toggle between opening and closing a code
    /// element; `Esc` does not touch backticks, so they survive. Example: "run `a&lt;b` now"
    /// becomes "run &lt;code&gt;a&amp;lt;b&lt;/code&gt; now". The backticks themselves are dropped
    /// from the output.
    /// </summary>
    private static string InlineCode(string raw)
    {
        var escaped = Esc(raw);
        var sb = new StringBuilder(escaped.Length + 32);
        var open = false;
        foreach (var ch in escaped)
        {
            if (ch == '`') { sb.Append(open ? "</code>" : "<code>"); open = !open; }
            else sb.Append(ch);
        }
        // An unmatched final backtick is closed at the end, so "`x" becomes "<code>x</code>"
        // rather than leaving the element open.
        if (open) sb.Append("</code>");
        return sb.ToString();
    }
    /// <summary>
    /// &amp; is replaced first, so the ampersands of the entities added afterwards are not escaped
    /// again. Single quotes are left as they are; every attribute written in this file is
    /// double-quoted.
    /// </summary>
    private static string Esc(string raw) => raw
        .Replace("&", "&amp;")
        .Replace("<", "&lt;")
        .Replace(">", "&gt;")
        .Replace("\"", "&quot;");

    /// <summary>
    /// Body text comes from `BodyKey` with its fallback and is parsed into blocks before rendering.
    /// </summary>
    private static void AppendBody(StringBuilder sb, LangStrings s, HelpTopic t)
    {
        var blocks = MelraFen.Core.Help.HelpBodyMarkup.Parse(s.Get(t.BodyKey, t.BodyFallback));
        // For the topics in `WarnTopicIds`, all blocks are nested inside one "note warn" box at a
        // deeper indent. Callout blocks in such a body therefore end up inside that box. The early
        // return keeps the blocks from being written a second time.
        if (WarnTopicIds.Contains(t.Id))
        {
            var lbl = Esc(s.Get("Help_Note_Warn_Label", "주의"));
            sb.Append("    <div class=\"note warn\">\n");
            sb.Append("      <div class=\"note-label\">").Append(lbl).Append("</div>\n");
            sb.Append("      <div class=\"note-body\">\n");
            foreach (var block in blocks) AppendBlock(sb, s, block, "        ");
            sb.Append("      </div>\n");
            sb.Append("    </div>\n");
            return;
        }
        // All other topics write their blocks straight into the article at four-space indent.
        foreach (var block in blocks) AppendBlock(sb, s, block, "    ");
    }

    /// <summary>
    /// The indent string only shapes the look of the output; it carries no meaning.
    /// </summary>
    private static void AppendBlock(StringBuilder sb, LangStrings s, MelraFen.Core.Help.HelpBlock block, string indent)
    {
        switch (block.Kind)
        {
            // Each source line becomes one li, and the browser numbers them through the ol.
            case MelraFen.Core.Help.HelpBlockKind.Steps:
                sb.Append(indent).Append("<ol class=\"help-steps\">\n");
                foreach (var line in block.Lines)
                    sb.Append(indent).Append("  <li>").Append(InlineCode(line)).Append("</li>\n");
                sb.Append(indent).Append("</ol>\n");
                break;
            // Lines are joined with "\n" and only escaped, so backticks stay literal inside code.
            case MelraFen.Core.Help.HelpBlockKind.Code:
                sb.Append(indent).Append("<pre class=\"code\"><code>")
                    .Append(Esc(string.Join("\n", block.Lines)))
                    .Append("</code></pre>\n");
                break;
            case MelraFen.Core.Help.HelpBlockKind.Warning:
            case MelraFen.Core.Help.HelpBlockKind.Caution:
            case MelraFen.Core.Help.HelpBlockKind.Note:
                AppendCalloutBlock(sb, s, block, indent);
                break;
            // Plain paragraphs and any other kind end up here. Their lines are joined with single
            // spaces into one paragraph, so source line breaks do not appear in the output.
            default:
                sb.Append(indent).Append("<p class=\"topic-body\">").Append(InlineCode(string.Join(" ", block.Lines))).Append("</p>\n");
                break;
        }
    }

    private static void AppendCalloutBlock(StringBuilder sb, LangStrings s, MelraFen.Core.Help.HelpBlock block, string indent)
    {
        // Warning ("경고") gets the danger style, Caution ("주의") the warn style, and Note and any
        // other kind fall to info with the Note label.
        var (cssClass, labelKey, fallback) = block.Kind switch
        {
            MelraFen.Core.Help.HelpBlockKind.Warning => ("danger", "Help_Markup_Warning_Label", "경고"),
            MelraFen.Core.Help.HelpBlockKind.Caution => ("warn", "Help_Markup_Caution_Label", "주의"),
            _ => ("info", "Help_Markup_Note_Label", "참고"),
        };
        // The label is looked up per kind, and the chosen fallback is used when no translation
        // exists.
        var label = Esc(s.Get(labelKey, fallback));
        // Callout lines are joined with spaces like a paragraph and get the same inline-code
        // handling.
        var body = InlineCode(string.Join(" ", block.Lines));
        // The classes combine to "note danger", "note warn" or "note info", which the `.note.*`
        // stylesheet rules pick up.
        sb.Append(indent).Append("<div class=\"note ").Append(cssClass).Append("\">\n");
        sb.Append(indent).Append("  <div class=\"note-label\">").Append(label).Append("</div>\n");
        sb.Append(indent).Append("  <div class=\"note-body\">").Append(body).Append("</div>\n");
        sb.Append(indent).Append("</div>\n");
    }

    /// <summary>이미지 확대 라이트박스 — 오버레이 마크업과 열기/닫기 스크립트.</summary>
    private static void AppendLightbox(StringBuilder sb, LangStrings s)
    {
        // Both labels are escaped because they go into double-quoted aria-label attributes.
        var dialogLabel = Esc(s.Get("Help_Lightbox_Dialog_Label", "확대된 이미지"));
        var closeLabel = Esc(s.Get("Help_Lightbox_Close", "닫기"));

        sb.Append("<div id=\"help-lightbox\" class=\"lightbox\" role=\"dialog\" aria-modal=\"true\" aria-label=\"")
          .Append(dialogLabel).Append("\">\n");
        sb.Append("  <button type=\"button\" class=\"lightbox-close\" aria-label=\"")
          .Append(closeLabel).Append("\">&times;</button>\n");
        // The src stays empty until an image is opened, and `close` empties it again.
        sb.Append("  <img class=\"lightbox-img\" src=\"\" alt=\"\">\n");
        sb.Append("</div>\n");

        sb.Append("<script>\n");
        // A document-level click listener opens any `.shot img` in any area, even inside a wrapper
        // that was hidden and later shown. A click on an image inside the overlay does not close
        // it, because the target is then the img, not the overlay. The close button stops
        // propagation and calls `close` itself. While the overlay is open, every Tab press returns
        // focus to the close button, the overlay's only focusable control. On close, focus goes
        // back to the element recorded as `lastFocus`.
        sb.Append(@"(function(){
  var lb = document.getElementById('help-lightbox'); if(!lb) return;
  var img = lb.querySelector('.lightbox-img');
  var closeBtn = lb.querySelector('.lightbox-close');
  var lastFocus = null;
  function open(srcEl){
    img.setAttribute('src', srcEl.currentSrc || srcEl.src);
    img.setAttribute('alt', srcEl.getAttribute('alt') || '');   // 본문 alt 보존(있으면 그대로 옮김)
    lastFocus = document.activeElement;
    lb.classList.add('is-open');
    document.documentElement.classList.add('lightbox-lock');     // 본문 스크롤 잠금
    closeBtn.focus();                                            // 포커스 이동(다이얼로그로)
  }
  function close(){
    if(!lb.classList.contains('is-open')) return;
    lb.classList.remove('is-open');
    document.documentElement.classList.remove('lightbox-lock');  // 스크롤 복원
    img.setAttribute('src','');
    if(lastFocus && lastFocus.focus){ lastFocus.focus(); }       // 포커스 복귀(원래 이미지로)
    lastFocus = null;
  }
  // 이벤트 위임: 본문 어느 .shot img 를 눌러도, backdrop(오버레이 자신)을 눌러도 한 핸들러로.
  document.addEventListener('click', function(e){
    var t = e.target;
    if(t && t.matches && t.matches('.shot img')){ open(t); return; }  // 열기
    if(t === lb){ close(); return; }                                  // 닫기 경로(1) backdrop
  });
  closeBtn.addEventListener('click', function(e){ e.stopPropagation(); close(); }); // 닫기(2) ✕
  document.addEventListener('keydown', function(e){
    if(!lb.classList.contains('is-open')) return;
    if(e.key === 'Escape' || e.key === 'Esc'){ e.preventDefault(); close(); return; } // 닫기(3) ESC
    if(e.key === 'Tab'){ e.preventDefault(); closeBtn.focus(); }      // 단일 포커스 트랩
  });
})();");
        sb.Append("\n</script>\n");
    }

    /// <summary>
    /// Defines the global `__helpShowArea(area)`. It clears the inline display of the wrapper whose
    /// `data-area` matches, so the stylesheet decides again, and hides every other wrapper. An
    /// argument matching no tag hides all areas.
    /// </summary>
    private static void AppendAreaToggle(StringBuilder sb)
    {
        sb.Append("<script>\n");
        sb.Append(@"window.__helpShowArea = function(area){
  var xs = document.querySelectorAll('.help-area');
  for (var i=0;i<xs.length;i++){
    xs[i].style.display = (xs[i].getAttribute('data-area')===area) ? '' : 'none';
  }
};");
        sb.Append("\n</script>\n");
    }

    /// <summary>언어별 리소스 사전에서 문자열을 찾고, 없거나 비어 있으면 앱 공통 번역으로 넘어가요.</summary>
    private sealed class LangStrings
    {
        /// <summary>
        /// Null when the dictionary could not be loaded; every lookup then goes to `L.T`.
        /// </summary>
        private readonly System.Windows.ResourceDictionary? _dict;

        public LangStrings(string lang)
        {
            try
            {
                // The dictionary is loaded from the language's XAML file via a pack URI built from
                // the normalized code.
                _dict = new System.Windows.ResourceDictionary
                {
                    Source = new System.Uri("pack://application:,,,/MelraFen.UI;component/Localization/" + lang + ".xaml"),
                };
            }
            catch
            {
                _dict = null;
            }
        }

        public string Get(string key, string fallback)
        {
            // Only a non-empty string value counts. Missing keys, non-string resources and empty
            // strings all fall through to `L.T`, which receives the caller's fallback.
            if (_dict != null && _dict.Contains(key) && _dict[key] is string text && !string.IsNullOrEmpty(text))
                return text;
            return MelraFen.UI.Themes.L.T(key, fallback);
        }
    }
}
