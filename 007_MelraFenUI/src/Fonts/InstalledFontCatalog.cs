using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using MelraFen.Core.Ui;
using Serilog;

namespace MelraFen.UI.Fonts
{
    // IInstalledFontCatalog 의 WPF 구현.
    // Fonts.SystemFontFamilies 를 훑어 글리프·고정폭 여부를 휴리스틱으로 판정한다.
    public sealed class WpfInstalledFontCatalog : IInstalledFontCatalog
    {
        // 가용성 프로브 문자 — 셋 다 ‘있다(2)/없다(1)/확인불가(0)’ 로 나뉜다
        private static readonly int[] HangulProbe = { 0xAC00, 0xD55C };   // 가, 한 — 한글
        /// <summary>
        /// Each probe passes only when every listed code point maps to a glyph.
        /// </summary>
        private static readonly int[] KanaProbe   = { 0x3042, 0x30A2 };   // あ, ア — 일본어 가나
        private static readonly int[] LatinProbe  = { 0x0041, 0x007A };   // A, z   — 라틴

        // 고정폭 프로브 — i/W/M/0/공백이 전부 같은 전진폭이면 고정폭으로 본다
        private static readonly char[] MonospaceProbe = { 'i', 'W', 'M', '0', ' ' };

        public System.Collections.Generic.IReadOnlyList<InstalledFont> List()
        {
            var result = new List<InstalledFont>();
            // 표시 이름은 글꼴 파일(ttf/otf)의 localized 이름을 따른다 — OS 설정 언어로 맞춘다.
            var uiLanguage = XmlLanguage.GetLanguage(CultureInfo.CurrentUICulture.IetfLanguageTag);
            foreach (var family in System.Windows.Media.Fonts.SystemFontFamilies)
            {
                // Only the family's first typeface is probed. Other faces of the same family are
                // not checked.
                var typeface = family.GetTypefaces().FirstOrDefault();
                string displayName = ResolveDisplayName(family, uiLanguage);
                // 글리프 정보를 얻지 못하면 ‘문자가 없다(1)’로 확정하지 않고 전부 ‘모름(0)’으로 둔다 —
                // 잘못된 경고는 금지.
                if (typeface == null || !typeface.TryGetGlyphTypeface(out var glyph))
                    result.Add(new InstalledFont(family.Source, displayName, Tri.Unknown,
                        Tri.Unknown, Tri.Unknown, Tri.Unknown, IsSymbolFont: false));
                else
                {
                    // 아이콘/심볼(Symbol) 글꼴은 한글·고정폭 판정이 무의미하므로 판정을 건너뛴다.
                    bool symbol = glyph.Symbol;
                    // Symbol fonts still appear in the list, with every check Unknown.
                    result.Add(new InstalledFont(
                        family.Source,
                        displayName,
                        IsMonospaced: symbol ? Tri.Unknown : JudgeMonospaced(glyph),
                        HasHangul:  symbol ? Tri.Unknown : JudgeHasGlyphs(glyph, HangulProbe),
                        HasKana:    symbol ? Tri.Unknown : JudgeHasGlyphs(glyph, KanaProbe),
                        HasLatin:   symbol ? Tri.Unknown : JudgeHasGlyphs(glyph, LatinProbe),
                        IsSymbolFont: symbol));
                }
            }
            return result;
        }

        // 표시 이름: UI 언어 → en-US → source(패밀리 이름) 순으로 고른다.
        private static string ResolveDisplayName(FontFamily family, XmlLanguage uiLanguage)
        {
            // The lookup order is UI language, then en-us, then Source, so the name is never empty
            // as long as Source is set.
            if (family.FamilyNames.TryGetValue(uiLanguage, out var name)) return name;
            if (family.FamilyNames.TryGetValue(XmlLanguage.GetLanguage("en-us"), out var enName)) return enName;
            return family.Source;
        }

        // 글리프 판정 — 전부 cmap(CharacterToGlyphMap)에 있으면 2(있다), 하나라도 없으면 1(없다),
        // 판정 자체가 실패하면 0(모름). ‘모름’은 어디서도 ‘없다’로 승격하지 않는다.
        private static Tri JudgeHasGlyphs(GlyphTypeface glyph, int[] codepoints)
        {
            try
            {
                foreach (var codepoint in codepoints)
                    if (!glyph.CharacterToGlyphMap.ContainsKey(codepoint)) return Tri.No;
                return Tri.Yes;
            }
            catch
            {
                return Tri.Unknown;
            }
        }

        // 주요 문자의 전진폭이 전부 같으면 고정폭 글꼴로 본다.
        // 프로브 문자가 없거나 판정이 실패하면 0(모름).
        private static Tri JudgeMonospaced(GlyphTypeface glyph)
        {
            try
            {
                double? advance = null;
                foreach (char c in MonospaceProbe)
                {
                    // A probe character with no glyph gives Unknown, not Absent, because fixed
                    // width cannot be judged without it.
                    if (!glyph.CharacterToGlyphMap.TryGetValue(c, out var index)) return Tri.Unknown;
                    double width = glyph.AdvanceWidths[index];
                    // The first advance width is the reference. Later ones may differ by at most
                    // 0.0001 in the font's advance-width units.
                    if (advance is null) advance = width;
                    else if (Math.Abs(width - advance.Value) > 0.0001) return Tri.No;
                }
                return Tri.Yes;
            }
            catch
            {
                return Tri.Unknown;
            }
        }
    }

    // IInstalledFontCatalog 의 캐시 래퍼 — 설치 글꼴 읽기는 수십~수백 ms 라 첫 1회만 비동기로 읽어 재사용한다.
    public sealed class CachedInstalledFontCatalog : IInstalledFontCatalog
    {
        private readonly IInstalledFontCatalog _inner;
        private readonly SemaphoreSlim _gate = new(1, 1);
        /// <summary>
        /// volatile lets IsWarm and List read a published list without taking the gate.
        /// </summary>
        private volatile IReadOnlyList<InstalledFont>? _cache;

        public CachedInstalledFontCatalog(IInstalledFontCatalog inner)
        {
            _inner = inner;
        }

        // 기본 WPF 백엔드를 감싸는 생성자.
        public CachedInstalledFontCatalog() : this(new WpfInstalledFontCatalog())
        {
        }

        // 목록 확보 완료 여부.
        public bool IsWarm => _cache != null;

        // 캡처된 목록(없으면 빈 목록) — 호출자는 '비어 있음'을 ‘모름’으로 다뤄야 한다.
        public IReadOnlyList<InstalledFont> List() => _cache ?? Array.Empty<InstalledFont>();

        // 첫 1회 비동기 워밍업 — 실패해도 삼킨다.
        // (읽기 실패나 0건은 캐시하지 않는다)
        public async Task WarmUpAsync(CancellationToken cancellationToken = default)
        {
            if (_cache != null) return;
            // If the wait is cancelled it throws before the try, so Release is not called for a
            // gate that was never taken.
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Checked again under the gate so a caller that waited does not read the fonts a
                // second time.
                if (_cache != null) return;
                // The cancellation token only stops a Task.Run that has not started yet. A List
                // call already running goes on to the end.
                var read = await Task.Run(() => SafeList(_inner), cancellationToken).ConfigureAwait(false);
                // A failed read comes back as an empty list, so a failure and zero fonts are both
                // left uncached and retried on the next call.
                if (read.Count > 0)
                {
                    _cache = read;
                    return;
                }
                // 0건 — 아직 준비 중이거나 실패했을 수 있다. '모름'으로 두고 다음 호출에서 다시 시도한다.
                Log.Information("설치 글꼴 목록이 0건입니다 — 캐시하지 않고 다음에 다시 시도합니다");
            }
            catch (OperationCanceledException)
            {
                // Cancellation reaches the caller. Every other exception is only logged.
                throw;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "글꼴 목록 워밍업이 실패했습니다 — 글꼴 안내 없이 계속합니다");
            }
            finally
            {
                _gate.Release();
            }
        }

        // 목록 읽기 실패(GDI/DirectWrite 핸들 부족 등)는 ‘모름’ — 빈 목록을 돌려준다.
        private static IReadOnlyList<InstalledFont> SafeList(IInstalledFontCatalog inner)
        {
            try
            {
                // A null result from the inner catalog counts as empty.
                return inner.List() ?? Array.Empty<InstalledFont>();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "설치 글꼴 목록을 읽지 못했습니다 — 글꼴 안내를 건너뜁니다(모름으로 둡니다)");
                return Array.Empty<InstalledFont>();
            }
        }
    }

    // 앱 전역의 단일 캐시 인스턴스 노출 — 테스트가 내부 백엔드를 오버라이드하도록 연다.
    public static class InstalledFontCatalogHost
    {
        private static CachedInstalledFontCatalog _shared = new();

        public static IInstalledFontCatalog Current => _shared;

        public static bool IsWarm => _shared.IsWarm;

        // 첫 1회 워밍업.
        public static Task WarmUpAsync(CancellationToken cancellationToken = default) => _shared.WarmUpAsync(cancellationToken);

        /// <summary>
        /// Replacing _shared drops the warm cache. References taken earlier from Current keep the
        /// old instance.
        /// </summary>
        public static void OverrideInnerForTests(IInstalledFontCatalog inner) => _shared = new CachedInstalledFontCatalog(inner);

        public static void ResetForTests() => _shared = new CachedInstalledFontCatalog();
    }
}
