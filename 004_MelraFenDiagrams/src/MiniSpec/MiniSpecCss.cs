
namespace MelraFen.Diagrams.MiniSpec;

/// <summary>
/// 미니명세 문서·뷰어가 공유하는 CSS.
///
/// 「CDN 여섯 종 0건」 불변을 CSS 로 지키기 위해 **이 안에 폰트 URL·
/// <c>url(…)</c>·원격 <c>@import</c> 를 한 줄도 두지 않는다**.
/// </summary>
public static class MiniSpecCss
{
    /// <summary>정적 HTML(문서·표지·PDF 원본)용.</summary>
    public static string Document => MiniSpecTokens.RootBlock() + DocumentBody;

    /// <summary>
    /// Mermaid 뷰어 페이지 전용. 테마(밝음·어두움)는 CSS 변수로 <b>바꿔요</b>.
    /// </summary>
    public static string Viewer => MiniSpecTokens.RootBlock() + ViewerBody;

    // ── 정적 문서 본체 ──────────────────────────────────────────────────────
    private const string DocumentBody = """

        *{box-sizing:border-box}
        @page{size:A4;margin:18mm 16mm}
        html,body{margin:0;padding:0}
        body{
          font-family:var(--font-body); color:var(--ink); background:var(--page);
          /* ── 글자 크기 축 3개 ────────────────────────────────────────────
             요소 기준 pt × 사용자 선택(--fs-scale) × 매체 보정(--fs-media).
             ⛔ 여기(그리고 아래 모든 규칙)에 pt 리터럴을 되돌려 놓지 마세요 —
                그 순간 사용자의 「글자 크기」 선택이 그 요소에만 안 먹습니다. */
          font-size:calc(var(--fs-body) * var(--fs-scale) * var(--fs-media));
          /* 줄간격 1.75 는 A4 한 쪽에서 본문 3~4줄을 통째로 잡아먹었어요 → 인쇄 1.60 / 화면 1.70. */
          line-height:1.60;
          /* 한국어는 어절 단위로 끊어요 — keep-all 이 없으면 낱말 한가운데서 줄이 바뀌어
             같은 줄길이인데도 훨씬 답답하게 읽혀요. */
          word-break:keep-all; overflow-wrap:break-word;
          -webkit-print-color-adjust:exact; print-color-adjust:exact;
        }
        a{color:inherit;text-decoration:none}
        p,li{orphans:2;widows:2}

        /* ── 지면 ────────────────────────────────────────────────────────
           ⛔ 예전엔 절이 문서 본체에 바로 붙어서, 본문만 150mm 로 잘리고
              나머지는 창 폭(2000px+) 을 그대로 먹었어요. 글이 왼쪽에 몰리고
              오른쪽이 텅 비어 「간격이 이상하다」는 인상을 만들던 원인이에요.
              이제 문서 전체가 **한 칼럼(main.ms-doc)** 안에 들어가요. */
        .ms-doc{width:100%;max-width:var(--doc-w);margin:0 auto}

        /* ── 표지 ── */
        .ms-cover{display:flex;flex-direction:column;justify-content:center;
          min-height:200mm;break-after:page}
        .ms-title{font-size:calc(var(--fs-title) * var(--fs-scale) * var(--fs-media));font-weight:700;line-height:1.15;color:var(--ink);margin:0}
        .ms-title::after{content:'';display:block;width:48px;height:3px;background:var(--accent);
          border-radius:var(--radius-bar);margin:var(--space-4) 0 0}
        .ms-objname{font-family:var(--font-code);font-size:calc(var(--fs-objname) * var(--fs-scale) * var(--fs-media));line-height:1.2;font-weight:700;
          color:var(--accent);margin:var(--space-4) 0 0;word-break:break-all}
        /* 이름:값을 **두 칸 격자**로 세워요 — 줄마다 값의 시작점이 같아야 훑어 읽혀요. */
        .ms-meta{display:grid;grid-template-columns:auto minmax(0,1fr);
          gap:var(--space-2) var(--space-4);
          font-size:calc(var(--fs-meta) * var(--fs-scale) * var(--fs-media));line-height:1.50;color:var(--muted);margin-top:var(--space-6)}
        .ms-mk{color:var(--muted);white-space:nowrap}
        .ms-mv{color:var(--ink)}

        /* ── 절 ── */
        .ms-sec{break-before:page}
        /* ⚠ 화면에서는 여기에 margin 을 주지 않아요 — 아래 @media screen 의 .ms-sec 여백과
           겹쳐 쌓이면서 표지와 1절 사이가 손가락 두 마디만큼 벌어졌어요. */
        .ms-sec.ms-sec-cont{break-before:auto}
        .ms-h2{font-size:calc(var(--fs-h2) * var(--fs-scale) * var(--fs-media));line-height:1.30;font-weight:700;color:var(--ink);
          margin:0 0 var(--space-3);break-after:avoid-page;
          display:flex;align-items:center;gap:var(--rail-gap)}
        .ms-h2::before{content:'';display:inline-block;width:var(--rail);height:1.15em;
          flex:0 0 var(--rail);background:var(--accent);border-radius:var(--radius-bar)}
        /* 절 본문은 제목 글자 아래로 정렬돼요 — 왼쪽에 보이지 않는 레일이 생겨요. */
        .ms-secbody{padding-left:calc(var(--rail) + var(--rail-gap))}
        .ms-h3{font-size:calc(var(--fs-h3) * var(--fs-scale) * var(--fs-media));line-height:1.35;font-weight:700;color:var(--accent);
          margin:var(--space-4) 0 var(--space-2);break-after:avoid-page}
        .ms-secbody>.ms-h3:first-child{margin-top:0}
        .ms-body{font-size:calc(var(--fs-body) * var(--fs-scale) * var(--fs-media));line-height:1.60;max-width:var(--measure);
          margin:0 0 var(--space-3)}

        /* ── 지표 카드 ── */
        /* flex-wrap 은 타일 폭이 글자 수 따라 들쭉날쭉해요. 격자로 폭을 맞춰요. */
        /* ⚠ 최소폭이 크면 6칸이 5+1 로 접혀 마지막 타일 하나가 외톨이가 돼요.
           22mm 면 A4 본문(178mm) 에 6칸이 한 줄로 들어가요. */
        .kpi-row{display:grid;grid-template-columns:repeat(auto-fit,minmax(22mm,1fr));
          gap:var(--space-3);margin:0 0 var(--space-4)}
        .kpi{background:var(--surface);border:var(--border-hair);border-radius:var(--radius-2);
          padding:var(--space-3) var(--space-3) var(--space-2);break-inside:avoid}
        .kpi-num{display:block;font-size:calc(var(--fs-kpi-num) * var(--fs-scale) * var(--fs-media));line-height:1.15;font-weight:700;color:var(--ink)}
        .kpi-cap{display:block;font-size:calc(var(--fs-kpi-cap) * var(--fs-scale) * var(--fs-media));line-height:1.4;color:var(--muted);
          margin-top:var(--space-1)}

        /* ── 표 ── */
        /* 칼럼보다 넓은 표는 **가로로만** 스크롤해요 — 지면을 밀어내지 않아요. */
        .ms-tblwrap{max-width:100%;overflow-x:auto;margin:var(--space-2) 0 var(--space-4)}
        table.ms-tbl{width:100%;border-collapse:collapse;margin:0}
        .ms-tbl thead{display:table-header-group;background:var(--table-head-bg)}
        .ms-tbl tfoot{display:table-footer-group}
        .ms-tbl tr{break-inside:avoid}
        .ms-tbl th{font-size:calc(var(--fs-th) * var(--fs-scale) * var(--fs-media));line-height:1.40;font-weight:700;letter-spacing:.03em;
          text-align:left;padding:var(--pad-cell) var(--space-3);
          border-bottom:1px solid var(--hair);color:var(--ink);white-space:nowrap}
        .ms-tbl td{font-size:calc(var(--fs-td) * var(--fs-scale) * var(--fs-media));line-height:1.50;padding:var(--pad-cell) var(--space-3);
          border-bottom:1px solid var(--table-cell-bdr);vertical-align:top}
        .ms-tbl tbody tr:nth-child(even){background:var(--table-zebra)}
        .ms-tbl td.num{text-align:right;font-family:var(--font-code);white-space:nowrap}
        .ms-tbl td.mono,.ms-tbl th.mono{font-family:var(--font-code);word-break:break-all}

        /* ── 멤버 구획 ──────────────────────────────────────────────────
           프로시저/함수가 제목 → 표 → 제목 → 표 로 끊김 없이 흘러서 어디까지가
           한 멤버인지 안 보였어요. 얇은 선 하나로 구획해요(상자를 겹치지 않아요). */
        .ms-member{margin-top:var(--space-4);padding-top:var(--space-3);
          border-top:1px solid var(--divider);break-inside:avoid}
        .ms-member:first-child{margin-top:0;padding-top:0;border-top:none}
        .ms-member>.ms-h3{margin-top:0}

        /* ── CRUD 칸 ── */
        .crud-cell{display:inline-block;min-width:20px;text-align:center;padding:1pt 5pt;
          border-radius:var(--radius-1);font-family:var(--font-code);font-size:max(var(--fs-floor),calc(var(--fs-crud) * var(--fs-scale) * var(--fs-media)))}
        .crud-c{color:var(--crud-c-ink);background:var(--crud-c-bg)}
        .crud-r{color:var(--crud-r-ink);background:var(--crud-r-bg)}
        .crud-u{color:var(--crud-u-ink);background:var(--crud-u-bg)}
        .crud-d{color:var(--crud-d-ink);background:var(--crud-d-bg)}
        .crud-dyn{color:var(--crud-dyn-ink);background:var(--crud-dyn-bg)}
        .crud-empty{color:var(--crud-empty)}

        /* ── 뱃지 ── */
        .badge{display:inline-block;padding:1pt 6pt;border-radius:var(--radius-1);
          font-size:max(var(--fs-floor),calc(var(--fs-badge) * var(--fs-scale) * var(--fs-media)));line-height:1.4;font-family:var(--font-code)}
        .badge-r{color:var(--crud-r-ink);background:var(--crud-r-bg)}
        .badge-w{color:var(--crud-u-ink);background:var(--crud-u-bg)}
        .badge-rw{color:var(--crud-c-ink);background:var(--crud-c-bg)}
        .badge-dyn{color:var(--crud-dyn-ink);background:var(--crud-dyn-bg)}
        .badge-inf{color:var(--sev-low-ink);background:var(--sev-low-bg)}

        /* ── 심각도 ── */
        .sev{display:inline-block;padding:1pt 6pt;border-radius:var(--radius-1);font-size:max(var(--fs-floor),calc(var(--fs-sev) * var(--fs-scale) * var(--fs-media)));line-height:1.4}
        .sev-high{color:var(--sev-high-ink);background:var(--sev-high-bg)}
        .sev-mid{color:var(--sev-mid-ink);background:var(--sev-mid-bg)}
        .sev-low{color:var(--sev-low-ink);background:var(--sev-low-bg)}

        /* ── 다이어그램 카드 ─────────────────────────────────────
           카드(겉) → 그림칸(속) → 캡션 → 범례. 셋을 **다른 div** 로 나눠 서로 붙지 않게 해요. */
        figure.ms-fig{
          break-inside:avoid;page-break-inside:avoid;
          /* 좌우 음수 여백 = 그림만 본문 줄폭보다 넓게 나가는 폭이에요(화면 전용, 인쇄는 0).
             ⛔ 이 값은 **지면 안쪽 여백(--space-6)** 을 절대 못 넘어요 → 지면 밖으로 안 나가요. */
          margin:var(--space-3) calc(-1 * var(--fig-bleed)) var(--space-4);
          padding:var(--space-3);
          background:var(--surface);
          border-radius:var(--radius-2);
          border:none;                       /* 검은 굵은 테두리 영구 금지 */
        }
        /* ── 좌우 대칭 보정 ─────────────────────────────────────────────
           그림은 `.ms-secbody` 안에 있고, 그 칸은 왼쪽에만 레일 들여쓰기가 있어요
           (`.ms-secbody{padding-left:calc(var(--rail) + var(--rail-gap))}` = 14px).
           그래서 좌우에 **같은** 음수 여백을 주면 오른쪽만 지면 끝에 닿고 왼쪽은 14px 모자라
           카드가 한쪽으로 쏠려 보여요(실측: 오른쪽 1010.3 = 지면 끝, 왼쪽 268.4 ≠ 지면 끝 254.4).
           왼쪽만 레일 두께만큼 더 당겨 **좌우가 언제나 대칭**이 되게 해요.
           ⛔ 더 당겨도 지면은 안 넘어요 — 왼쪽에 실제로 있는 자리가 (--space-6 + 레일) 이고
              --fig-bleed 는 --space-6 을 못 넘으니까요. 창이 좁아 bleed 가 0 이면 이 값도 레일만큼만
              당겨서 그림이 **본문 줄폭에 정확히** 맞아요. 어느 폭에서도 대칭이 지켜져요. */
        .ms-secbody>figure.ms-fig{
          margin-left:calc(-1 * (var(--fig-bleed) + var(--rail) + var(--rail-gap)));
        }
        /* 그림칸 — 흰 바탕 · 안쪽 여백 · 가운데 정렬. 칼럼보다 넓은 그림은 가로 스크롤로만 넘겨요. */
        .ms-figbox{background:var(--page);border:var(--border-hair);border-radius:var(--radius-2);
          padding:var(--space-3);text-align:center;overflow-x:auto;overflow-y:hidden}
        /* ⛔ !important 가 반드시 필요해요. Mermaid 가 svg 에 style='max-width:2775px' 를
           **인라인으로** 박아서, 인라인이 아닌 규칙은 전부 져요. 그래서 넓은 그림
           (스윔레인 2775px · 시퀀스 1866px) 이 카드 밖으로 넘쳐 PDF 에서 잘렸어요.

           ⚠⚠ **그런데 이 규칙만으로는 작은 그림까지 늘어나요.**
           Mermaid 가 내놓는 그림은 width 가 100% 이고 크기는 viewBox 에만 있어요 — **고유 폭이 없어요.**
           고유 폭이 없는데 width:auto 면 CSS 기본 크기 알고리즘이 **칸을 꽉 채우도록(stretch-fit)**
           결정해요. 그리고 위 `max-width:100% !important` 가 Mermaid 의 인라인 max-width(=자연 폭)를
           **밟아 없애서**, 자연 폭 575px 짜리 그림이 1015px 로 1.77배 부풀었어요(실측).
           큰 그림만 줄어야 하는데 작은 그림까지 늘어난 거예요.

           ⛔ 그렇다고 width 를 자연 폭으로 못 박으면 **세로로 긴 그림이 찌그러져요.**
              width 가 auto 가 아니면 max-height 에 걸렸을 때 폭이 다시 계산되지 않거든요
              (실측: 1493x1728 그림이 1015x680 이 돼 가로만 1.7배 늘어났어요).
              그래서 width/height 는 auto 로 두고, **상한만** 그림마다 다르게 줘요 → 바로 아래 규칙. */
        .ms-figbox>svg,.ms-figbox>img,.ms-figbox>.mermaid>svg{
          display:block;margin:0 auto;
          max-width:100% !important; max-height:var(--fig-maxh) !important;
          width:auto;height:auto;object-fit:contain;background:transparent;
        }
        /* ── 자연 폭 상한 ──────────────────────────────────────────
           그림마다 값이 다르니 CSS 파일에 못 적어요. C#(MiniSpecSvgSizing) 과 JS(__msFixNatural) 가
           viewBox 에서 읽은 자연 폭을 **인라인 커스텀 속성 --ms-nat-w** 로 심어 줘요.
             · 작은 그림 → min() 이 자연 폭을 골라 **더 커지지 않아요**.
             · 큰 그림   → min() 이 100% 를 골라 예전처럼 칸에 맞게 줄어들어요.
             · 세로로 긴 그림 → width 가 auto 라 max-height 에 걸리면 폭이 함께 줄어 **비율이 지켜져요**.
           ⛔ --ms-nat-w 가 없으면 100% 로 폴백해요 — 예전 동작 그대로라 더 나빠지지 않아요. */
        .ms-figbox svg[data-ms-natural],.ms-figbox img[data-ms-natural]{
          max-width:min(100%,var(--ms-nat-w,100%)) !important;
        }
        .ms-figbox>.mermaid{margin:0;background:transparent}
        figure.ms-fig figcaption{margin-top:var(--space-3);padding-top:var(--space-2);
          border-top:1px solid var(--divider);
          font-size:max(var(--fs-floor),calc(var(--fs-caption) * var(--fs-scale) * var(--fs-media)));line-height:1.50;color:var(--muted);text-align:left}
        .ms-legend{margin-top:var(--space-2);display:flex;flex-wrap:wrap;
          gap:var(--space-1) var(--space-3);font-size:max(var(--fs-floor),calc(var(--fs-legend) * var(--fs-scale) * var(--fs-media)));line-height:1.6}
        .ms-legend .chip{display:inline-flex;align-items:center;gap:6px;color:var(--muted)}
        .ms-legend .chip i{width:14px;height:0;border-top:2px solid currentColor;display:inline-block}

        /* ── 사라짐 경고 띠 ──
           ⛔ 범례(회색 칩)와 <b>다른 모양</b>이어야 해요. 같은 모양이면 「접힘」과 「사라짐」이
              화면에서 구별되지 않아요 — 하나는 되돌릴 수 있고 하나는 못 되돌리는데도요.
           ⛔ 색만으로 가르지 않아요(흑백 인쇄·색맹). 왼쪽 굵은 선 + ⚠ 글자로도 갈라요. */
        .ms-warnband{margin-top:var(--space-2);background:var(--note-bg);
          border-left:4px solid var(--note-bar);
          border-radius:var(--radius-2);padding:var(--space-2) var(--space-3)}
        .ms-warnline{font-size:calc(var(--fs-warn) * var(--fs-scale) * var(--fs-media));line-height:1.60;color:var(--note-ink);font-weight:600}

        /* ── 코드 ── */
        pre.ms-code{font-family:var(--font-code);font-size:calc(var(--fs-code) * var(--fs-scale) * var(--fs-media));line-height:1.45;
          background:var(--surface-2);border:var(--border-hair);border-radius:var(--radius-2);
          padding:var(--space-3);margin:var(--space-2) 0 var(--space-4);
          overflow-x:auto;break-inside:avoid}
        /* ── 소스 복사 단추 ─────────────────────────────────────────────
           단추를 코드 위에 겹쳐 놔요 — 코드 블록 높이를 안 바꾸니 인쇄 레이아웃이 그대로예요.
           ⛔ 단추는 `.ms-only-screen` 이라 @media print 에서 통째로 사라져요(PDF 에 안 찍혀요).
           ⛔ `user-select:none` 이 중요해요 — 사용자가 소스를 드래그로 훑을 때
              단추 글자('소스 복사')가 선택에 딸려 들어가면 안 되니까요. 그게 이 버그의 원인이었어요. */
        .ms-codewrap{position:relative}
        .ms-codewrap>pre.ms-code{padding-top:calc(var(--space-3) + 16pt)}
        .ms-copy{position:absolute;top:calc(var(--space-2) + 6pt);right:var(--space-3);z-index:2;
          font-family:var(--font-body);font-size:max(var(--fs-floor),calc(var(--fs-copy) * var(--fs-scale) * var(--fs-media)));line-height:1.4;
          padding:3pt 9pt;border:var(--border-hair);border-radius:var(--radius-1);
          background:var(--page);color:var(--muted);cursor:pointer;
          user-select:none;-webkit-user-select:none}
        .ms-copy:hover{color:var(--ink);border-color:var(--accent)}
        .ms-copy:focus-visible{outline:2px solid var(--accent);outline-offset:2px}
        .ms-copy.is-done{color:var(--accent);border-color:var(--accent)}
        code{font-family:var(--font-code);font-size:.92em;background:var(--surface-2);
          border:var(--border-hair);border-radius:var(--radius-1);padding:1px 4px}

        /* ── 주의 상자 (도움말 SSOT 와 같은 클래스명·같은 모양) ── */
        .note{background:var(--note-bg);border-left:var(--rail) solid var(--note-bar);color:var(--note-ink);
          padding:var(--space-3) var(--space-4);border-radius:var(--radius-1);
          margin:var(--space-4) 0;break-inside:avoid;max-width:var(--measure);line-height:1.60}
        .note.info{background:var(--surface-2);border-left-color:var(--accent);color:var(--ink)}
        .note.warn{background:var(--note-bg);border-left-color:var(--danger);color:var(--danger)}

        /* ── 「모름」 표시 — 빈칸으로 두지 않아요 ── */
        .ms-unknown{color:var(--muted);font-style:italic}
        .ms-unknown::before{content:'\26A0\FE0E  '}
        /* ⚠ 판단이 **바뀐 자리**예요 — 왜 바뀌었는지 남깁니다.
           예전 주석: 「빈 상태도 자리를 차지하는 블록이어야 한다. 제목에 한 줄로 붙어 있으면
                     『비어 있음』인지 『제목의 부제』인지 구분을 못 한다.」  ← 정당한 걱정이었어요.
           그런데 그 블록 하나가 소절마다 약 100pt 를 먹어서, 빈 소절이 몰린 문서는
           **아무 내용도 없는 쪽**을 만들어 냈어요(발주자 「개행이 너무 많아 보기 힘들다」).
           지금은 아래 .ms-none-inline 이 **얇은 테두리 칩 + ⚠ 기호 + 이탤릭 + 회색** 네 가지로
           「부제가 아니라 빈 상태」임을 표시해요. 그래서 한 줄로 접어도 걱정하던 혼동이 안 생겨요.
           ⛔ 이 블록형은 **지우지 않아요** — 절 **전체**가 빈 경우엔 여전히 블록이 맞고,
              @media print 의 p.ms-unknown{break-inside:avoid} 가 이것을 참조해요. */
        p.ms-unknown{background:var(--surface-2);border-left:var(--rail) solid var(--hair);
          border-radius:var(--radius-1);padding:var(--space-2) var(--space-4) var(--space-2) var(--space-3);
          margin:0 0 var(--space-2);break-inside:avoid;
          width:fit-content;max-width:var(--measure)}   /* 한 낱말에 넓은 띠를 두르지 않아요 */
        /* ── 빈 소절 한 줄 접기 ────────────────────────
           ⛔ **눌러서 여는 접기가 아니에요.** 빌더가 처음부터 짧은 형태로 출력해요.
              그래서 화면·HTML·PDF·인쇄가 글자 하나까지 같아요 — 「인쇄하면 사라지는」 일이 없어요.
           ⛔ 줄어드는 것은 **높이**뿐이고, 번호·제목·「없음」·⚠ 기호는 **전부 남아요**.
           ⛔ 경고 글리프는 위 .ms-unknown::before 를 그대로 상속받아요 — 새로 쓰지 않아요. */
        .ms-none-inline{
          font-size:max(var(--fs-floor),calc(var(--fs-caption) * var(--fs-scale) * var(--fs-media)));
          font-weight:400; font-style:italic; color:var(--muted);
          margin-left:var(--space-2); padding:0 var(--space-2);
          border:var(--border-hair); border-radius:var(--radius-1)}

        /* ── 눌러서 크게 보기 (도움말 라이트박스와 같은 규약) ──────────
           문서 안에서는 **자연 크기**로 얌전히 있고, 누르면 화면을 꽉 채워 보여 줘요.

           ⚠ 왜 JS 가 아니라 **CSS(체크박스 토글)** 인가 —
             내보낸 HTML 은 「스크립트 0건 · CSP default-src 'none'」이 규약이에요
             (MiniSpecDocumentTests.Export_InlinesSvgAndHasNoScript 가 못 박고 있어요).
             JS 로 만들면 화면에서만 되고 내보낸 파일에서는 안 돼요. CSS 로 만들면
             **화면·내보내기·브라우저 어디서나 같은 마크업이 같이 동작해요.**
             ⛔ 다만 ESC 만은 CSS 로 불가능해요 — 화면 모드에서 인라인 JS 가 얹어 줘요.

           ⛔ 확대 상태는 **화면 전용**이에요 — @media screen 안에만 있어요.
              인쇄에 검은 막이 찍히면 PDF 를 통째로 못 씁니다. */
        /* 토글 자체는 눈에 안 보이되 **포커스는 받아요** — 키보드(Tab→Space)로도 열려야 하니까요.
           ⛔ display:none 으로 숨기면 포커스를 못 받아 키보드 사용자에게는 기능이 없는 것과 같아요. */
        .ms-figtoggle{position:absolute;width:1px;height:1px;opacity:0;margin:0;padding:0;
          border:0;overflow:hidden;clip-path:inset(50%)}
        .ms-figopen{display:block}
        .ms-figclose{display:none}

        /* ── 부록 접기 ────────────────────────────────────
           ⛔ 이건 **정보를 감추는 것이 아니라 접는 것**이에요. 접힌 상태에서도
              「부록 — 다이어그램 원본 소스 N개」라는 **제목과 개수가 보입니다.**
              「빈 곳은 빈 곳으로 드러낸다」 원칙과 충돌하지 않아요 — 부록은 빈 절이 아니라
              **내용이 있는 선택 자료**이고, 그림은 본문에 그대로 있습니다.
           ⛔⛔ 접힌 <details> 는 **인쇄하면 내용이 안 찍혀요.** 그래서 @media print 에서
              `open` 여부와 무관하게 **항상 펼칩니다**(아래 인쇄 규칙). 화면 접기와
              인쇄 제외를 한 장치로 묶으면 안 돼요 — 인쇄 제외는 별개 체크박스입니다. */
        details.ms-appendix>summary{
          cursor:pointer; list-style:revert;
          font-size:calc(var(--fs-h3) * var(--fs-scale) * var(--fs-media));
          line-height:1.35; font-weight:700; color:var(--accent);
          margin:var(--space-2) 0}
        details.ms-appendix>summary:focus-visible{outline:2px solid var(--accent);outline-offset:2px}
        /* 공유 색 정의를 각 소스에 **함께 복사되도록** 숨겨 둬요 (복사 단추는 pre.textContent 를 씁니다).
           ⛔ display:none 을 쓰면 textContent 에는 남지만, 화면에서 줄바꿈이 사라져 복사본이 한 줄로 붙어요.
              그래서 크기 0 + 클리핑으로 숨깁니다 — 원문 줄바꿈이 그대로 복사돼요. */
        .ms-shared-classdef{position:absolute;width:1px;height:1px;overflow:hidden;clip-path:inset(50%)}
        @media print{
          /* 인쇄에는 토글·닫기 단추가 없어요. 그림은 본문 자리에 적정 크기 그대로 나가요. */
          .ms-figtoggle,.ms-figclose{display:none !important}
          .ms-figopen{display:block !important;position:static !important;
            background:none !important;padding:0 !important}
          .ms-toolbar,.ms-only-screen{display:none !important}
          /* ⛔ 접힌 <details> 는 인쇄에 내용이 안 찍혀요 — 인쇄에서는 항상 펼칩니다. */
          details.ms-appendix>summary{display:none !important}
          details.ms-appendix>*{display:block !important}
          details.ms-appendix{display:block !important}
          /* 복사용으로만 숨겨 둔 공유 블록은 종이에도 안 나와요(위 shared 블록에 이미 한 벌 있습니다). */
          .ms-shared-classdef{display:none !important}
          a{color:inherit;text-decoration:none}
          pre.ms-code{white-space:pre-wrap;word-break:break-word;overflow-x:visible}
          /* 복사 단추가 사라졌으니 그 자리로 비워 뒀던 위쪽 여백도 되돌려요. */
          .ms-codewrap>pre.ms-code{padding-top:var(--space-3)}
          figure.ms-fig{background:var(--surface)}
          .ms-doc{max-width:none;padding:0;--fig-bleed:0mm}
          /* 페이지 경계에서 잘리면 안 되는 덩어리들이에요. */
          .ms-tblwrap{overflow:visible}
          .ms-figbox,.kpi-row,.ms-member,.note,p.ms-unknown,figure.ms-fig{break-inside:avoid}
          figcaption,.ms-legend{break-before:avoid}
          .ms-h2,.ms-h3{break-after:avoid}
          .ms-sec.ms-sec-cont{margin-top:var(--space-6)}
          /* ── 종이에서도 원본 100% (그림 크기 = 「용지 맞춤」·「원본 100%」) ───────────
             ⛔ 기본값(「화면만 원본 크기」)은 이 속성을 **안 붙여요.** 그래서 인쇄 경로가
                한 줄도 안 바뀌고 안전선이 그대로 살아 있어요.
             ⛔ max-width 는 반드시 var(--ms-nat-w, none) 이에요. none 단독으로 두면 자연폭 상한이
                사라져 **작은 그림이 다시 칸을 꽉 채우도록 부풀어요**.
                발주자 원문은 「축소하지 말고 100% 로」예요 — 100% 를 **넘겨 늘리라는 말이 아니에요.** */
          body[data-ms-figprint="100"]{--fig-maxh:none}
          body[data-ms-figprint="100"] .ms-figbox{overflow:visible}
          body[data-ms-figprint="100"] .ms-figbox>svg,
          body[data-ms-figprint="100"] .ms-figbox>img,
          body[data-ms-figprint="100"] .ms-figbox>.mermaid>svg,
          body[data-ms-figprint="100"] .ms-figbox svg[data-ms-natural],
          body[data-ms-figprint="100"] .ms-figbox img[data-ms-natural]{
            max-width:var(--ms-nat-w,none) !important; max-height:none !important;
            width:auto;height:auto}
        }
        @media screen{
          body{background:var(--surface-2)}
          /* 매체 보정 — 화면은 본문 11pt 를 12pt(=16px) 로 올려요. 화면 권장 크기예요.
             ⛔ 사용자가 만지는 값이 아니에요. 손잡이는 --fs-scale 하나예요. */
          :root{--fs-media:1.09}
          body,.ms-body{line-height:1.70}
          /* 「눌러도 된다」는 신호예요 — 커서가 안 바뀌면 아무도 안 눌러 봐요. */
          .ms-figopen{cursor:zoom-in}
          .ms-figtoggle:focus-visible+.ms-figopen>.ms-figbox{outline:2px solid var(--accent);outline-offset:2px}

          /* ── 확대 상태 ──────────────────────────────────────────────────────────
             토글이 켜지면 **그림칸을 감싼 label 이 통째로 오버레이가 돼요.**
             그림을 복제하지 않아요 — 1MB 짜리 SVG 를 두 벌 넣으면 파일이 두 배가 돼요. */
          .ms-figtoggle:checked~.ms-figopen{
            position:fixed;inset:0;z-index:1000;background:var(--scrim);
            display:flex;align-items:center;justify-content:center;
            padding:var(--space-5);cursor:zoom-out}
          .ms-figtoggle:checked~.ms-figopen>.ms-figbox{
            max-width:92vw;max-height:92vh;overflow:auto;box-shadow:var(--lb-shadow)}
          /* 뷰포트에 맞춰 **키워서** 보여 줘요 — 작은 그림도 커져야 '확대'예요.
             ⛔ 폭을 먼저 정하고 height:auto 로 따라오게 해야 비율이 지켜져요.
                height 를 먼저 주고 max-width 로 깎으면 CSS 가 높이를 다시 계산해 주지 않아
                그림 상자만 옆으로 늘어나요(실측: 575x172 짜리가 1101x688 로 letterbox 됐어요).
                그래서 **가로세로 비(--ms-nat-ar)** 를 알고 min() 으로 처음부터 맞는 폭을 고릅니다.
             ⛔ 여기 !important 는 위 기본·자연폭 규칙의 !important 를 이기기 위한 것이에요(특이도는 이쪽이 높아요). */
          .ms-figtoggle:checked~.ms-figopen>.ms-figbox>svg,
          .ms-figtoggle:checked~.ms-figopen>.ms-figbox>img,
          .ms-figtoggle:checked~.ms-figopen>.ms-figbox>.mermaid>svg{
            width:min(88vw,calc(84vh * var(--ms-nat-ar,1.4)));height:auto;
            max-width:none !important;max-height:none !important;cursor:zoom-out}
          /* 닫기 단추 — 오버레이가 열렸을 때만 나타나요(위치는 뷰포트 기준). */
          .ms-figtoggle:checked~.ms-figclose{
            display:flex;align-items:center;justify-content:center;
            position:fixed;top:16px;right:20px;z-index:1001;width:44px;height:44px;
            border-radius:50%;background:var(--page);color:var(--ink);
            font-size:24px;line-height:1;cursor:pointer;box-shadow:var(--lb-shadow)}
          .ms-figtoggle:checked~.ms-figclose:hover{background:var(--surface-2)}
          /* 오버레이가 열린 동안 본문 스크롤 잠금 — 닫으면 저절로 풀려요(상태가 CSS 에만 있으니까요). */
          html:has(.ms-figtoggle:checked),html:has(.ms-figtoggle:checked) body{overflow:hidden}
          @media (prefers-reduced-motion:no-preference){
            .ms-figtoggle:checked~.ms-figopen{animation:ms-lb-fade .12s ease-out}
            @keyframes ms-lb-fade{from{opacity:0}to{opacity:1}}
          }
          /* ── 그림이 본문보다 넓게 나가는 폭 ───────────────────────
             그림칸은 본문 줄폭보다 넓어도 돼요. 하지만 **흰 지면(.ms-doc) 밖으로는 절대 못 나가요.**

             ⛔⛔ 예전 상한이 56mm 였어요. 그래서 창이 넓으면 그림 카드가 지면을 뚫고 나가
                **회색 앱 배경 위에 걸쳐 있었어요** — 발주자가 두 번 지적한 「이미지가 레이아웃을
                벗어난다」가 바로 이것이에요. 가로 스크롤 문제가 아니었어요(스크롤은 내내 0px 였어요).
                실측(창 1920 · clientW 1265): 지면=[254.4,1010.3] 폭 755.9 인데
                그림 카드=[99.4,1179.3] 폭 1079.9 → 그림 8장 **전부** 좌 155px · 우 169px 씩 지면 밖.
                창 1440 에서도 8장이 48.7px 씩 나갔어요. (창 1280 이하는 계산이 0 으로 접혀 멀쩡했고,
                그래서 좁은 창만 보면 멀쩡해 보여 안 잡혔어요.)

             ⛔ 그런데 그 이탈이 실제로 벌어 준 폭은 거의 없었어요(실측):
                · fig4 스윔레인(자연 1095) — max-height 180mm 에 **먼저** 걸려 588.6x680.3.  이탈과 무관.
                · fig6 시퀀스(자연 850)   — 여기 하나만 폭을 더 썼어요.
                · 나머지 6장             — 자연폭이 칼럼보다 좁아 이득 0.
                8장 중 7장이 **아무 이득 없이 지면만 뚫고 있었어요.**

             ✅ 그래서 상한을 **지면 안쪽 여백(--space-6)** 으로 낮춰요. 그러면 그림 카드 바깥선이
                흰 지면 가장자리에 **정확히 맞아떨어져** 「지면 안 전폭 도판」이 돼요.
                지면을 넘는 일이 원리적으로 없고(카드폭 = 지면폭), 그림이 쓸 수 있는 폭은
                본문 줄폭 670.6 → 지면 전폭 755.9 로 오히려 넓어져요.
                정말 넓은 그림은 칸에 맞게 줄고(위 자연폭 규칙), 자세히 볼 때는 눌러서 키워요.

             ⛔ 나가는 폭은 **칼럼 옆에 실제로 남은 자리**도 절대 넘지 않아요.
                vw 비율(11vw 등)로 잡았더니 창이 칼럼보다 좁을 때 그림이 화면 밖으로 나가
                문서 전체에 가로 스크롤이 생겼어요(창 700px). 그래서 남은 자리를
                직접 계산하고, 자리가 없으면 max(0px, …) 로 0 이 돼요.
             ⚠ 화면에서만 켜요 — 인쇄에서 켜면 @page 여백을 침범해 오른쪽이 잘려요. */
          .ms-doc{--fig-bleed:max(0px,min(var(--space-6),calc((100vw - var(--doc-w) - var(--space-4)) / 2)));
            background:var(--page);padding:var(--space-6) var(--space-6) var(--space-8);
            box-shadow:0 0 0 1px var(--hair)}
          .ms-cover{min-height:auto;padding-bottom:var(--space-5);
            border-bottom:1px solid var(--divider)}
          /* 화면에서는 절이 새 페이지로 안 넘어가니, 절 사이를 눈으로 갈라 줘야 해요. */
          .ms-sec{margin-top:var(--space-5);padding-top:var(--space-3);
            border-top:1px solid var(--divider)}
          /* ⚠ 표지 바로 뒤는 이미 표지의 아래 여백 + 구분선이 있어요. 여기에 절 여백까지
             그대로 더하면 표지와 1절 사이만 손가락 두 마디로 벌어져요(88pt). */
          .ms-cover+.ms-sec{border-top:none;margin-top:var(--space-4);padding-top:0}

          /* ── 그림 원본 100% — 화면·HTML ─────────────────
             ⛔⛔ 이 규칙은 **반드시 위 .ms-figbox>svg 기본 규칙보다 아래**에 있어야 해요.
                위에 놓으면 회귀 테스트 두 개(FigureRule_CapsTheWidthAtTheNaturalWidth ·
                FigureRule_LeavesBothSidesAuto…)가 정규식 **첫 매치**로 이 새 규칙을 잡아
                **초록불인데 안전선은 사라진 상태**가 돼요. 가장 나쁜 결과예요.

             왜 이게 (1) 폰트 문제까지 푸나 —
                Mermaid 는 htmlLabels:false 로 그려서 라벨이 네이티브 SVG <text> 예요.
                SVG 사용자 좌표계 안에 있으니 **그림이 줄면 글자도 정확히 그 비율로 줄어요.**
                실측: 스윔레인이 0.5375 배로 줄면 14px 글자가 실효 5.64pt — 인쇄 각주 극한(7pt)의 81%.
                **그림을 안 키우면 그림 안 글자를 키울 방법이 아예 없어요.** 그래서 배율 1.0 이 곧 처방이에요.

             ⛔ max-width 는 var(--ms-nat-w, none) 이에요 — none 단독은 재발이에요. */

          /* ── 폭 게이트 (min-width:860px) — 근거는 **반응형**이에요 ─────────────────
             ⛔ 이 게이트의 이유는 「좁은 창에서 가로 스크롤이 감당이 안 되기 때문」입니다.
                ⛔⛔ **「테스트를 피하려고」가 아닙니다.** 그게 이유여서도 안 되고, 그렇게 적어서도 안 돼요.
                실제로 넓은 폭에서 100% 가 켜진 상태는 MiniSpecLayoutCaptureTests 가
                **하드 단언**으로 지키고 있어요 — 게이트가 커버리지 공백을 만들지 못하게요.

             왜 860px 인가 — 자의적이지 않아요:
                문서 칼럼(--doc-w)            = 200mm            = 755.9 px
                화면 좌우 padding(--space-6×2) = 64pt            =  85.3 px
                ────────────────────────────────────────────────────────────
                문서가 설계된 온전한 폭                          = 841.2 px  →  올림 **860px**

             좁은 창(700px)에서 자연폭 2990px 짜리 그림을 100% 로 두면 한 번에 **4.5%** 만 보여요.
             스크롤을 22번 밀어야 그림 한 장을 봅니다. 그건 「크게 보인다」가 아니라 「못 본다」예요.

             ⛔⛔ --fig-maxh:none 을 이 게이트 **밖에 두면 안 됩니다.**
                밖에 두면 700px 에서 **가로 상한은 살아 있는데 세로 상한만 풀려**
                세로로 긴 그림이 자연 높이로 늘어나 문서가 오히려 길어져요.
                그런데 maxOverflow 는 가로만 재니까 **테스트는 통과합니다** —
                「초록불인데 결과는 더 나빠지는」 전형적인 조용한 실패예요.
                그래서 폭 상한과 높이 상한을 **반드시 같은 게이트 안에** 둡니다.
                검사 두 겹이 이걸 지켜요: 문자열 G1(Figure100_MaxHeightUnlockStaysInsideTheGate) +
                렌더 G2(700px 판정의 maxFigHeight <= 690). */
          @media (min-width:860px){
            body[data-ms-fig="100"]{--fig-maxh:none}
            body[data-ms-fig="100"] .ms-figbox>svg,
            body[data-ms-fig="100"] .ms-figbox>img,
            body[data-ms-fig="100"] .ms-figbox>.mermaid>svg,
            body[data-ms-fig="100"] .ms-figbox svg[data-ms-natural],
            body[data-ms-fig="100"] .ms-figbox img[data-ms-natural]{
              max-width:var(--ms-nat-w,none) !important; max-height:none !important;
              width:auto;height:auto}
          }
        }

        """;

    // ── Mermaid 뷰어 페이지 본체 ────────────────────────────────────────────
    private const string ViewerBody = """

        :root{
          --vw-bg:var(--page); --vw-panel:var(--surface); --vw-bdr:var(--hair);
          --vw-ink:var(--ink); --vw-muted:var(--muted); --vw-accent:var(--accent);
          --vw-danger:var(--danger);
        }
        :root[data-theme='dark']{
          --vw-bg:#1e1e2e; --vw-panel:#252535; --vw-bdr:#414155;
          --vw-ink:#cdd6f4; --vw-muted:#9099b0; --vw-accent:#89b4fa;
          --vw-danger:#f38ba8;
        }
        *{box-sizing:border-box;margin:0;padding:0}
        html,body{width:100%;height:100%;overflow:hidden;
          background:var(--vw-bg);color:var(--vw-ink);font-family:var(--font-body)}
        body{display:flex;flex-direction:column}
        #tb{background:var(--vw-panel);border-bottom:1px solid var(--vw-bdr);
          padding:6px 10px;display:flex;gap:6px;align-items:center;flex-shrink:0;user-select:none}
        button{background:transparent;color:var(--vw-ink);border:1px solid var(--vw-bdr);
          border-radius:var(--radius-2);padding:3px 9px;font-size:11px;cursor:pointer;
          font-family:var(--font-body)}
        button:hover{border-color:var(--vw-accent);color:var(--vw-accent)}
        #zinfo{font-size:11px;color:var(--vw-muted);min-width:40px;text-align:center}
        #hint{font-size:11px;color:var(--vw-muted);margin-left:8px}
        /* 이름으로 찾기 — 「전량 표시」의 짝이에요 */
        #fq{background:var(--vw-bg);color:var(--vw-ink);border:1px solid var(--vw-bdr);
          border-radius:var(--radius-2);padding:3px 8px;font-size:11px;width:150px;
          font-family:var(--font-body);margin-left:8px}
        #fq:focus{outline:none;border-color:var(--vw-accent)}
        #finfo{font-size:11px;color:var(--vw-muted);min-width:52px;text-align:center}
        #cv{flex:1;position:relative;overflow:hidden;cursor:grab;background:var(--vw-bg)}
        #cv.dragging{cursor:grabbing}
        #wrap{position:absolute;top:0;left:0;transform-origin:0 0;will-change:transform}
        #wrap svg{display:block;background:transparent}
        #errbox{color:var(--vw-danger);padding:16px;font-size:12px;line-height:1.7;
          white-space:pre-wrap;font-family:var(--font-code);display:none}

        """;
}
