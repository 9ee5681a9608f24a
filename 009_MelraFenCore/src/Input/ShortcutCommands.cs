/*
 * Lists the commands that can be bound to shortcuts. Each has a stable Id, translation keys for
 * its label and group, and an optional default gesture string. The catalog is a fixed read-only
 * list; ById scans it in order and returns the first command whose Id matches exactly, or null.
 */
using System.Collections.Generic;

namespace MelraFen.Core.Input;

/// <summary>단축키 등록 대상 명령 — Id 는 저장되는 안정 키, LabelKey/GroupKey 는 UI 표시용 번역 키.</summary>
public sealed class ShortcutCommand
{
    public string Id { get; }
    public string LabelKey { get; }
    public string GroupKey { get; }
    /// <summary>
    /// Null means the command starts with no shortcut; every non-null default in the catalog below
    /// is text that KeyGestureParser.TryParse accepts.
    /// </summary>
    public string? DefaultGesture { get; }

    public ShortcutCommand(string id, string labelKey, string groupKey, string? defaultGesture)
    {
        Id = id;
        LabelKey = labelKey;
        GroupKey = groupKey;
        DefaultGesture = defaultGesture;
    }
}

/// <summary>
/// 단축키를 지정할 수 있는 명령 목록과 기본 단축키.
/// 설정 UI(키보드 탭) 행 목록은 GroupKey 로 그루핑해 표시한다.
/// </summary>
public static class ShortcutCommandCatalog
{
    /// <summary>
    /// ById returns the first match in this order, so a duplicated Id would hide later entries; the
    /// last five entries have no default gesture.
    /// </summary>
    public static IReadOnlyList<ShortcutCommand> All { get; } = new List<ShortcutCommand>
    {
        new("File.NewQuery",           "Menu_File_NewQuery",      "Menu_File",      "Ctrl+N"),
        new("File.Open",               "Menu_File_Open",          "Menu_File",      "Ctrl+O"),
        new("File.Save",               "Menu_File_Save",          "Menu_File",      "Ctrl+S"),
        new("File.SaveAs",             "Menu_File_SaveAs",        "Menu_File",      "Ctrl+Shift+S"),
        new("Run.Execute",             "Menu_Run_Execute",        "Menu_Run",       "F5"),
        new("Run.ExecuteSel",          "Menu_Run_ExecuteSel",     "Menu_Run",       "F9"),
        new("Run.ExplainPlan",         "Menu_Run_ExplainPlan",    "Menu_Run",       "F6"),
        // sqldev 와 같은 기본값: Ctrl+Shift+F = SQL 서식, Ctrl+D = 즐겨찾기 추가.
        new("Edit.Format",             "Menu_Edit_Format",        "Menu_Edit",      "Ctrl+Shift+F"),
        new("Fav.Add",                 "Menu_Fav_Add",            "Menu_Favorites", "Ctrl+D"),
        new("Fav.QuickSearch",         "Menu_Fav_QuickSearch",    "Menu_Favorites", "Ctrl+P"),
        new("Help.TutorialToggle",     "SC_Cmd_TutorialToggle",   "Menu_Help",      "F1"),
        new("Run.Cancel",              "Menu_Run_Cancel",         "Menu_Run",       null),
        new("Run.AnalyzeOnly",         "Menu_Run_AnalyzeOnly",    "Menu_Run",       null),
        new("Edit.Upper",              "Menu_Edit_Upper",         "Menu_Edit",      null),
        new("Edit.Lower",              "Menu_Edit_Lower",         "Menu_Edit",      null),
        new("Object.Refresh",          "Menu_Obj_Refresh",        "Menu_Object",    null),
    }.AsReadOnly();

    public static ShortcutCommand? ById(string id)
    {
        foreach (var cmd in All)
        {
            // The comparison is ordinal and case-sensitive, so 'file.save' does not find
            // 'File.Save'.
            if (cmd.Id == id) return cmd;
        }
        return null;
    }
}
