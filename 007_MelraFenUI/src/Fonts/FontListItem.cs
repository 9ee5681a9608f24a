/*
 * Wraps a FontListRow for a font picker: the constructor computes the localized group and tag
 * labels once, while the family name and display label are read through from the row.
 */
using System.Linq;
using MelraFen.Core.Ui;

namespace MelraFen.UI.Fonts
{
    // 글꼴 선택 목록 한 줄 — 표시 이름 + 그룹 머리글 + 표식 태그를 들고 있는 UI 모델.
    public sealed class FontListItem
    {
        public FontListItem(FontListRow row, int installedCount)
        {
            Row = row;
            // installedCount only appears in the All group's label; with 412 installed fonts, L.F
            // fills {0} with 412.
            GroupLabel = LabelOf(row.Group, installedCount);
            // Tags are joined with two spaces, and an unmapped tag gives an empty label that still
            // adds its separator, so Symbol plus an unmapped tag ends in two trailing spaces.
            TagText = string.Join("  ", row.Tags.Select(LabelOf));
        }

        public FontListRow Row { get; }

        public string FamilyName => Row.FamilyName;

        public string DisplayLabel => Row.DisplayLabel;

        public string GroupLabel { get; }

        public string TagText { get; }

        // An editable ComboBox shows and returns the item's text: the family name is what gets saved.
        public override string ToString() => FamilyName;

        private static string LabelOf(FontListTag tag) => tag switch
        {
            FontListTag.Symbol => Themes.L.T("Font_List_Tag_Symbol", "기호"),
            FontListTag.NoScript => Themes.L.T("Font_List_Tag_NoScript", "한글 없음"),
            FontListTag.Monospace => Themes.L.T("Font_List_Tag_Monospace", "고정폭"),
            _ => ""
        };

        private static string LabelOf(FontListGroup group, int installedCount) => group switch
        {
            FontListGroup.Recommended => Themes.L.T("Font_List_Group_Recommended", "추천"),
            FontListGroup.ScriptOk => Themes.L.T("Font_List_Group_ScriptOk", "한글이 되는 글꼴"),
            FontListGroup.All => Themes.L.F("Font_List_Group_All", "설치된 글꼴 전체 ({0})", installedCount),
            FontListGroup.Monospace => Themes.L.T("Font_List_Group_Monospace", "고정폭 글꼴"),
            _ => Themes.L.T("Font_List_Group_Other", "그 밖의 글꼴")
        };
    }
}
