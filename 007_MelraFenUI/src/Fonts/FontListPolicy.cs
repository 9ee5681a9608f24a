using System;
using System.Collections.Generic;
using System.Linq;
using MelraFen.Core.Ui;

namespace MelraFen.UI.Fonts
{
    // 글꼴 선택 목록 한 줄의 데이터 — 패밀리 이름(설정에 저장되는 값), 보이는 이름, 그룹, 표식.
    public sealed record FontListRow(
        string FamilyName,
        string DisplayLabel,
        FontListGroup Group,
        IReadOnlyList<FontListTag> Tags);

    // 설정 창의 글꼴 목록 만들기 — 추천 → (UI: 그 언어 글자가 되는 글꼴 / 코드: 고정폭) → 나머지 → 기호 글꼴 순.
    // 글자·고정폭 판정이 '모름'인 글꼴은 경고 표식을 달지 않는다(확실히 '없다'일 때만).
    public static class FontListPolicy
    {
        public static IReadOnlyList<FontListRow> BuildUiList(
            IReadOnlyList<InstalledFont> installed, IReadOnlyList<string> suggested, string? uiLanguage)
            => Build(installed, suggested, uiLanguage,
                f => FontScript.Judge(f, uiLanguage) == Tri.Yes, FontListGroup.ScriptOk);

        public static IReadOnlyList<FontListRow> BuildCodeList(
            IReadOnlyList<InstalledFont> installed, IReadOnlyList<string> suggested, string? uiLanguage)
            => Build(installed, suggested, uiLanguage,
                f => f.IsMonospaced == Tri.Yes, FontListGroup.Monospace);

        // 검색어가 비었으면 전부, 아니면 패밀리 이름이나 보이는 이름에 (대소문자 무시) 들어 있는 줄만.
        public static bool Matches(FontListRow row, string? term)
        {
            if (string.IsNullOrWhiteSpace(term)) return true;
            var t = term.Trim();
            return row.FamilyName.Contains(t, StringComparison.OrdinalIgnoreCase)
                   || row.DisplayLabel.Contains(t, StringComparison.OrdinalIgnoreCase);
        }

        private static IReadOnlyList<FontListRow> Build(
            IReadOnlyList<InstalledFont> installed,
            IReadOnlyList<string> suggested,
            string? uiLanguage,
            Func<InstalledFont, bool> fitsSecondGroup,
            FontListGroup secondGroup)
        {
            installed ??= Array.Empty<InstalledFont>();
            var rows = new List<FontListRow>(installed.Count);
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // 1) Suggested families in the caller's order, only those actually installed.
            foreach (var name in suggested ?? Array.Empty<string>())
            {
                var font = installed.FirstOrDefault(f =>
                    string.Equals(f.FamilyName, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(f.DisplayName, name, StringComparison.OrdinalIgnoreCase));
                if (font is null || !used.Add(font.FamilyName)) continue;
                rows.Add(ToRow(font, FontListGroup.Recommended, uiLanguage));
            }

            // 2) The rest, one family once, sorted by the visible name.
            var rest = installed
                .Where(f => !string.IsNullOrWhiteSpace(f.FamilyName) && used.Add(f.FamilyName))
                .OrderBy(Label, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            rows.AddRange(rest.Where(f => !f.IsSymbolFont && fitsSecondGroup(f))
                .Select(f => ToRow(f, secondGroup, uiLanguage)));
            rows.AddRange(rest.Where(f => !f.IsSymbolFont && !fitsSecondGroup(f))
                .Select(f => ToRow(f, FontListGroup.All, uiLanguage)));
            // Symbol fonts go last: they render letters as pictures.
            rows.AddRange(rest.Where(f => f.IsSymbolFont)
                .Select(f => ToRow(f, FontListGroup.Other, uiLanguage)));
            return rows;
        }

        private static FontListRow ToRow(InstalledFont font, FontListGroup group, string? uiLanguage)
        {
            var tags = new List<FontListTag>(3);
            if (font.IsSymbolFont) tags.Add(FontListTag.Symbol);
            else if (FontScript.Judge(font, uiLanguage) == Tri.No) tags.Add(FontListTag.NoScript);
            if (font.IsMonospaced == Tri.Yes) tags.Add(FontListTag.Monospace);
            return new FontListRow(font.FamilyName, Label(font), group, tags);
        }

        // 현지화된 이름이 패밀리 이름과 다르면 둘 다 보인다 — 예: "맑은 고딕 (Malgun Gothic)".
        private static string Label(InstalledFont font)
            => string.IsNullOrWhiteSpace(font.DisplayName)
               || string.Equals(font.DisplayName, font.FamilyName, StringComparison.OrdinalIgnoreCase)
                ? font.FamilyName
                : $"{font.DisplayName} ({font.FamilyName})";
    }
}
